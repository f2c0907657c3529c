/*
 * Camera parameter sets are loaded from XML into a table keyed by name: OnReadNode, which
 * overrides a CXmlFile hook, turns one element's attributes into a TRecord and stores it under its
 * Name attribute, and GetRecord looks a set up by that name.
 */
using System; using Framework; using Framework.Gfx; using Framework.Gui;
 using Microsoft.Xna.Framework; using Microsoft.Xna.Framework.Graphics;

public class CCameraDatabase : CXmlFile
{

	public CCameraDatabase(string fileName) : base(fileName)
	{
		// The table starts empty, and only OnReadNode adds entries to it.
		mDB = new CDictionary<string, TRecord>();
	}

	// ****************************** public methods ******************************

	public void Read()
	{
		base.Read("Camera");
	}

	public TRecord GetRecord(string key)
	{
		TRecord rec;
		mDB.Get(key, out rec);
		// TRecord is a struct, so the caller gets a copy, and changing it does not alter the
		// stored record.
		return rec;
	}

	// ****************************** protected methods ******************************

	// reads an XML element
	protected override void OnReadNode()
	{
		TRecord rec = new TRecord();
		string name = GetStringAttrib("Name");
		// Only Swing is given a fallback value, false, for when the attribute is missing.
		rec.mSwing = GetBoolAttrib("Swing", false);
		rec.mDistance = GetFloatAttrib("Distance");
		rec.mReverseDistance = GetFloatAttrib("ReverseDistance");
		rec.mHeight = GetFloatAttrib("Height");
		rec.mNearPlane = GetFloatAttrib("NearPlane");
		rec.mFarPlane = GetFloatAttrib("FarPlane");
		rec.mFov = GetFloatAttrib("FOV");
		mDB.Add(name, rec);
	}

	// ****************************** public types ******************************

	public struct TRecord
	{
		// members
		public bool mSwing;
		public float mDistance;
		public float mReverseDistance;
		public float mHeight;
		public float mNearPlane;
		public float mFarPlane;
		public float mFov;
	}


	// ****************************** private variables ******************************

	private CDictionary<string, TRecord> mDB;  // table to sort parameter records by name

}
