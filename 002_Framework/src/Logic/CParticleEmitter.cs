namespace Framework.Logic
{
	/// <summary>
	/// Particles live in a ring buffer of billboards that the shader animates from each particle's
	/// creation time. The CPU only appends new particles and retires the oldest ones.
	/// </summary>
	public class CParticleEmitter : CEntity
	{
		////////////////////////////////////////////////////////////////////////////////
		// public
		////////////////////////////////////////////////////////////////////////////////
		public struct TParams
		{
			public int mSceneId;
			public string mShader;
			public string mTexture;
			public bool mAlphaBlend;
			public int mMaxParticles;
			public int mParticlesPerSecond;
			public float mParticleDuration;
			public TVector2 mParticleDimensions;
			public float mGravity;
			public TVector3 mOrigin1;
			public TVector3 mOrigin2;
			public float mRadius;
			public float mScale;
		};

		private TParams mParams;
		private Gfx.CBillboardBatch mBatch;
		private bool mEnabled;
		private TParticle[] mParticles;
		private TVector3 mPrevPos1;
		private TVector3 mPrevPos2;
		private bool mUseOrigin1;
		private TTime mCurrentTime;
		private System.Random mRandGen;
		private float mParticlesToEmit;

		////////////////////////////////////////////////////////////////////////////////

		public CParticleEmitter(int entityId, TParams param) : base(entityId)
		{
			// Store params
			mParams = param;

			// Create internal billboard batch for particles
			mBatch = Gfx.CEngine.GetScene(param.mSceneId).CreateBillboardBatch(param.mShader, true, param.mMaxParticles, param.mTexture);

			// Transparency
			if (param.mAlphaBlend)
			{
				mBatch.GetShader().EnableAlphaBlend(true);
				mBatch.GetShader().EnableAdditiveAlpha(false);
			}
			else
			{
				mBatch.GetShader().EnableAlphaTest(true);
			}
			// Transparent particles must not write depth, or they would hide each other.
			mBatch.GetShader().EnableDepthWrite(false);

			// Initial time
			mBatch.GetShader().SetCurrentTime(0);

			// Shader parameters
			mBatch.GetShader().SetGravity(param.mGravity);
			mBatch.GetShader().SetParticleScale(param.mScale);
			mBatch.GetShader().SetParticleDuration(param.mParticleDuration);

			// Particle emitter is disabled by default
			mEnabled = false;

			// Particles info
			mParticles = new TParticle[param.mMaxParticles];		// all particles are initially not alive
			
			// Setup start positions
			mPrevPos1 = param.mOrigin1;
			// The previous positions start equal to the origins, so the first burst does not
			// stretch.
			mPrevPos2 = param.mOrigin2;
			mUseOrigin1 = true;
			
			// Random generator
			mRandGen = new System.Random();
		}

		////////////////////////////////////////////////////////////////////////////////
		
		public void Release()
		{
			// The batch belongs to the scene and has to be released by hand; do not Update after
			// this.
			Gfx.CEngine.GetScene(mParams.mSceneId).DestroyBillboardBatch(ref mBatch);
		}
		
		////////////////////////////////////////////////////////////////////////////////
		
		public void Enable(bool enable)
		{
			if (enable && !mEnabled)
			{
				// Previous positions must be reset when the state goes
				// from disabled to enabled
				mPrevPos1 = mParams.mOrigin1;
				mPrevPos2 = mParams.mOrigin2;
			}
			mEnabled = enable;
		}

		////////////////////////////////////////////////////////////////////////////////

		public override void Update(TTime elapsed)
		{
            // Update current time (for shader to be able to animate the particles)
            mCurrentTime += elapsed;
            // All particles animate relative to this clock, so it must advance every frame, even
            // while the emitter is disabled.
            mBatch.GetShader().SetCurrentTime(mCurrentTime.ToFloatSeconds());

            // Remove old particles
            RemoveDeadParticles(elapsed);

            // Emitter part of update
            int firstIndex;
            int lastIndex;
			// Only the range written this frame is uploaded.
			if (mEnabled && UpdateEmission(elapsed, out firstIndex, out lastIndex))
            {
                // If the ring wraps, lastIndex can be lower than firstIndex.
                mBatch.UpdateVertexBuffer(firstIndex, lastIndex);
            }
			
			// Update bounding data for the batch, so that it can be culled correctly
			mBatch.SetBoundingSphere(mParams.mOrigin1, mParams.mRadius);
		}
		
		////////////////////////////////////////////////////////////////////////////////

        private bool UpdateEmission(TTime elapsed, out int firstIndex, out int lastIndex)
        {
            bool changed = false;
            firstIndex = 0;
            lastIndex = 0;

            // Update how many new particles we should emit; the fraction left carries on to the
            // next frame, so slow rates still emit.
            mParticlesToEmit += elapsed.ToFloatSeconds() * mParams.mParticlesPerSecond;
            int particlesToEmit = CMathUtils.Round(mParticlesToEmit);
            mParticlesToEmit -= particlesToEmit;
            if (particlesToEmit > 0)
            {
                // Emit new particles (always at the end of the heap of particles)
                changed = EmitNewParticles(particlesToEmit, out firstIndex, out lastIndex);
                // The burst covered the move, so the next one starts from here.
                mPrevPos1 = mParams.mOrigin1;
                mPrevPos2 = mParams.mOrigin2;
            }

            return changed;
        }
		
		////////////////////////////////////////////////////////////////////////////////

        private bool EmitNewParticles(int amount, out int firstIndex, out int lastIndex)
        {
            bool anyEmitted = false;
            bool xFlip = false;
            bool yFlip = false;
            float creationTime = mCurrentTime.ToFloatSeconds();
            firstIndex = 0;
            lastIndex = 0;

            TVector2 source1 = new TVector2(0, 0);
            TVector2 source2 = new TVector2(1, 1);

			// The offsets along the origin1 to origin2 segment range from 0 to 0.165 and are
			// picked once per burst, so all particles in a burst share them.
			float inc1 = mRandGen.Next(100) / 600.0f;
			float inc2 = mRandGen.Next(100) / 600.0f;

            for (int i = 0; i < amount; i++)
            {
                // Compute lerp factors between previous and current position
                // (0 means we're at prev and 1 means we're at current)
                float lerpFactor = 1.0f - (float)i / (float)amount;
                // When the buffer is full, the rest of the burst is dropped.
                if (mBatch.GetActiveBillboards() < mBatch.GetMaxBillboards())
                {
                    // We will place our new particle in between origin1 and origin2
                    TVector3 pos;
                    if (mUseOrigin1)
					{
						pos = mParams.mOrigin1.Lerp(mParams.mOrigin2, inc1);
                        pos = mPrevPos1.Lerp(pos, lerpFactor);
						// Adds the displacement from the previous to the current origin, so
						// particles spread along the path the emitter moved.
						pos += (mParams.mOrigin1 - mPrevPos1);
					}
                    else
					{
						pos = mParams.mOrigin1.Lerp(mParams.mOrigin2, 1.0f - inc2);
                        pos = mPrevPos2.Lerp(pos, lerpFactor);
                        pos += (mParams.mOrigin2 - mPrevPos2);
					}
                    // Insert new particle at the end of the alive particle heap
                    mBatch.IncActiveBillboards(1);
                    int index = mBatch.GetLastBillboardIndex();
                    TVector2 dims = mParams.mParticleDimensions;
                    // mParticleDimensions.mY is passed in the angle slot and the height is set to
                    // 0; the shader takes its meaning from this packing.
                    float angle = mParams.mParticleDimensions.mY;
                    dims.mY = 0;
                    // We store creationTime in the billboard data
                    mBatch.SetBillboardData(index, pos, dims, source1, source2, angle, creationTime, xFlip, yFlip);
                    // If the first particle is dropped, firstIndex stays 0.
                    if (i == 0)
                    {
                        firstIndex = index;
                    }
                    lastIndex = index;
                    mParticles[index].mAlive = true;
                    mParticles[index].mCreationTime = mCurrentTime;
                    xFlip = !xFlip;
                    if (!xFlip)
                    {
                        yFlip = !yFlip;
                    }
                    // Alternates particles between the two ends of the segment.
                    mUseOrigin1 = !mUseOrigin1;
					anyEmitted = true;
                }
            }

            return anyEmitted;
        }
		
		////////////////////////////////////////////////////////////////////////////////

        private void RemoveDeadParticles(TTime elapsed)
        {
            // Common computations
            int firstIndex = mBatch.GetFirstBillboard();
            int activeParticles = mBatch.GetActiveBillboards();
            // The indexes wrap modulo the capacity, which assumes the batch ring has the same size
            // as mParticles.
            int maxParticles = mParticles.Length;

            // Go through alive particles looking for dead ones
            // (we know that the ones at the beginning of the array are the ones that
            // will-die-the-soonest because of they're the older ones, so we don't need
            // to check them all)
            while (activeParticles > 0 && mParticles[firstIndex].mAlive)
            {
                float lifeTime = (mCurrentTime - mParticles[firstIndex].mCreationTime).ToFloatSeconds();
                // The oldest particles come first, so the loop stops at the first one that is
                // still alive.
                if (lifeTime > mParams.mParticleDuration)
                {
                    // Remove first particle (update alive info)
                    mParticles[firstIndex].mAlive = false;
                    // One less particle is active / visible
                    mBatch.DecActiveBillboards(1);
                    // Update first index for the next element in the vertex array
                    mBatch.IncFirstBillboard(1);
                    activeParticles--;
                    // Wraps around the ring.
                    firstIndex = (firstIndex + 1) % maxParticles;
                }
                else
                {
                    // In this case, we know that the new particle won't be dead
                    activeParticles = 0;
                }
            }
        }

		////////////////////////////////////////////////////////////////////////////////
		
		public void SetPosition1(TVector3 pos)
		{
			// (for Lerp)
			mPrevPos1 = mParams.mOrigin1;
			// Keeps the previous position so the next emission interpolates between old and new.
			mParams.mOrigin1 = pos;
		}

		////////////////////////////////////////////////////////////////////////////////
		
		public void SetPosition2(TVector3 pos)
		{
			// (for Lerp)
			mPrevPos2 = mParams.mOrigin2;
			mParams.mOrigin2 = pos;
		}
		
		////////////////////////////////////////////////////////////////////////////////
		// private
		////////////////////////////////////////////////////////////////////////////////
		private struct TParticle
		{
			public bool mAlive;
			public TTime mCreationTime;
		}
	}
}
