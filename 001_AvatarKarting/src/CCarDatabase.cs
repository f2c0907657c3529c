/*
 * Loads car definitions from an XML file into a dictionary keyed by each element's Name attribute.
 * Read passes the element name "Car" to the base CXmlFile reader. The OnReadNode override then
 * builds one TRecord from the current element's attributes and adds it under that name. Callers
 * fetch a car's whole record by name through GetRecord, so Read must run first.
 */
using Framework;
using Microsoft.Xna.Framework.Content;

public class CCarDatabase : CXmlFile
{
    /// <summary>
    /// Holds one car's attributes. Each field is filled from the attribute of the same name without
    /// the m prefix, so renaming an attribute in the data means changing the matching read in
    /// OnReadNode.
    /// </summary>
    public struct TRecord
    {
        public string mModelName;
        public string mNormalMap;
        public bool mFlipNormalMapAxis;

        public float mWidth;
        public float mHeight;
        public float mLength;
        public float mPivotOffset;
        /// <summary>
        /// Linear and angular drag come in pairs: a base pair, then separate pairs for drifting,
        /// dirt, grass and gravel.
        /// </summary>
        public float mLinearDrag;
        public float mAngularDrag;
        public float mLinearDragOnDrifting;
        public float mAngularDragOnDrifting;
        public float mLinearDragOnDirt;
        public float mAngularDragOnDirt;
        public float mLinearDragOnGrass;
        public float mAngularDragOnGrass;
        public float mLinearDragOnGravel;
        public float mAngularDragOnGravel;

        /// <summary>
        /// The three steering values below are read as integers, unlike the other physics values.
        /// </summary>
        public int mMaxSteeringAngle;
        public int mMinSteeringAngle;
        public int mSteeringAngleThresholdKMH;

        public float mWheelCenteringSpeed;
        public float mMinSteeringSpeed;
        public float mMaxSteeringSpeed;

        public float mEngineForce;
        public float mBrakeForce;
        public float mWheelAxisDist;
        public float mWheelRadius;

        public float mGrip;

        public float mTurboForceFactor;
        public float mTurboBarIncreaseRateMax;
        public float mTurboBarIncreaseRateMin;
        public float mTurboBarDecreaseRate;

        public string mSkidSound;
        public string mCrashWallSound;
        public string mCrashCarSound;
        public string mOffRoadSound;
        public string mGear1Sound;
        public string mGear2Sound;
        public string mGear3Sound;
        public string mGear4Sound;
        public string mGear5Sound;
        public string mShiftSound;
        public string mTurboSound;
        
        /// <summary>
        /// This is read with true as the default, while FlipNormalMapAxis defaults to false.
        /// </summary>
        public bool mAvailableInDemo;
    }


    private CDictionary<string, TRecord> mDB;
    private ContentManager mContent;

    public CCarDatabase(string fileName, ContentManager content) : base(fileName)
    {
        mDB = new CDictionary<string, TRecord>();
        mContent = content;
    }


    /// <summary>
    /// Call this before GetRecord; the string selects which elements of the file are handed to
    /// OnReadNode.
    /// </summary>
    public void Read()
    {
        Read("Car");
    }


