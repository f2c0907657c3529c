/*
 * Loads track definitions from an XML file into a dictionary keyed by each element's Name
 * attribute. Read hands the element name "Track" to the base CXmlFile reader, and OnReadNode turns
 * the current element into a TRecord. GetRecord fetches one track by name. GetTrackNames lists
 * every name, optionally reordered so tracks available in the demo come before the rest, with
 * names ordered within each group.
 */
using Framework;

public class CTrackDatabase : CXmlFile
{
    /// <summary>
    /// Holds one track's settings. Each field is filled in OnReadNode from an attribute named like
    /// the field without the m prefix, except mSplineFileName, mElevationFileName and mMusicIndex,
    /// which come from SplineFile, ElevationFile and Music.
    /// </summary>
    public struct TRecord
    {
        public string mSplineFileName;
        public string mElevationFileName;
        
        public float mRoadWidth;
        public float mRoadThickness;
        public float mRoadHeightOffset;
        public float mRoadSegmentLength;
        public string mRoadDiffuseTexture0;
        public string mRoadDiffuseTexture1;
        public string mRoadNormalTexture;
        public string mRoadShadowTexture;
        public string mRoadShader;
        public string mRoadShadowTechnique;
        public float mRoadShininess;
        public float mRoadSpecular;

        public float mCheckPointDistance;

        public string mRoadWallModel;
        public float mRoadWallDistance;
        public float mRoadWallWidth;
        public float mRoadWallLength;

        public string mOuterWallModel;
        public float mOuterWallLength;

        public string mTerrainHeightmap;
        public string mTerrainLightmap;
        public string mTerrainBlendmap;
        public float mTerrainLengthX;
        public float mTerrainLengthZ;
        public float mTerrainMaxHeight;
        public string mTerrainTexture0;
        public string mTerrainTexture1;
        public string mTerrainTexture2;
        public string mTerrainTexture3;
        public float mTerrainTextureRepeat;
        public float mTerrainDetailRepeat;
        public string mTerrainShader;
        public float mTerrainShininess;
        public float mTerrainSpecular;

        public string mSkyModel;
        public string mSkyTexture;

        public string mStartingFlagModel;
        public float mStartingFlagColumnDistance;
        public float mStartingFlagColumnWidth;

        public string mStadiumModel;

        public string mPreviewImage;
        
        public string mMinimap;

        public int mMusicIndex;
        
        /// <summary>
        /// This is read with true as the default, and it is the only field GetTrackNames sorts on
        /// besides the name.
        /// </summary>
        public bool mAvailableInDemo;
    }
    

    private CDictionary<string, TRecord> mDB;


    public CTrackDatabase(string fileName) : base(fileName)
    {
        mDB = new CDictionary<string, TRecord>();
    }


    /// <summary>
    /// Run this before GetRecord or GetTrackNames; the string picks which elements are passed to
    /// OnReadNode.
    /// </summary>
    public void Read()
    {
        Read("Track");
    }


