/*
 * Loads sound definitions from an XML file into a name-keyed table of samples, and lets samples
 * share volume groups. Read hands the element name "Sound" to the base reader. OnReadNode turns a
 * node's attributes into sample parameters and one CSample, loaded through the stored content
 * manager. Samples naming the same group get the same CGroup object, created on first use, so
 * SetGroupVolume on that name changes all of them at once.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;

namespace Framework.Audio
{
	internal class CSampleDictionary : CXmlFile
	{
		//----------------------------------------------------------------------------------------------------------------------
		CDictionary<string, CSample> mDict;
		CDictionary<string, CGroup> mGroups;
		private ContentManager mContent;

		//----------------------------------------------------------------------------------------------------------------------
		internal CSampleDictionary(string fileName, ContentManager content) : base(fileName)
		{
			mDict = new CDictionary<string, CSample>();
			mGroups = new CDictionary<string, CGroup>();
			mContent = content;
		}

		//----------------------------------------------------------------------------------------------------------------------
		internal void Read() { Read("Sound"); }

		//----------------------------------------------------------------------------------------------------------------------
		protected override void OnReadNode()
		{
			// read parameters
			CSample.TParams _params;
			string _key = GetStringAttrib("Name");
			_params.mFileName = GetStringAttrib("FileName");
			// Volume is forced into 0..1, so 1.5 becomes 1 and -0.2 becomes 0; Loop defaults to
			// false when the attribute is absent.
			_params.mVolume = CMathUtils.Clamp(GetFloatAttrib("Volume"), 0.0f, 1.0f);
			_params.mLoop = GetBoolAttrib("Loop", false);
			_params.mGroup = GetGroup(GetStringAttrib("Group"));
			_params.mRadius = GetFloatAttrib("Radius");

			// add sample to dictionary
			mDict.Add(_key, new CSample(_params, mContent));
		}

		//----------------------------------------------------------------------------------------------------------------------
		internal CSample GetSample(string key)
		{
			CSample _sample = null;
			mDict.Get(key, out _sample);
			return _sample;
		}

		//----------------------------------------------------------------------------------------------------------------------
		private CGroup GetGroup(string name)
		{
			CGroup _group = null;
			if (mGroups.Get(name, out _group) == false)
			{
				_group = new CGroup();
				mGroups.Add(name, _group);
			}
			return _group;
		}

		//----------------------------------------------------------------------------------------------------------------------
		internal void SetGroupVolume(string name, float volume)
		{
			CGroup _group = null;
			// Groups are only created while reading samples, so a name that no loaded sample used
			// changes nothing.
			if (mGroups.Get(name, out _group) == true)
			{
				_group.SetVolume(volume);
			}
		}
	}
}
