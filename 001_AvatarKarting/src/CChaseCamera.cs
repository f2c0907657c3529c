/*
 * Keeps a target-mode camera in the game scene trailing a car, placing it behind and above the car
 * on every update. The constructor creates the camera and fits it to a full or split-screen
 * viewport. It then runs one update so the first frame is already placed, and binds camera-group
 * keyboard or gamepad actions that nudge height, distance and field of view. Update runs swing,
 * bloom and shake in that order, so the shake offset is applied after swing has reset the
 * position. Release destroys the camera and clears the camera action group.
 */
using System;
using Framework;
using Framework.Logic;
using Framework.Gfx;
using Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

public class CChaseCamera : CEntity
{
    public enum EViewport
    {
        FULLSCREEN,
        TOPHALF,
        BOTTOMHALF,
        LEFTHALF,
        RIGHTHALF,
    }

    private CCamera mCamera;
    /// <summary>
    /// Supplies height, distance, reverse distance and the swing flag; the split-screen setup and
    /// the height and distance handlers change its height and distance.
    /// </summary>
    private CCameraDatabase.TRecord mRecord;
    private CCar mCar;
    private float mDistanceInc;
    private float mHeightInc;
    private float mFovInc;
    /// <summary>
    /// Yaw the camera sits at; with swing enabled it trails the car's yaw instead of matching it.
    /// </summary>
    private TAngle mAngle;
    /// <summary>
    /// Look-around amount, kept in -1..1 and mapped to ±90 degrees; it decays on every update.
    /// </summary>
    private float mLookAround;
    /// <summary>
    /// When set, the camera sits in front of the car looking back, uses the reverse distance, and
    /// ignores look-around input.
    /// </summary>
    private bool mInverted;
    private TAngle mSunAngle;

    private CShader mBloomShader;

    /// <summary>
    /// Shake state: the elapsed time runs up to the duration, while the radius and frequency shape
    /// the oscillation.
    /// </summary>
    private TTime mShakeDuration;
    private TTime mShakeCurrentTime;
    private float mShakeRadius;
    private float mShakeFrequency;