    protected override void OnReadNode()
    {
        TRecord rec = new TRecord();

        string name = GetStringAttrib("Name");
        rec.mSplineFileName = GetStringAttrib("SplineFile");
        rec.mElevationFileName = GetStringAttrib("ElevationFile");

        rec.mRoadWidth = GetFloatAttrib("RoadWidth");
        rec.mRoadThickness = GetFloatAttrib("RoadThickness");
        rec.mRoadHeightOffset = GetFloatAttrib("RoadHeightOffset");
        rec.mRoadSegmentLength = GetFloatAttrib("RoadSegmentLength");
        rec.mRoadDiffuseTexture0 = GetStringAttrib("RoadDiffuseTexture0");
        rec.mRoadDiffuseTexture1 = GetStringAttrib("RoadDiffuseTexture1");
        rec.mRoadNormalTexture = GetStringAttrib("RoadNormalTexture");
        rec.mRoadShadowTexture = GetStringAttrib("RoadShadowTexture");
        rec.mRoadShader = GetStringAttrib("RoadShader");
        rec.mRoadShadowTechnique = GetStringAttrib("RoadShadowTechnique");
        rec.mRoadShininess = GetFloatAttrib("RoadShininess");
        rec.mRoadSpecular = GetFloatAttrib("RoadSpecular");

        rec.mCheckPointDistance = GetFloatAttrib("CheckPointDistance");

        rec.mRoadWallModel = GetStringAttrib("RoadWallModel");
        rec.mRoadWallDistance = GetFloatAttrib("RoadWallDistance");
        rec.mRoadWallWidth = GetFloatAttrib("RoadWallWidth");
        rec.mRoadWallLength = GetFloatAttrib("RoadWallLength");

        rec.mOuterWallModel = GetStringAttrib("OuterWallModel");
        rec.mOuterWallLength = GetFloatAttrib("OuterWallLength");

        rec.mTerrainHeightmap = GetStringAttrib("TerrainHeightmap");
        rec.mTerrainLightmap = GetStringAttrib("TerrainLightmap");
        rec.mTerrainBlendmap = GetStringAttrib("TerrainBlendmap");
        rec.mTerrainLengthX = GetFloatAttrib("TerrainLengthX");
        rec.mTerrainLengthZ = GetFloatAttrib("TerrainLengthZ");
        rec.mTerrainMaxHeight = GetFloatAttrib("TerrainMaxHeight");
        rec.mTerrainTexture0 = GetStringAttrib("TerrainTexture0");
        rec.mTerrainTexture1 = GetStringAttrib("TerrainTexture1");
        rec.mTerrainTexture2 = GetStringAttrib("TerrainTexture2");
        rec.mTerrainTexture3 = GetStringAttrib("TerrainTexture3");
        rec.mTerrainTextureRepeat = GetFloatAttrib("TerrainTextureRepeat");
        rec.mTerrainDetailRepeat = GetFloatAttrib("TerrainDetailRepeat");
        rec.mTerrainShader = GetStringAttrib("TerrainShader");
        rec.mTerrainShininess = GetFloatAttrib("TerrainShininess");
        rec.mTerrainSpecular = GetFloatAttrib("TerrainSpecular");
        
        rec.mSkyModel = GetStringAttrib("SkyModel");
        rec.mSkyTexture = GetStringAttrib("SkyTexture");

        rec.mStartingFlagModel = GetStringAttrib("StartingFlagModel");
        rec.mStartingFlagColumnDistance = GetFloatAttrib("StartingFlagColumnDistance");
        rec.mStartingFlagColumnWidth = GetFloatAttrib("StartingFlagColumnWidth");
        
        rec.mStadiumModel = GetStringAttrib("StadiumModel");

        rec.mPreviewImage = GetStringAttrib("PreviewImage");

        rec.mMinimap = GetStringAttrib("Minimap");

        rec.mMusicIndex = GetIntAttrib("Music");

        rec.mAvailableInDemo = GetBoolAttrib("AvailableInDemo", true);

        // The record is stored under Name as written, and GetTrackNames returns that same string.
        mDB.Add(name, rec);
    }


    /// <summary>
    /// Records are structs, so the caller receives a copy.
    /// </summary>
    public TRecord GetRecord(string key)
    {
        TRecord rec;
        mDB.Get(key, out rec);
        return rec;
    }
    
    
    /// <summary>
    /// Without sorting, names come back in whatever order the dictionary's GetKeys gives them; with
    /// sorting, CompareTracks decides the order.
    /// </summary>
    public CArray<string> GetTrackNames(bool sortByAvailability)
    {
        CArray<string> tracks = mDB.GetKeys();
        if (sortByAvailability == true)
        {
            tracks.Sort(CompareTracks);
        }
        return tracks;
    }


    /// <summary>
    /// Serves as the comparison for Sort, where a negative result places track1 first.
    /// Demo-available tracks come before unavailable ones, and when both match, string.Compare
    /// orders by name. So with A unavailable and B available, B comes first, while two available
    /// tracks A and B stay A then B.
    /// </summary>
    private int CompareTracks(string track1, string track2)
    {
        // Each comparison looks up both records, so a sort performs two dictionary lookups per
        // comparison.
        TRecord rec = GetRecord(track1);
        TRecord othRec = GetRecord(track2);
        if ((rec.mAvailableInDemo == true) && (othRec.mAvailableInDemo == false))
        {
            return -1;
        }
        else if ((othRec.mAvailableInDemo == true) && (rec.mAvailableInDemo == false))
        {
            return 1;
        }
        // string.Compare without options follows the current culture's rules, so the order of ties
        // can differ between cultures.
        return string.Compare(track1, track2);
    }
}
