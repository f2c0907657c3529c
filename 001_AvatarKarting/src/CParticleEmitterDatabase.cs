/*
 * Loads particle emitter settings from XML, one record per ParticleEmitter node, keyed by its Name
 * attribute. GetRecord looks a record up by that name, and CopyToEmitterParams transfers it into
 * an emitter's parameter struct.
 */
using Framework;
using Framework.Logic;

public class CParticleEmitterDatabase : CXmlFile
{
    public struct TRecord
    {
        public string mShader;
        public string mTexture;
        public bool mAlphaBlend;
        public int mMaxParticles;
        public int mParticlesPerSecond;
        public float mParticleDuration;
        public float mParticleWidth;
        public float mParticleHeight;
        public float mGravity;
        public float mRadius;
        public float mScale;
        
        public void CopyToEmitterParams(ref CParticleEmitter.TParams param)
        {
            param.mShader = this.mShader;
            param.mTexture = this.mTexture;
            param.mAlphaBlend = this.mAlphaBlend;
            param.mMaxParticles = this.mMaxParticles;
            param.mParticlesPerSecond = this.mParticlesPerSecond;
            param.mParticleDuration = this.mParticleDuration;
            // Width and height are stored separately in the file and combined here into a single
            // dimension vector.
            param.mParticleDimensions = new TVector2(this.mParticleWidth, this.mParticleHeight);
            param.mGravity = this.mGravity;
            param.mRadius = this.mRadius;
            param.mScale = this.mScale;
        }
    }
    
    private CDictionary<string, TRecord> mDB;
    
    public CParticleEmitterDatabase(string fileName) : base(fileName)
    {
        mDB = new CDictionary<string, TRecord>();
    }
    
    public void Read()
    {
        base.Read("ParticleEmitter");
    }
    
    /// <summary>
    /// Called once per ParticleEmitter node. AlphaBlend defaults to false when the attribute is
    /// absent, while the other attributes are read without a default.
    /// </summary>
    protected override void OnReadNode()
    {
        TRecord record = new TRecord();
        
        string name;
        
        name = GetStringAttrib("Name");
        record.mShader = GetStringAttrib("Shader");
        record.mTexture = GetStringAttrib("Texture");
        record.mAlphaBlend = GetBoolAttrib("AlphaBlend", false);
        record.mMaxParticles = GetIntAttrib("MaxParticles");
        record.mParticlesPerSecond = GetIntAttrib("ParticlesPerSecond");
        record.mParticleDuration = GetFloatAttrib("ParticleDuration");
        record.mParticleWidth = GetFloatAttrib("ParticleWidth");
        record.mParticleHeight = GetFloatAttrib("ParticleHeight");
        record.mGravity = GetFloatAttrib("Gravity");
        record.mRadius = GetFloatAttrib("Radius");
        record.mScale = GetFloatAttrib("Scale");
        
        mDB.Add(name, record);
    }
    
    public TRecord GetRecord(string key)
    {
        TRecord record;
        // The record returned is whatever Get writes to the out parameter for this key.
        mDB.Get(key, out record);
        
        return record;
    }
}
