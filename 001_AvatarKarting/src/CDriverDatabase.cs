/*
 * Loads driver records from an XML file into a dictionary keyed by driver name, and answers
 * lookups either by that name or by position within a category. OnReadNode fills one TRecord from
 * the current node's attributes, so records exist only after Read has run. Category lookups and
 * counts walk the dictionary with its enumerator in its own order.
 */
using Microsoft.Xna.Framework;
using Framework;

/// <summary>
/// Represents an xml file which contains a database of drivers.
/// </summary>
public class CDriverDatabase: CXmlFile
{
	public struct TRecord
	{
		public string mName;
		public bool mMale;
		public int mCategory;
		public string mCar;
		public int mColor;
		public int mFlag;
		public string mAvatar;
		public float mSkillMin;
		public float mSkillMax;
		public float mTargetDistanceStart;
		public float mTargetDistanceEnd;

		/// <summary>
		/// Sets name and car, and gives every other field a zero, false-free default (male true,
		/// empty avatar).
		/// </summary>
		public TRecord(string name, string car)
		{
			this.mName = name;
            this.mMale = true;
        	this.mCategory = 0;
        	this.mCar = car;
            this.mColor = 0;
            this.mFlag = 0;
            this.mAvatar = "";
            this.mSkillMin = 0.0f;
            this.mSkillMax = 0.0f;
            this.mTargetDistanceStart = 0.0f;
            this.mTargetDistanceEnd = 0.0f;
		}

		/// <summary>
		/// A default-constructed TRecord has null strings, so this is how callers tell the empty
		/// record returned by a failed category lookup from a real one.
		/// </summary>
		public bool IsValid()
		{
			return ((this.mName != null) && (this.mCar != null));
		}
	}

	public CDriverDatabase(string fileName): base(fileName)
	{
		this.mDB = new CDictionary<string, TRecord>();
	}

	public void Read()
	{
		Read("Driver");
	}

	protected override void OnReadNode()
	{
		TRecord record = new TRecord();

		string name     = GetStringAttrib("Name");
		record.mName                = name;
		record.mMale                = GetBoolAttrib  ("Male", true);
		record.mCategory            = GetIntAttrib   ("Category");
		// The car attribute differs by platform, so one file can name a different car for Xbox and
		// PC.
		record.mCar                 = GetStringAttrib((CPlatform.IsXbox())? "CarXbox" : "CarPC");
		record.mColor               = GetIntAttrib   ("Color");
		record.mFlag                = GetIntAttrib   ("Flag");
		record.mAvatar              = GetStringAttrib("Avatar");
		record.mSkillMin            = GetFloatAttrib ("SkillMin");
		record.mSkillMax            = GetFloatAttrib ("SkillMax");
		record.mTargetDistanceStart = GetFloatAttrib ("TargetDistanceStart");
		record.mTargetDistanceEnd   = GetFloatAttrib ("TargetDistanceEnd");

        // Records are keyed by the Name attribute.
        this.mDB.Add(name, record);
	}

	public TRecord GetRecord(string key)
	{
		TRecord record;
		this.mDB.Get(key, out record);
		return record;
	}

	/// <summary>
	/// Returns the record at position index among those with the given category, counting only
	/// matches in enumeration order. For example, with categories 1, 2, 1 in that order, category 1
	/// and index 1 gives the third record.
	/// </summary>
	public TRecord GetRecord(int category, int index)
	{
		TRecord result = new TRecord();

		this.mDB.BeginEnumeration();
		bool found_record = false;
		int i             = 0;
		while (!found_record && this.mDB.Enumerate(ref result))
		{
			if (result.mCategory == category)
			{
				if (i == index)
				{
					found_record = true;
				}
				else
				{
					i++;
				}
			}
		}
		if (!found_record)
		{
			// When no match exists the partly enumerated value is discarded and an empty record is
			// returned, whose IsValid is false.
			result = new TRecord();
		}

		return result;
	}

	public int GetDriverCount(int category)
	{
		TRecord record = new TRecord();
		this.mDB.BeginEnumeration();
		int count = 0;
		int index = 0;
		while (this.mDB.Enumerate(ref record))
		{
			if (record.mCategory == category)
			{
				count++;
			}
			index++;
		}
		return count;
	}

	private CDictionary<string, TRecord> mDB;
}
