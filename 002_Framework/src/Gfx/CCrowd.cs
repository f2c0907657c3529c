namespace Framework.Gfx
{
	/// <summary>
	/// Builds billboard crowds from line descriptions; every crowd is one CBillboardBatch whose
	/// sprites share one shader and texture.
	/// </summary>
	static class CCrowd
	{
		////////////////////////////////////////////////////////////////////////////////
		// public
		////////////////////////////////////////////////////////////////////////////////
		static internal CBillboardBatch Create(TCrowdParams param, TVector3 offset)
		{
			// Compute all points
			CArray<TVector3> posList = new CArray<TVector3>();
			// Appends into posList, so several parameter sets can feed one batch.
			ComputePoints(param, offset, posList);
			// Create crowd of billboards from points
			return CreateBillboards(param, posList);
		}

		////////////////////////////////////////////////////////////////////////////////

		static internal CBillboardBatch Create(TCrowdParams param, CArray<TVector3> posList)
		{
			// Create crowd of billboards from points
			return CreateBillboards(param, posList);
		}

		////////////////////////////////////////////////////////////////////////////////

		static internal CBillboardBatch CreateMultiple(CArray<TCrowdParams> paramList, TVector3 offset)
		{
			// Compute all points for each params
			CArray<TVector3> posList = new CArray<TVector3>();
			// An empty paramList still reaches Get(0) below, which throws.
			for (int i = 0; i < paramList.Size(); i++)
			{
				// Every set uses the same offset; only the shader, texture, frame count and size
				// of the first set are used for the batch.
				ComputePoints(paramList.Get(i), offset, posList);
			}
			// Create crowd of billboards from points
			return CreateBillboards(paramList.Get(0), posList);
		}

		////////////////////////////////////////////////////////////////////////////////
		// private
		////////////////////////////////////////////////////////////////////////////////
		static void ComputePoints(TCrowdParams param, TVector3 offset, CArray<TVector3> posList)
		{
			// Start and end must differ: a zero-length line gives no people here and a normal that
			// cannot be normalized.
			TVector3 totalDist = param.mBaseEndPoint - param.mBaseStartPoint;
			float totalLength = totalDist.Length();

			// Compute number of X positions
			int numPeople = CMathUtils.Floor(totalLength / param.mHorizontalSpacing);
			// Example: a length of 10 with spacing 3 gives Floor(3.33) = 3 people per row, so the
			// last 1 unit stays empty.
			TVector3 startPoint = param.mBaseStartPoint + offset;
			TVector3 stepX = totalDist.GetNormalized() * param.mHorizontalSpacing;
			// The line direction crossed with world up is a horizontal normal, so each row steps
			// sideways by mDepthSpacing.
			TVector3 stepZ = totalDist.GetNormalized().Cross(new TVector3(0, 1, 0)) * param.mDepthSpacing;

			// A repeat count of zero or less still produces one pass. The clamp is written back to
			// param, which is a local copy only if TCrowdParams is a struct.
			param.mRepeatTimes = CMathUtils.Max(1, param.mRepeatTimes);
			for (int repeatTimes = 0; repeatTimes < param.mRepeatTimes; repeatTimes++)
			{
				// Fill in all points along the X axis for each row
				for (int z = 0; z < param.mNumRows; z++)
				{
					// Each row rises by mVerticalSpacing and moves back along the normal, giving
					// tiered rows.
					TVector3 stepY = new TVector3(0, z * param.mVerticalSpacing, 0) - (stepZ * z);
					for (int x = 0; x < numPeople; x++)
					{
						// Position for each billboard
						posList.Add(startPoint + stepY + (stepX * x));
					}
				}
				// Each repeat copies the whole block of rows, moved by the accumulated offset.
				startPoint += param.mRepeatOffset;
			}
		}

		////////////////////////////////////////////////////////////////////////////////

		static CBillboardBatch CreateBillboards(TCrowdParams param, CArray<TVector3> points)
		{
			// Compute total number of billboards to use
			int totalBillboards = points.Size();

			// Create and setup billboard batch
			CBillboardBatch batch = new CBillboardBatch(CEngine.CreateShader(param.mShaderName) ?? new CDefaultShader(), false, totalBillboards, param.mTextureName);

			// Randomly mix up points so that sprites are uniformly spaced on the floor
			points.Shuffle(new System.Random());

			// Shader setup
			batch.GetShader().EnableAlphaTest(true);
			batch.GetShader().SetFogEnabled(false);

			// Sprites setup
			batch.SetActiveBillboards(totalBillboards);
			// The texture holds mTextureFrames frames side by side across the width; for example,
			// 4 frames gives a frame width of 0.25.
			float frameDimensions = 1.0f / param.mTextureFrames;
			TVector2 start = new TVector2(0, 0);
			TVector2 end = new TVector2(frameDimensions, 1.0f);
			// Sprites cycle through the frames in order. Because the points were shuffled first,
			// the frames are spread at random.
			for (int i = 0; i < totalBillboards; i++)
			{
				// Compute flip flag
				bool xFlip = (i & 1) != 0;
				// Update billboard source rectangle and flip flag
				batch.SetBillboardData(
					   i,										// index
					   points.Get(i),							// position
					   param.mBillboardSize,					// dimensions
					   start, end,								// source rectangle
					   1.0f,
					   CMathUtils.Lerp(start.mX, end.mX, 0.5f),
					   xFlip,									// flipped
					   false);
				// Update source rectangle for next sprite
				start.mX = (start.mX + frameDimensions) % 1;
				// The end wraps the same way as the start, so once the frame width does not divide
				// 1 exactly, end can land before start.
				end.mX += frameDimensions;
				if (end.mX > 1)
				{
					end.mX -= 1;
				}
			}

			// Rebound batch bounding box
			batch.UpdateBoundingBox(param.mBillboardSize.mX);

			// Upload vertices info
			batch.UpdateVertexBuffer();

			// The box is always computed; when mUseBoundingBox is false, a sphere built from that
			// box replaces it.
			if (!param.mUseBoundingBox)
			{
				batch.SetBoundingSphereFromBoundingBox();
			}

			return batch;
		}
	}
}
