using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;

namespace Framework.Audio
{
	/// <summary>
	/// A loaded sound and how it is played: its volume (scaled by its group's), loop flag and
	/// audible radius.
	/// </summary>
	internal class CSample
	{
		//----------------------------------------------------------------------------------------------------------------------
		internal struct TParams
		{
			internal string mFileName;
			internal float mVolume;
			internal bool mLoop;
			internal CGroup mGroup;
			internal float mRadius;
		}

		//----------------------------------------------------------------------------------------------------------------------
		TParams mParams;
		SoundEffect mSound;

		//----------------------------------------------------------------------------------------------------------------------
		internal CSample(TParams param, ContentManager content)
		{
			mParams = param;
			mSound = content.Load<SoundEffect>(param.mFileName);
		}

		//----------------------------------------------------------------------------------------------------------------------
		// Fire and forget, at the sample's volume.
		internal void Play() { mSound.Play(GetVolume(), 0.0f, 0.0f); }

		internal SoundEffectInstance CreateInstance() { return mSound.CreateInstance(); }

		//----------------------------------------------------------------------------------------------------------------------
		// The group's volume applies to every sample in it, so a group volume change is heard on the next play.
		internal float GetVolume() { return mParams.mVolume * mParams.mGroup.GetVolume(); }
		internal bool GetLoop() { return mParams.mLoop; }
		internal float GetRadius() { return mParams.mRadius; }
	}
}
