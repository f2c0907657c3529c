/*
 * Builds a race track's scene objects and collision from splines in two phases. The constructor
 * stores the road and elevation splines and creates the track guide. BeginConstruction then
 * creates the road mesh and its poly grid, flattens the terrain under it, creates checkpoints,
 * outer wall meshes and the starting flag, and prepares physics for the first labelled wall
 * spline. ContinueConstruction must then be called repeatedly: each call adds one static physics
 * body for the current wall spline or moves on to the next spline, and it returns false once none
 * remain.
 */
using System;

using Framework;
using Framework.Gfx;
using AvatarKarting;

public class CTrack
{
	/// <summary>
	/// Inputs to the constructor and BeginConstruction; mSplineList is scanned from its second
	/// entry for splines whose label contains "wall".
	/// </summary>
	public struct TParams 
	{
		public CBezierSpline mRoadSpline;
        public CBezierSpline mElevationSpline;
        public CArray<CBezierSpline> mSplineList;
		public CTerrain mTerrain;
		public CTrackDatabase.TRecord mTrackData;
        public int mCategory;
	};
	/// <summary>
	/// Settings shared by the wall mesh and wall physics builders. mWallSpline is the spline being
	/// processed and mWallLength the piece length CreateWallMeshes uses; both are reassigned as
	/// construction moves from the outer wall to each labelled wall spline.
	/// </summary>
	private struct TWallParams
	{
		public CBezierSpline mWallSpline;
        public CArray<CBezierSpline> mWallSplineList;
		public CTerrain mTerrain;
		public string mModelName;
		public float mWallLength;
		public float mWallThickness;
		public float mRestitution;
		public float mFriction;
	};

	private	CBezierSpline mRoadSpline;
    private CBezierSpline mElevationSpline;
    private CTrackGuide mTrackGuide;
    private CCheckPointList mCheckPoints;
    private TWallParams mWallParam;
    
    /// <summary>
    /// State for incremental wall physics, set by BeginCreateWallPhysics and consumed by
    /// ContinueCreateWallPhysics: the segments left on the current spline, vertices per outline,
    /// edges per segment, and the spline section and distance where the next segment starts.
    /// </summary>
    private int mSegmentCounter;
	private int mVertexCount;
	private int mSegmentEdges;
	private int mWallSplineSection;
	private float mWallSplineDistance;
	private float mEdgeLen;
	/// <summary>
	/// Filled by CreateRoad during BeginConstruction; null before that.
	/// </summary>
	private CPolyGrid mPolyGrid;

	// ----------------------------------------------------------------------
	// Public Methods
	// ----------------------------------------------------------------------
	
	public CTrack(CTrack.TParams param)
	{
		mRoadSpline = param.mRoadSpline;
        mElevationSpline = param.mElevationSpline;
        mTrackGuide = new CTrackGuide(param.mRoadSpline, CGearBox.GetNumGears(), param.mCategory);
        
		mSegmentCounter = 0;
		mVertexCount = 0;
		mSegmentEdges = 0;
		mWallSplineSection = 0;
		mWallSplineDistance = 0.0f;
		// Replaced by BeginCreateWallPhysics before any physics segment is built.
		mEdgeLen = 1.0f;

		mPolyGrid = null;
	}

	// ----------------------------------------------------------------------

	public void Release()
	{
		// Releases the checkpoints and drops the wall spline references. Clearing mWallSplineList
		// empties only this class's own list, which BeginConstruction created, not the caller's
		// mSplineList.
		if (mCheckPoints != null)
		{
			mCheckPoints.Release();
			mCheckPoints = null;
		}
        mWallParam.mWallSpline = null;
        if (mWallParam.mWallSplineList != null)
		{
			mWallParam.mWallSplineList.Clear();
			mWallParam.mWallSplineList = null;
		}
	}

	// ----------------------------------------------------------------------

