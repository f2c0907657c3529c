using System.Linq;


namespace Framework.Gfx
{
    /// <summary>
    /// Road creation data
    /// </summary>
    public struct TRoadParams
    {
        /// <summary>
        /// Spline describing the shape of the road in the XZ plane
        /// </summary>
        public CBezierSpline mSpline;

        /// <summary>
        /// Spline describing the height of the road
        /// </summary>
        public CBezierSpline mElevationSpline;

        /// <summary>
        /// How wide the road is
        /// </summary>
        public float mWidth;

        /// <summary>
        /// How thick the road is (how tall the borders are)
        /// </summary>
        public float mThickness;

        /// <summary>
        /// Size of the mesh segments that the road is built from
        /// </summary>
        public float mSegmentLen;

        /// <summary>
        /// The terrain that the road element adapts to
        /// </summary>
        public CTerrain mTerrain;

        /// <summary>
        /// Height offset
        /// </summary>
        public float mHeightOffset;

        /// <summary>
        /// Unpacked diffuse texture 0 filepath
        /// </summary>
        public string mDiffuseTexture0;

        /// <summary>
        /// Unpacked diffuse texture 1 filepath
        /// </summary>
        public string mDiffuseTexture1;

        /// <summary>
        /// Unpacked normal map
        /// </summary>
        public string mNormalTexture;

        /// <summary>
        /// Unpacked shadow decal
        /// </summary>
        public string mShadowTexture;

        /// <summary>
        /// Shader package filepath
        /// </summary>
        public string mShader;

        /// <summary>
        /// Shader technique for the shadow decal
        /// </summary>
        public string mShadowTechnique;

        /// <summary>
        /// Light direction
        /// </summary>
        public TVector3 mLightDir;

        /// <summary>
        /// Light color
        /// </summary>
        public TColor mLightColor;

        /// <summary>
        /// Shininess
        /// </summary>
        public float mShininess;

        /// <summary>
        /// Specular
        /// </summary>
        public float mSpecular;

        /// <summary>
        /// Wether to create & fill in a polygrid for the road
        /// </summary>
        public bool mCreatePolyGrid;

        /// <summary>
        /// Cell size of created polygrid
        /// </summary>
        public float mPolyGridCellSize;

        /// <summary>
        /// The created polygrid
        /// </summary>
        public CPolyGrid mPolyGrid;

        /// <summary>
        /// Where to start 2nd layer texture (0.0...1.0, left to right)
        /// </summary>
        public float mLayer1Start;

        /// <summary>
        /// Whether to create a shadow texture on top of the road
        /// </summary>
        public bool mCreateShadow;

        /// <summary>
        /// How much higher to the terrain heightmap that the decal mesh will be mounted
        /// </summary>
        public float mShadowHeight;

        /// <summary>
        /// How much uv-coordinates are increased between each two edge vertices when building the road
        /// </summary>
        public float mTileScaleV;
    }
}
