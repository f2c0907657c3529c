//-----------------------------------------------------------------------------
// CrowdDatabase.cs
//-----------------------------------------------------------------------------
using System;

using Framework;

/// <summary>
/// Holds crowd layout records read from an XML file, keyed by each node's Name attribute. It also
/// builds a single billboard batch from every record whose key matches a pattern.
/// </summary>
public class CCrowdDatabase : Framework.CXmlFile
{
  public CCrowdDatabase(string fileName) : base(fileName)
  {
    mDB = new CDictionary<string, TRecord>();
  }

  public void Read()
  {
    // Passes "Crowd" to the base reader; records reach mDB only through OnReadNode below.
    Read("Crowd");
  }

  protected override void OnReadNode()
  {
    TRecord rec = new TRecord();
    rec.mKey = GetStringAttrib("Name");
    rec.mParams.mNumRows = GetIntAttrib("NumRows");
    rec.mParams.mHorizontalSpacing = GetFloatAttrib("HorizontalSpacing");
    rec.mParams.mVerticalSpacing = GetFloatAttrib("VerticalSpacing");
    rec.mParams.mDepthSpacing = GetFloatAttrib("DepthSpacing");
    rec.mParams.mBaseStartPoint = GetVector3Attrib("BaseStartPoint");
    rec.mParams.mBaseEndPoint = GetVector3Attrib("BaseEndPoint");
    rec.mParams.mRepeatTimes = GetIntAttrib("RepeatTimes");
    rec.mParams.mRepeatOffset = GetVector3Attrib("RepeatOffset");
    rec.mParams.mShaderName = GetStringAttrib("Shader");
    rec.mParams.mTextureName = GetStringAttrib("Texture");
    rec.mParams.mBillboardSize = GetVector2Attrib("BillboardSize");
    rec.mParams.mTextureFrames = GetIntAttrib("TextureFrames");
    // Bounding box use is not read from the file; it is set on for every record.
    rec.mParams.mUseBoundingBox = true;

    // The Name attribute is the key, so two nodes with the same Name meet at the same key in mDB.
    mDB.Add(rec.mKey, rec);
  }

  public TRecord GetRecord(string key)
  {
    TRecord rec;
    // TRecord is a struct, so the caller gets a copy of the stored record; changing it does not
    // change mDB.
    mDB.Get(key, out rec);
    return rec;
  }

  public Framework.Gfx.CBillboardBatch CreateBillboards(string pattern, Framework.Gfx.CScene scene, TVector3 offset)
  {
    TRecord rec = new TRecord();
    CArray<Framework.Gfx.TCrowdParams> paramsList = new CArray<Framework.Gfx.TCrowdParams>();
    mDB.BeginEnumeration();
    // The match is a substring test, so pattern "Stand" selects both "StandNorth" and "MainStand".
    // All matches go into one list and become one batch.
    while (mDB.Enumerate(ref rec))
    {
      if(rec.mKey.Contains(pattern))
      {
        paramsList.Add(rec.mParams);
      }
    }
    
    // Stays null when no key contains the pattern, and CreateCrowdMultiple is then not called;
    // callers must check for null.
    Framework.Gfx.CBillboardBatch crowd = null;
    if(paramsList.Size() > 0)
    {
      crowd = scene.CreateCrowdMultiple(paramsList, offset);
    }
    return crowd;
  }

  public struct TRecord
  {
    public string mKey;
    public Framework.Gfx.TCrowdParams mParams;
  }

  private CDictionary<string, TRecord> mDB;
}