	public void BeginConstruction(CTrack.TParams param)
	{
		CScene scene = CEngine.GetScene(2);
		
		// Create road mesh
		TRoadParams p;

		p.mSpline = mRoadSpline;
        p.mElevationSpline = mElevationSpline;
		p.mWidth = param.mTrackData.mRoadWidth;
		p.mThickness = param.mTrackData.mRoadThickness;
        p.mSegmentLen = param.mTrackData.mRoadSegmentLength;
		p.mTerrain = param.mTerrain;
		p.mHeightOffset = param.mTrackData.mRoadHeightOffset;
		p.mDiffuseTexture0 = param.mTrackData.mRoadDiffuseTexture0;
		p.mDiffuseTexture1 = param.mTrackData.mRoadDiffuseTexture1;
		p.mNormalTexture = param.mTrackData.mRoadNormalTexture;
		p.mShadowTexture = param.mTrackData.mRoadShadowTexture;
		p.mShader = param.mTrackData.mRoadShader;
		p.mShadowTechnique = param.mTrackData.mRoadShadowTechnique;
		p.mLightDir = new TVector3(0,1,0);
		p.mLightColor = new TColor(1.0f);
		p.mShininess = param.mTrackData.mRoadShininess;
		p.mSpecular = param.mTrackData.mRoadSpecular;
		// Asks CreateRoad to build a collision poly grid and return it through the ref struct.
		p.mCreatePolyGrid = true;
		p.mPolyGridCellSize = 1.0f;
		p.mPolyGrid = null;
		p.mLayer1Start = 0.005f;
        p.mCreateShadow = false;
        p.mShadowHeight = param.mTrackData.mRoadHeightOffset;
        p.mTileScaleV = 1.0f;

		scene.CreateRoad(ref p);

		// The returned grid is used to flatten the terrain under the road and to size the
		// checkpoint list at half its triangle count. The checkpoint step expects CreateRoad to
		// have produced a grid.
		mPolyGrid = p.mPolyGrid;
        
		if (param.mTerrain != null && mPolyGrid != null)
			param.mTerrain.FlattenVerticesAboveMesh(mPolyGrid, p.mHeightOffset);

		// Create check points
		mCheckPoints = new CCheckPointList(mRoadSpline, param.mTrackData.mRoadWidth * 2.0f, mPolyGrid.GetNumTriangles() / 2, p.mSegmentLen);

		// Build Wall Spline
		mWallParam.mWallLength = param.mTrackData.mRoadWallLength;
		mWallParam.mWallThickness = param.mTrackData.mRoadWallWidth;
		mWallParam.mTerrain = param.mTerrain;
		mWallParam.mModelName = param.mTrackData.mRoadWallModel;
        mWallParam.mRestitution = 0.0f;
        mWallParam.mFriction = 1.0f;
        mWallParam.mWallSplineList = new CArray<CBezierSpline>();
        // Index 0 is skipped. Every later spline whose label contains "wall" is queued, in list
        // order, for wall meshes and physics.
        for (int i = 1; i < param.mSplineList.Size(); i++)
        {
            CBezierSpline spline = param.mSplineList.Get(i);
            if (spline.GetLabel().Contains("wall"))
                mWallParam.mWallSplineList.Add(spline);
        }

        // Outer wall
        mWallParam.mWallSpline = CreateOuterWallSpline(param.mTrackData, param.mTerrain);
        // The outer rectangle uses its own piece length and model. The road wall length is
        // restored afterwards because BeginCreateWallPhysics builds the labelled walls with
        // whatever length is left in mWallParam.
        mWallParam.mWallLength = param.mTrackData.mOuterWallLength;
        CreateWallMeshes(param.mTrackData.mOuterWallModel);
        mWallParam.mWallLength = param.mTrackData.mRoadWallLength;

		CreateStartingFlag(param.mTrackData, scene);
        
        // Only prepares the first labelled wall; its physics bodies are created by later
        // ContinueConstruction calls.
        BeginCreateWallPhysics(true);
	}

	// ----------------------------------------------------------------------
	