    public CChaseCamera(CCar car, int entityId, int cameraId, CCameraDatabase.TRecord record, TAngle sunAngleXZ, CShader bloomShader, EViewport viewport)
        : base(entityId)
    {
        CScene scene = CEngine.GetScene(CEngine.ELayer.GAME);

        mCamera = scene.CreateCamera(cameraId, CCamera.EMode.TARGET, record.mNearPlane, record.mFarPlane, record.mFov);
        mRecord = record;

        mCar = car;
        mDistanceInc = 0.005f;
        mHeightInc = 0.005f;
        mFovInc = 0.1f;
        mAngle = mCar.GetRotation().mYaw;
        mLookAround = 0.0f;
        mInverted = false;
        mSunAngle = sunAngleXZ;
        mBloomShader = bloomShader;

        mShakeRadius = 0.0f;
        mShakeFrequency = 0.0f;

        // Above 1.5 the render target is treated as widescreen and each view gets half its width,
        // a third of the spare width in, between the minimap and the split-screen HUD: at a width
        // of 1280, the view is 640 wide starting at 213.
        bool wideScreen = (CEngine.GetAspectRatio() > 1.5f);
        int vpWidth = scene.GetRenderTargetWidth() / (wideScreen ? 2 : 1);
        int vpHeight = scene.GetRenderTargetHeight();
        int vpOffset = wideScreen ? (scene.GetRenderTargetWidth() - vpWidth) / 3 : 0;
        switch (viewport)
        {
            case EViewport.TOPHALF:
                vpHeight /= 2;
                mCamera.SetViewport(vpOffset, 0, vpWidth, vpHeight - 2); // 2 pixel gap.
                // On a non-wide target the view keeps full width at half height, so its aspect
                // ratio doubles; on widescreen both sides are halved and the ratio is unchanged.
                mCamera.ScaleAspectRatio(wideScreen ? 1.0f : 2.0f);
                break;
            case EViewport.BOTTOMHALF:
                vpHeight /= 2;
                mCamera.SetViewport(vpOffset, vpHeight + 2, vpWidth, vpHeight - 2); // 2 pixel gap.
                mCamera.ScaleAspectRatio(wideScreen ? 1.0f : 2.0f);
                break;
            case EViewport.LEFTHALF:
                mCamera.SetViewport(0, 0, vpWidth - 2, vpHeight); // 2 pixel gap.
                // On widescreen the view is half as wide at full height, so the aspect ratio is
                // scaled by 0.5.
                mCamera.ScaleAspectRatio(wideScreen ? 0.5f : 1.0f);
                // Side-by-side views place the camera 1.4 times farther back and higher than the
                // record gives.
                mRecord.mDistance *= 1.4f;
                mRecord.mHeight *= 1.4f;
                break;
            case EViewport.RIGHTHALF:
                mCamera.SetViewport(vpWidth + 2, 0, vpWidth - 2, vpHeight); // 2 pixel gap.
                mCamera.ScaleAspectRatio(wideScreen ? 0.5f : 1.0f);
                mRecord.mDistance *= 1.4f;
                mRecord.mHeight *= 1.4f;
                break;
            default:
                break;
        }

        // Zero elapsed time gives a swing factor of 0, so the camera is placed exactly at the
        // car's yaw before the first frame.
        Update(new TTime());

        // The PC build binds keys, including field of view on plus and minus; other platforms bind
        // only the d-pad for height and distance.
        if (CPlatform.IsPC())
        {
            CReader reader = CReader.First();
            reader.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.STATE,
                Keys.PageUp, OnHeightUp);
            reader.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.STATE,
                Keys.PageDown, OnHeightDown);
            reader.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.STATE,
                Keys.Insert, OnMoveForward);
            reader.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.STATE,
                Keys.Delete, OnMoveBackward);
            reader.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.STATE,
                Keys.Add, OnDecFov);
            reader.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.STATE,
                Keys.Subtract, OnIncFov);
        }
        else
        {
            CReader reader = CReader.First();
            reader.RegisterGamePadAction(TAction.EGroup.CAMERA, TAction.EDescriptor.STATE,
                Buttons.DPadRight, OnHeightUp);
            reader.RegisterGamePadAction(TAction.EGroup.CAMERA, TAction.EDescriptor.STATE,
                Buttons.DPadLeft, OnHeightDown);
            reader.RegisterGamePadAction(TAction.EGroup.CAMERA, TAction.EDescriptor.STATE,
                Buttons.DPadUp, OnMoveForward);
            reader.RegisterGamePadAction(TAction.EGroup.CAMERA, TAction.EDescriptor.STATE,
                Buttons.DPadDown, OnMoveBackward);
        }
    }

    public void Release()
    {
        if (mCamera != null)
        {
            CScene scene = CEngine.GetScene(CEngine.ELayer.GAME);
            scene.DestroyCamera(ref mCamera);
        }

        // Removes the constructor's bindings by clearing the whole camera action group.
        CReader.First().ClearGroup(TAction.EGroup.CAMERA);

        mCar = null;
        mBloomShader = null;
    }

    public CCamera GetCamera()
    {
        return mCamera;
    }

    public void Invert(bool invert)
    {
        mInverted = invert;
    }

    public void IncLookAround(float inc)
    {
        // Look-around input is ignored while inverted.
        if (!mInverted)
        {
            mLookAround += inc;
        }
    }

    public void ResetLookAround()
    {
        mLookAround = 0.0f;
    }

    public void SetCar(CCar car)
    {
        mCar = car;
        // Re-reading the yaw makes the camera jump to the new car rather than swing across to it.
        mAngle = mCar.GetRotation().mYaw;
        Update(new TTime());
    }

    public CCar GetCar()
    {
        return mCar;
    }

    public void Shake(TTime duration, float radius, float frequency)
    {
        // Restarts the shake from zero, even when one is already running.
        mShakeCurrentTime.Clear();
        mShakeDuration = duration;
        mShakeRadius = radius;
        mShakeFrequency = frequency;
    }

    public override void Update(TTime elapsed)
    {
        base.Update(elapsed);

        UpdateSwing(elapsed);
        UpdateBloom();
        UpdateShake(elapsed);
    }

    private void UpdateSwing(TTime elapsed)
    {
        // Decays by 5% per update before clamping, so it drifts back to centre without input: 0.5
        // becomes 0.475, which is about 42.75 degrees.
        mLookAround = CMathUtils.Clamp(mLookAround * 0.95f, -1.0f, 1.0f);
        TAngle lookAround = new TAngle(mLookAround * 90.0f);

        if (mRecord.mSwing)
        {
            TAngle dir = TAngle.GetShortestDistance(mAngle, mCar.GetRotation().mYaw);
            // The camera closes four times elapsed seconds of the remaining yaw gap, capped at all
            // of it. At 1/60 s that is about 6.7% per update, and 0.25 s or more snaps to the car.
            float f = CMathUtils.Clamp(elapsed.ToFloatSeconds() * 4.0f, 0.0f, 1.0f);
            mAngle += dir.GetScaled(f);
            SetPositionAndTargetFromAngle(mAngle + lookAround);
        }
        else
        {
            mAngle = mCar.GetRotation().mYaw;
            SetPositionAndTargetFromAngle(mAngle + lookAround);
        }
    }

    private void SetPositionAndTargetFromAngle(TAngle angle)
    {
        // Inverting flips the direction, so the camera ends up ahead of the car facing backwards.
        TVector3 dir = angle.GetDirectionXZ() * (mInverted ? -1 : +1);
        TVector3 heightOffset = new TVector3(0.0f, mRecord.mHeight, 0.0f);
        TVector3 target = mCar.GetPosition();

        float distance = mInverted ? mRecord.mReverseDistance : mRecord.mDistance;
        
        // The camera sits distance units back along the direction and height units up. Its target
        // is the far-plane distance ahead at car level, so it looks along the direction rather
        // than at the car.
        mCamera.SetPosition(target - dir * distance + heightOffset);
        mCamera.SetTarget(target + dir * mCamera.GetFar());
    }

    private void UpdateBloom()
    {
        // Only the scene's first camera drives bloom, so split-screen views don't each set the
        // single shader.
        if (mBloomShader != null && mCamera.GetId() == CEngine.GetScene(CEngine.ELayer.GAME).GetFirstCameraId())
        {
            // The look-around offset is left out of mAngle, so bloom ignores it.
            TAngle dir = TAngle.GetShortestDistance(mAngle, mSunAngle);
            float f = CMathUtils.Abs(dir.ToDegrees(false));
            // The gap to the sun is scaled so that f reaches 1 at 45 degrees. Facing the sun gives
            // intensity 3, 22.5 degrees off gives 2, and 45 degrees or more gives 1; inverting
            // reverses this ramp.
            f = CMathUtils.Clamp(4.0f * f / 180.0f, 0.0f, 1.0f);
            if (mInverted)
            {
                f = 1.0f - f;
            }
            mBloomShader.SetBloomIntensity(CMathUtils.Lerp(1.0f, 3.0f, 1.0f - f));
        }
    }

    private void UpdateShake(TTime elapsed)
    {
        if (mShakeCurrentTime < mShakeDuration)
        {
            // Progress is read before elapsed time is added, so the first shaking update has f = 0
            // and sin(0) = 0, which means no offset.
            float f = CMathUtils.Clamp(mShakeCurrentTime.ToFloatSeconds() / mShakeDuration.ToFloatSeconds(), 0.0f, 1.0f);
            mShakeCurrentTime += elapsed;

            // The radius falls linearly to zero. The angle is 360·f·frequency degrees, so
            // frequency counts whole cycles over the duration: with frequency 4 at f = 0.0625 the
            // angle is 90 and z is 0.9375 of the radius.
            float r = mShakeRadius * (1.0f - f);
            float d = 360.0f * f * mShakeFrequency;

            float z = CMathUtils.Sin(CMathUtils.Deg2Rad(d)) * r;

            // The offset goes along the camera's forward axis after swing has placed it, so it
            // does not pile up from one update to the next.
            mCamera.MoveForward(z);
        }
    }

    public Boolean IsShaking()
    {
        return (mShakeCurrentTime < mShakeDuration);
    }

    private void OnHeightUp(TAction action)
    {
        // Each call raises the height by 0.005; the distance handlers below step by the same
        // amount.
        mRecord.mHeight += mHeightInc;
    }

    private void OnHeightDown(TAction action)
    {
        mRecord.mHeight -= mHeightInc;
    }

    private void OnMoveForward(TAction action)
    {
        // Moving forward shortens the distance behind the car.
        mRecord.mDistance -= mDistanceInc;
    }

    private void OnMoveBackward(TAction action)
    {
        mRecord.mDistance += mDistanceInc;
    }

    private void OnIncFov(TAction action)
    {
        mCamera.IncFOV(mFovInc);
    }

    private void OnDecFov(TAction action)
    {
        // The plus key is bound here, so it narrows the field of view by 0.1 per call.
        mCamera.IncFOV(-mFovInc);
    }
}
