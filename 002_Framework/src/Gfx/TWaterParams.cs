namespace Framework.Gfx
{
    /// <summary>
    /// Parameters for creation of a water plane
    /// </summary>
    public struct TWaterParams
    {
        /// <summary>
        /// Size along X
        /// </summary>
        public float mSizeX;

        /// <summary>
        /// Size along Z
        /// </summary>
        public float mSizeZ;

        /// <summary>
        /// Height of water plane
        /// </summary>
        public float mPosY;

        /// <summary>
        /// First water color
        /// </summary>
        public TColor mColor1;

        /// <summary>
        /// Second water color
        /// </summary>
        public TColor mColor2;

        /// <summary>
        /// Shader name string
        /// </summary>
        public string mShaderName;

        /// <summary>
        /// Mask texture filename
        /// </summary>
        public string mMaskTexture;

        /// <summary>
        /// normal map
        /// </summary>
        public string mNormalMap;

        /// <summary>
        /// How many times to repeat the horizontal distance
        /// </summary>
        public float mTextureRepeatX;

        /// <summary>
        /// How many times to repeat the vertical distance
        /// </summary>
        public float mTextureRepeatZ;

        /// <summary>
        /// Light direction
        /// </summary>
        public TVector3 mLightDirection;

        /// <summary>
        /// Shininess
        /// </summary>
        public float mShininess;

        /// <summary>
        /// Specular Power
        /// </summary>
        public float mSpecularPower;

        /// <summary>
        /// Specular color
        /// </summary>
        public TColor mSpecularColor;

        /// <summary>
        /// Wether to apply fog
        /// </summary>
        public bool mFogEnabled;

        /// <summary>
        /// Fog color
        /// </summary>
        public TColor mFogColor;

        /// <summary>
        /// Fog distance
        /// </summary>
        public float mFogDistance;

        /// <summary>
        /// Scroll speed
        /// </summary>
        public float mScrollSpeed;
    }
}