	public bool ContinueConstruction()
	{
        // Builds one segment per call. When the current spline has none left, the finished spline
        // is dropped and the next is set up instead; that setup builds the new spline's wall
        // meshes, so that call does mesh work rather than physics.
        if (ContinueCreateWallPhysics()) {
            return true;
        } else {
            return BeginCreateWallPhysics(false);
        }
	}
	
	// ----------------------------------------------------------------------
	// Private Methods
	// ----------------------------------------------------------------------
	
	private void CreateStartingFlag(CTrackDatabase.TRecord trackData, CScene scene)
	{
		CModel model = scene.CreateModel(trackData.mStartingFlagModel);

		int start = 0;
		float distance = 0.0f;
		TVector3 point;
		TVector3 tangent;
		TVector3 perp;
		// Samples the start of the road spline; the perpendicular it returns is later scaled to
		// place the two gate columns.
		mRoadSpline.GetPoint(ref start, ref distance, out point, out tangent, out perp);
        // Matches the track elevation spline at the finish line:
        if (mElevationSpline != null)
            point.mY = mElevationSpline.GetStartPoint().mZ;
		model.SetPosition(point);
        // Yaw only: the flag faces along the road direction at the start.
        model.SetRotation(new TAngle3(tangent.GetAngleXZ(), new TAngle(), new TAngle()));
		
        CMesh mesh = model.GetFirstMesh();
        // Every mesh of the flag model gets the same shader, ambient level and three directional
        // lights as the wall mesh batch.
        while (mesh != null) {
            mesh.SetShader("shaders\\Stadium", "Stadium");
            mesh.GetShader(0).SetAmbientColor(new TColor(0.2f));
            mesh.GetShader(0).SetLight(0, new TVector3(0.0f, 1.0f, 0.5f), new TColor(1.0f));
			mesh.GetShader(0).SetLight(1, new TVector3(1.0f, 0.5f, -1.0f), new TColor(0.6f));
			mesh.GetShader(0).SetLight(2, new TVector3(-1.0f, 0.5f, -1.0f), new TColor(0.4f));
            mesh = model.GetNextMesh();
        }
        
        TVector2 wallHalfDimensions = new TVector2(trackData.mStartingFlagColumnWidth, trackData.mStartingFlagColumnWidth);
		// Scaling perp by the column distance places the two static boxes that far to either side
		// of the start point. Each box uses the column width for both half dimensions and is
		// turned to the road's heading.
		perp *= trackData.mStartingFlagColumnDistance;
		Framework.Phys.CEngine.CreateStaticBox(wallHalfDimensions, 1,
								(point + perp).ToVector2XZ(),
								tangent.GetAngleXZ(),
								mWallParam.mRestitution, mWallParam.mFriction);
		Framework.Phys.CEngine.CreateStaticBox(wallHalfDimensions, 1,
								(point - perp).ToVector2XZ(),
								tangent.GetAngleXZ(),
								mWallParam.mRestitution, mWallParam.mFriction);
	}

