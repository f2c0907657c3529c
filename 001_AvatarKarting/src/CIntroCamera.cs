using Framework;
using Framework.Gfx;
using Framework.Logic;

public class CIntroCamera : CEntity
{
	private CCamera mCamera;
	private CCameraDatabase.TRecord mRecord;
	private CBezierSpline mSpline;
	private float mStartDistance;
	private float mEndDistance;
	private CTerrain mTerrain;
	private TAngle mSunAngle;
	private CShader mBloomShader; // should be passed as a draw shader with Bloom technique
	private TTime mOrbitDuration;
	private TTime mOrbitCurrentTime;
	private TTime mFadeOutTime;

	public CIntroCamera(int entityId, int cameraId, TVector3 target, CBezierSpline spline, float startDistance, float endDistance, CTerrain terrain, CCameraDatabase.TRecord record, TAngle sunAngleXZ, CShader bloomShader, int orbitDurationSeconds, int fadeOutSeconds) : base(entityId)
	{
		mCamera = CEngine.GetScene(2).CreateCamera(cameraId, CCamera.EMode.eMode_Free, record.mNearPlane, record.mFarPlane, record.mFov);
		mRecord = record;
		mSpline = spline;
		mStartDistance = startDistance;
		mEndDistance = endDistance;
		mTerrain = terrain;
		mSunAngle = sunAngleXZ;
		mBloomShader = bloomShader;
		mOrbitDuration = new TTime(orbitDurationSeconds * 1000); // convert to millisecs
		mFadeOutTime = new TTime(fadeOutSeconds * 1000); // convert to millisecs

		mCamera.SetTarget(target);
		Update(new TTime());
	}

	public void Release()
	{
		if (mCamera != null)
			CEngine.GetScene(2).DestroyCamera(ref mCamera);
		mBloomShader = null;
		mSpline = null;
		mTerrain = null;
	}

	public CCamera GetCamera()
	{
		return mCamera;
	}

	public override void Update (TTime elapsed)
	{
		base.Update (elapsed);
		UpdatePosition(elapsed);
		UpdateBloom();
	}

	private void UpdatePosition(TTime elapsed)
	{
		// Move the camera around the spline. Adjust its height above the track and point it at the target.
		float t = CMathUtils.Clamp(mOrbitCurrentTime.ToFloatSeconds() / mOrbitDuration.ToFloatSeconds(), 0.0f, 1.0f);
		float distance = CMathUtils.Lerp(mStartDistance, mEndDistance, t);
		// A negative distance counts back from the end of the closed spline.
		if (distance < 0.0f)
			distance += mSpline.GetTotalLength();

		TVector3 pos, tangent, perp;
		int section = 0;
		mSpline.GetPoint(ref section, ref distance, out pos, out tangent, out perp);
		pos.mY = mTerrain.GetHeightAtPoint(pos) + mRecord.mHeight;
		// Slow down the bounce at the beginning
		if (mOrbitCurrentTime.IsPositive())
		{
			float bounce = 0.02f;
			pos = mCamera.GetPosition().Lerp(pos, bounce);
		}
		mCamera.SetPosition(pos);
		
		mOrbitCurrentTime += elapsed;
	}

	private void UpdateBloom()
	{
		// Only the first scene camera drives bloom, so another camera cannot override it.
		if (mBloomShader != null && mCamera.GetId() == CEngine.GetScene(2).GetFirstCameraId())
		{
			// Make the background bright when the camera is in line with the sun.
			// If the camera is perpendicular to sun increase the brightness of the scene.
			TAngle cameraSunDeltaAngle = TAngle.GetShortestDistance(mCamera.GetRotation().mYaw, mSunAngle);
			float alignment = CMathUtils.Abs(cameraSunDeltaAngle.ToDegrees(false));

			// Full alignment is reached at 45 degrees or more from the sun. Example: 0 degrees
			// gives intensity 3, 22.5 gives 2, and 45 or more gives 1.
			alignment = CMathUtils.Clamp(alignment * 4.0f / 180.0f, 0.0f, 1.0f);
			mBloomShader.SetBloomIntensity(CMathUtils.Lerp(1.0f, 3.0f, 1-alignment));
		}
	}

	public bool OrbitCompleted()
	{
		// Completes only after both the orbit and the fade-out time have passed.
		return mOrbitCurrentTime > (mOrbitDuration + mFadeOutTime);
	}
	
	public float GetPercentCompleted()
	{
		// Not clamped, so this goes above 1 during the fade-out.
		return mOrbitCurrentTime.ToFloatSeconds() / mOrbitDuration.ToFloatSeconds();
	}
}
