/*
 * Moves a fixed-mode podium camera around a target. Over the orbit duration, its heading sweeps 80
 * degrees onward from the start angle while keeping the record's distance and height. Afterwards
 * it stays put until Reset starts a new orbit. Every Update also sets bloom intensity from how
 * close the camera's yaw is to the sun angle. The constructor runs one Update with zero elapsed
 * time so the camera is positioned immediately.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using Framework;
using Framework.Gfx;
using Framework.Logic;

public class CPodiumCamera : CEntity
{
    private CCamera mCamera;
    private CCameraDatabase.TRecord mRecord;
    private TAngle mStartAngle;
    private TAngle mSunAngle;
    private CShader mBloomShader;
    private TTime mOrbitDuration;
    private TTime mOrbitCurrentTime;

    public CPodiumCamera(int entityId, int cameraId, TVector3 target, CCameraDatabase.TRecord record, TAngle startAngle, TAngle sunAngleXZ, CShader bloomShader, int orbitDurationSeconds)
        : base(entityId)
    {
        // Create a fixed pos camera
        mCamera = CEngine.GetScene(EScene.TRACK).CreateCamera(cameraId, CCamera.EMode.Fixed, record.mNearPlane, record.mFarPlane, record.mFov);
        mRecord = record;
        mStartAngle = startAngle;
        mSunAngle = sunAngleXZ;
        mBloomShader = bloomShader;
        // The duration is stored in milliseconds, so 5 seconds becomes 5000.
        mOrbitDuration = new TTime(orbitDurationSeconds * 1000);
        mCamera.SetTarget(target);

        // Compute initial position
        Update(new TTime());
    }

    public void Release()
    {
        if (mCamera != null)
        {
            CEngine.GetScene(EScene.TRACK).DestroyCamera(ref mCamera);
        }
        mBloomShader = null;
    }

    public CCamera GetCamera()
    {
        return mCamera;
    }

    public override void Update(TTime elapsed)
    {
        base.Update(elapsed);
        UpdatePosition(elapsed);
        UpdateBloom();
    }

    private void UpdatePosition(TTime elapsed)
    {
        if (mOrbitCurrentTime < mOrbitDuration)
        {
            // The fraction is taken before time advances, so the first frame uses 0; in a 4 second
            // orbit at 2 seconds, the camera sits 40 degrees past the start angle.
            float normalisedInterp = CMathUtils.Clamp(mOrbitCurrentTime.ToFloatSeconds() / mOrbitDuration.ToFloatSeconds(), 0.0f, 1.0f);
            mOrbitCurrentTime += elapsed;

            // Turn around while keeping at the same distance
            TAngle angle = new TAngle(CMathUtils.Clamp(80.0f * normalisedInterp, 0.0f, 80.0f), true);
            angle += mStartAngle;
            TVector3 direction = angle.GetDirectionXZ();

            // Offset the height
            TVector3 upOffset = new TVector3(0, mRecord.mHeight, 0);

            // Multiply by the distance, so override Y
            mCamera.SetPosition((mCamera.GetTarget() - (direction * mRecord.mDistance)) + upOffset);
        }
    }

    /// <summary>
    /// Update the bloom to create an effect that looks as it looks into direction of the sun.
    /// </summary>
    private void  UpdateBloom()
    {
        // Only the scene's first camera drives bloom.
        if (mBloomShader != null && mCamera.GetId() == CEngine.GetScene(EScene.TRACK).GetFirstCameraId())
        {
            TAngle differenceAngle = TAngle.GetShortestDistance(mCamera.GetRotation().mYaw, mSunAngle);
            float value = CMathUtils.Abs(differenceAngle.ToDegrees(false));
            // A difference of 45 degrees or more gives value 1 and the minimum intensity 1; 22.5
            // degrees gives 0.5 and intensity 2; facing the sun exactly gives 3.
            value = CMathUtils.Clamp(4.0f * value / 180.0f, 0.0f, 1.0f);
            mBloomShader.SetBloomIntensity(CMathUtils.Lerp(1.0f, 3.0f, 1.0f - value));
        }
    }

    public bool OrbitCompleted()
    {
        return mOrbitCurrentTime >= mOrbitDuration;
    }

    /// <summary>
    /// Restarts the orbit with new settings; the camera is only repositioned on the next Update.
    /// </summary>
    public void Reset(TVector3 target, int orbitDurationSeconds, float distance, float height, float startAngleDeg)
    {
        mOrbitCurrentTime = new TTime();
        mOrbitDuration = new TTime(orbitDurationSeconds * 1000);
        mRecord.mDistance = distance;
        mRecord.mHeight = height;
        mStartAngle = new TAngle(startAngleDeg, true);
        mCamera.SetTarget(target);
    }
}