    /// <summary>
    /// Places copies of a model end to end along mWallParam.mWallSpline and submits them as one
    /// mesh batch. Each piece spans a chord found by stepping along the spline, using terrain
    /// heights when a terrain is set.
    /// </summary>
    private void CreateWallMeshes(string modelName)
    {
        // Chop spline into regular intervals
        int startIndex = 0;
        int index = 0;
        float distance = 0.0f;
        float splineLen = mWallParam.mWallSpline.GetTotalLength();
        float desiredSegLen = mWallParam.mWallLength;
        // Rounds down, then spreads the leftover length over the segments so wall pieces tile the
        // spline exactly. Example: length 105 and desired 10 give 10 segments of 10.5. A spline
        // shorter than one piece gives zero segments and gets no pieces.
        int numSegments = CMathUtils.Floor(splineLen / desiredSegLen);
        if (numSegments == 0)
            return;
        float error = splineLen - (numSegments * desiredSegLen);
        float newSegLen = desiredSegLen + (error / numSegments);
        // Each piece starts where the previous one ended; the first starts at the spline start,
        // dropped onto the terrain.
        TVector3 startPoint = mWallParam.mWallSpline.GetStartPoint();
        if (mWallParam.mTerrain != null)
            startPoint.mY = mWallParam.mTerrain.GetHeightAtPoint(startPoint);
        TVector3 endPoint;
        TVector3 tangent;
        TVector3 perp;
        TVector3 lastPoint;
        float chunkDist = 0.0f;
        TVector3 backOffset;
        CArray<TVector3> meshList = new CArray<TVector3>();
        CArray<TAngle3> meshRot = new CArray<TAngle3>();
        TAngle3 tmpRot;
        CScene scene;
        CEditMesh editMesh;

        // Stops once GetPoint returns a section index lower than the one the piece began at.
        // distance is never reset, so each piece continues sampling where the previous one
        // stopped.
        while (startIndex <= index) {
            lastPoint = startPoint;
            chunkDist = 0.0f;
            startIndex = index;

            do {
                mWallParam.mWallSpline.GetPoint(ref index, ref distance, out endPoint, out tangent, out perp);
                if (mWallParam.mTerrain != null)
                    endPoint.mY = mWallParam.mTerrain.GetHeightAtPoint(endPoint);
                // Step of 0.01 along the spline. chunkDist adds the 3D length between samples,
                // including terrain height changes, and the piece ends at the first sample where
                // the sum reaches newSegLen.
                distance += 0.01f;
                chunkDist += (endPoint - lastPoint).Length();
                lastPoint = endPoint;
            } while (chunkDist < newSegLen);

            // The piece on which the section index dropped, which is the last one, is lowered by
            // 0.02.
            backOffset = new TVector3(0.0f, (startIndex > index) ? -0.02f : 0.0f, 0.0f);
            // Each piece sits at the midpoint of its chord, with yaw along the chord in XZ and
            // pitch from the slope between its end points.
            meshList.Add(startPoint.Lerp(endPoint, 0.5f) + backOffset);
            tmpRot = new TAngle3();
            tmpRot.mYaw = (endPoint - startPoint).GetAngleXZ();
            tmpRot.mPitch = TAngle.GetSlope(endPoint, startPoint);
            meshRot.Add(tmpRot);
            startPoint = endPoint;
        }

        scene = CEngine.GetScene(2);
        editMesh = scene.CreateMeshBatch(modelName, meshList, meshRot, null, false, new TVector3(), null, 0.0f);
        editMesh.SetShader("shaders\\Stadium", "Stadium");
        editMesh.GetShader(0).SetAmbientColor(new TColor(0.2f));
        editMesh.GetShader(0).SetLight(0, new TVector3(0.0f, 1.0f, 0.5f), new TColor(1.0f));
        editMesh.GetShader(0).SetLight(1, new TVector3(1.0f, 0.5f, -1.0f), new TColor(0.6f));
        editMesh.GetShader(0).SetLight(2, new TVector3(-1.0f, 0.5f, -1.0f), new TColor(0.4f));
        editMesh.GetShader(0).SetFogEnabled(false);
    }

	// ----------------------------------------------------------------------
	// Summary:	Do the first time setup of the spline wall physics creation
	// Returns:	True if there is work to do, False if there is not.
	// ----------------------------------------------------------------------
	private bool BeginCreateWallPhysics(bool firstTime)
	{
        // On later calls the spline at the head of the list has been finished, so it is removed
        // first; the first call keeps it.
        if (!firstTime && mWallParam.mWallSplineList.Size() > 0)
            mWallParam.mWallSplineList.RemoveAt(0);
        if (mWallParam.mWallSplineList.Size() > 0)
        {
            mWallParam.mWallSpline = mWallParam.mWallSplineList.Get(0);
            // Builds meshes for each labelled spline with the road wall model, at the mWallLength
            // restored in BeginConstruction.
            CreateWallMeshes(mWallParam.mModelName);

            // Example: a spline of length 95 gives ceiling(9.5) = 10 segments of 9.5. Edges per
            // segment are ceiling(9.5 / 0.3) = 32, so mEdgeLen becomes 9.5 / 32 = 0.296875 and
            // each outline has 66 vertices.
            float desiredSegLen = 10.0f;
            mSegmentCounter = CMathUtils.Ceiling(mWallParam.mWallSpline.GetTotalLength() / desiredSegLen);
            float actualSegLen = mWallParam.mWallSpline.GetTotalLength() / mSegmentCounter;

			mEdgeLen = 0.3f;
			mSegmentEdges = CMathUtils.Ceiling(actualSegLen / mEdgeLen);
			mEdgeLen = actualSegLen / mSegmentEdges;
			mVertexCount = (mSegmentEdges + 1) * 2;
			
			// Sampling restarts at the beginning of the new spline.
			mWallSplineSection = 0;
			mWallSplineDistance = 0.0f;
			
			// successfully initializated
			return true;
		}
		
		mSegmentCounter = 0;
		
		// nothing to do
		return false;
	}

