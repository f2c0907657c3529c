/*
 * Loads plant definitions from an XML file into a dictionary keyed by each Plant element's Name,
 * one record per element, and returns records by name. Read must run before GetRecord can return
 * anything loaded.
 */
using Framework;

public class CPlantDatabase : CXmlFile
{
    // data members

    private CDictionary<string, TRecord> mDB;

    // types

    public struct TRecord
    {
        public string mModel;
        public string mShader;
        public string mTechnique;
        public string mBillboardName;
        public float mBillboardSizeX;
        public float mBillboardSizeY;
        public float mLODDistance;
        public float mSpacing;
        public float mDisplacementRadius;
        public float mHeightOffset;
        public bool mMultipleInstances;
        public float mAmbient;
        public bool mShadow;

        /// <summary>
        /// A plant counts as usable when it has a model, a billboard, or both.
        /// </summary>
        public bool IsValid()
        {
            return mModel != null || mBillboardName != null;
        }
    };
    
    // methods

    public CPlantDatabase(string fileName)
    :
        base(fileName)
    {
        mDB = new CDictionary<string, TRecord>();
    }

    public void Read()
    {
        base.Read("Plant");
    }

    protected override void OnReadNode()
    {
        TRecord record = new TRecord();

        string name = GetStringAttrib("Name");
        record.mModel = GetStringAttrib("Model");
        record.mShader = GetStringAttrib("Shader");
        record.mTechnique = GetStringAttrib("Technique");
        record.mBillboardName = GetStringAttrib("BillboardName");
        record.mBillboardSizeX = GetFloatAttrib("BillboardSizeX");
        record.mBillboardSizeY = GetFloatAttrib("BillboardSizeY");
        record.mLODDistance = GetFloatAttrib("LODDistance");
        record.mSpacing = GetFloatAttrib("Spacing");
        record.mDisplacementRadius = GetFloatAttrib("DisplacementRadius");
        record.mHeightOffset = GetFloatAttrib("HeightOffset");
        // When the attribute is missing, multiple instances default to on and shadow defaults to
        // off.
        record.mMultipleInstances = GetBoolAttrib("MultipleInstances", true);
        record.mAmbient = GetFloatAttrib("Ambient");
        record.mShadow = GetBoolAttrib("Shadow", false);

        // Records are keyed by Name, so each Plant element is expected to carry a distinct one.
        mDB.Add(name, record);
    }

    public TRecord GetRecord(string key)
    {
        TRecord record;
        mDB.Get(key, out record);

        return record;
    }
}