    protected override void OnReadNode()
    {
        TRecord rec = new TRecord();

        // The Name serves only as the dictionary key and is not stored in the record itself.
        string name = GetStringAttrib("Name");
        rec.mModelName = GetStringAttrib("ModelName");
        rec.mNormalMap = GetStringAttrib("NormalMap");
        rec.mFlipNormalMapAxis = GetBoolAttrib("FlipNormalMapAxis", false);

        rec.mWidth = GetFloatAttrib("Width");
        rec.mHeight = GetFloatAttrib("Height");
        rec.mLength = GetFloatAttrib("Length");
        rec.mPivotOffset = GetFloatAttrib("PivotOffset");
        rec.mLinearDrag = GetFloatAttrib("LinearDrag");
        rec.mAngularDrag = GetFloatAttrib("AngularDrag");
        rec.mLinearDragOnDrifting = GetFloatAttrib("LinearDragOnDrifting");
        rec.mAngularDragOnDrifting = GetFloatAttrib("AngularDragOnDrifting");
        rec.mLinearDragOnDirt = GetFloatAttrib("LinearDragOnDirt");
        rec.mAngularDragOnDirt = GetFloatAttrib("AngularDragOnDirt");
        rec.mLinearDragOnGrass = GetFloatAttrib("LinearDragOnGrass");
        rec.mAngularDragOnGrass = GetFloatAttrib("AngularDragOnGrass");
        rec.mLinearDragOnGravel = GetFloatAttrib("LinearDragOnGravel");
        rec.mAngularDragOnGravel = GetFloatAttrib("AngularDragOnGravel");
        
        rec.mMaxSteeringAngle = GetIntAttrib("MaxSteeringAngle");
        rec.mMinSteeringAngle = GetIntAttrib("MinSteeringAngle");
        rec.mSteeringAngleThresholdKMH = GetIntAttrib("SteeringAngleThresholdKMH");

        rec.mWheelCenteringSpeed = GetFloatAttrib("WheelCenteringSpeed");
        rec.mMinSteeringSpeed = GetFloatAttrib("MinSteeringSpeed");
        rec.mMaxSteeringSpeed = GetFloatAttrib("MaxSteeringSpeed");

        rec.mEngineForce = GetFloatAttrib("EngineForce");
        rec.mBrakeForce = GetFloatAttrib("BrakeForce");
        rec.mWheelAxisDist = GetFloatAttrib("WheelAxisDist");
        rec.mWheelRadius = GetFloatAttrib("WheelRadius");

        rec.mGrip = GetFloatAttrib("Grip");

        rec.mTurboForceFactor = GetFloatAttrib("TurboForceFactor");
        rec.mTurboBarIncreaseRateMax = GetFloatAttrib("TurboBarIncreaseRateMax");
        rec.mTurboBarIncreaseRateMin = GetFloatAttrib("TurboBarIncreaseRateMin");
        rec.mTurboBarDecreaseRate = GetFloatAttrib("TurboBarDecreaseRate");
        
        rec.mSkidSound = GetStringAttrib("SkidSound");
        rec.mCrashCarSound = GetStringAttrib("CrashCarSound");
        rec.mCrashWallSound = GetStringAttrib("CrashWallSound");
        rec.mOffRoadSound = GetStringAttrib("OffRoadSound");
        rec.mGear1Sound = GetStringAttrib("Gear1Sound");
        rec.mGear2Sound = GetStringAttrib("Gear2Sound");
        rec.mGear3Sound = GetStringAttrib("Gear3Sound");
        rec.mGear4Sound = GetStringAttrib("Gear4Sound");
        rec.mGear5Sound = GetStringAttrib("Gear5Sound");
        rec.mShiftSound = GetStringAttrib("ShiftSound");
        rec.mTurboSound = GetStringAttrib("TurboSound");

        rec.mAvailableInDemo = GetBoolAttrib("AvailableInDemo", true);

        // The key is the Name attribute exactly as written, so lookups in GetRecord must use the
        // same string.
        mDB.Add(name, rec);
    }


    /// <summary>
    /// Returns the record the dictionary's Get puts out for the key. Records are structs, so the
    /// caller gets a copy, and changing it leaves the database untouched.
    /// </summary>
    public TRecord GetRecord(string key)
    {
        TRecord rec;
        mDB.Get(key, out rec);
        return rec;
    }


    /// <summary>
    /// Starts an enumeration over the loaded records.
    /// </summary>
    public void BeginPreLoad()
    {
        mDB.BeginEnumeration();
    }


    /// <summary>
    /// Reports completion at once, so a caller polling it finishes on the first check.
    /// </summary>
    public bool PreLoadComplete()
    {
        return true;
    }
}
