namespace Framework.Gfx
{
    /// <summary> 
    /// Parameter structure for crowd creation.
    /// Will be used for creation from a map file or when creating an empty crowd for edit.
    /// </summary>
    public struct TCrowdParams
    {
        /// <summary>
        /// Number of crowd rows (number of rows).
        /// </summary>
        public int mNumRows;

        /// <summary>
        /// Horizontal spacing between each billboard.
        /// </summary>
        public float mHorizontalSpacing;

        /// <summary>
        /// Vertical spacing between each billboard.
        /// </summary>
        public float mVerticalSpacing;

        /// <summary>
        /// Depth spacing between each billboard.
        /// </summary>
        public float mDepthSpacing;

        /// <summary>
        /// Start point of crowd.
        /// </summary>
        public TVector3 mBaseStartPoint;

        /// <summary>
        /// End point of crowd.
        /// </summary>
        public TVector3 mBaseEndPoint;

        /// <summary>
        /// Number of repeats.
        /// </summary>
        public int mRepeatTimes;

        /// <summary>
        /// Offset between repeats.
        /// </summary>
        public TVector3 mRepeatOffset;        

        /// <summary>
        /// Shader name.
        /// </summary>
        public string mShaderName;

        /// <summary>
        /// Texture name.
        /// </summary>
        public string mTextureName;

        /// <summary>
        /// Size of billboard.
        /// </summary>
        public TVector2 mBillboardSize;

        /// <summary>
        /// Number of texture frames (animated like a movie, will be layered).
        /// </summary>
        public int mTextureFrames;

        /// <summary>
        /// Whether to use bounding-box.
        /// </summary>
        public bool mUseBoundingBox;
    }
}