	// ----------------------------------------------------------------------
	// Summary:	Continue the shape processing
	// Returns:	True if there is more work to do, False if work is complete.
	// ----------------------------------------------------------------------	
	private bool ContinueCreateWallPhysics()
	{
		if (mSegmentCounter > 0)
		{
			// The outline runs forward along one side (point + offset) and back along the other
			// (point - offset), giving 2 × (edges + 1) vertices in order around the wall's
			// footprint.
			TVector3[] verts = new TVector3[mVertexCount];

			for (int i = 0; i < mSegmentEdges + 1; i++)
			{
				TVector3 point;
				TVector3 tangent;
				TVector3 offset;
				
				// The section and distance are fields passed by ref, so the next call resumes
				// exactly where this segment ended.
				mWallParam.mWallSpline.GetPoint(ref mWallSplineSection, ref mWallSplineDistance, out point, out tangent, out offset);
				offset *= mWallParam.mWallThickness * 0.5f;
				
				// Distance does not advance after the last sample, so a segment's end point is the
				// next segment's first point and neighbouring bodies share an edge.
				if (i < mSegmentEdges)
					mWallSplineDistance += mEdgeLen;

				verts[i] = point + offset;
				verts[mVertexCount - 1 - i] = point - offset;
			}
			
			Framework.Phys.CEngine.CreateStaticBody(verts, 0.0f, mWallParam.mRestitution, mWallParam.mFriction);
			
			mSegmentCounter--;
			return true;
		}

		return false;
	}

	// ----------------------------------------------------------------------

    private CBezierSpline CreateOuterWallSpline(CTrackDatabase.TRecord trackData, CTerrain terrain)
    {
        // Builds a closed rectangle at height zero from (leftX, topZ) to the terrain lengths in X
        // and Z. Without a terrain the near corner is the origin. The spline constructor receives
        // the lengths truncated to int.
        float width = trackData.mTerrainLengthX;
        float height = trackData.mTerrainLengthZ;
        float leftX = terrain != null ? terrain.GetScaleFactorX() : 0.0f;
        float topZ = terrain != null ? terrain.GetScaleFactorZ() : 0.0f;

        CBezierSpline wallSpline = new CBezierSpline((int) width, (int) height);
        wallSpline.BeginConstruction(leftX, 0.0f, topZ);
        wallSpline.AddLine(new TVector3(width, 0.0f, topZ));
        wallSpline.AddLine(new TVector3(width, 0.0f, height));
        wallSpline.AddLine(new TVector3(leftX, 0.0f, height));
        wallSpline.AddLine(new TVector3(leftX, 0.0f, topZ));
        wallSpline.EndConstruction();

        return wallSpline;
    }

    // ----------------------------------------------------------------------

	public CBezierSpline GetSpline()		{ return mRoadSpline; }
	public CTrackGuide GetGuide()			{ return mTrackGuide; }
	public CCheckPointList GetCheckPointList()		{ return mCheckPoints; }
	public CPolyGrid GetPolyGrid()			{ return mPolyGrid; }
}
