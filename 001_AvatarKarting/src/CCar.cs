/*
 * Drives one kart per instance: the constructor places it on a spline lane, builds its model,
 * optional avatar and optional physics body, and attaches sound, smoke and turbo properties. Each
 * Update either runs the physics path or only refreshes visuals. The physics path reads the body,
 * feeds the gearbox, applies forces, snaps the model to the floor, then handles collisions, road
 * or off-road state, particles and sounds. Collision data reaches the car through a physics
 * callback and is only acted on during the next update. GetState and SetState snapshot and restore
 * body, steering and gearbox for a physics car.
 */
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Input;
using Framework.Audio;
using Framework.Logic;
using Framework.Gfx;
using Framework.Phys;
using CPhysEngine = Framework.Phys.CEngine;

public class CCar : CEntity
{
    /// <summary>
    /// Extra height added to the sampled floor height so the model sits just above the road
    /// surface.
    /// </summary>
    private const float mCarHeightAboveRoad = 0.01f;
    
    /// <summary>
    /// Construction settings copied into mParams; mSetup values 1 and 2 trade engine force against
    /// grip, and mPhysics decides whether a body exists at all.
    /// </summary>
    public struct TParams
    {
        public CCarDatabase.TRecord mData;
        public float mRoadHeightOffset;
        public CBezierSpline mSpline;
        public int mStartSection;
        public float mStartLaneOffs;
        public float mStartDistance;
        public CTerrain mTerrain;
        public CPolyGrid mPolyGrid;
        public string mEnvironmentMap;
        public TColor mColor;
        public string mFlagTexture;
        public bool mAutomaticGearbox;
        public bool mShakeCamera;
        public bool mVibration;
        public CReader mInputReader;
        public bool mPrimaryCamera;
        public int mSetup;
        public AvatarDescription mAvatarDesc;
        public bool mPhysics;
        public bool mCreateAnchor;
    }
    
    /// <summary>
    /// Snapshot used by GetState and SetState; throttle and brake are not stored, so a restore
    /// clears both.
    /// </summary>
    public struct TStateData
    {
        public CBody.TStateData mBodyState;
        public float mSteering;
        public CGearBox.TStateData mGearboxState;
    }
    
    private CModel mModel;
    private CBody mBody;
    private CAnchor mAnchor;
      
    private TParams mParams;
    private float mThrottle;
    private float mBrake;
    private float mSteering;
    private TAngle mMaxSteeringAngle;
    private TAngle mMinSteeringAngle;
    private float mSteeringAngleThreshold;
    private bool mReversing;
    private float mLinearVelocity;
    /// <summary>
    /// Force multiplier for acceleration and reversing: 1 on clean road, down to 0.3 while drifting
    /// and 0.5 off road; below 0.8 it also triggers skid sound and smoke.
    /// </summary>
    private float mTraction;
    private CGearBox mGearBox;
    private CCarSoundProperty mSoundProperty;
    private CCarSmokeProperty mSmokeProperty;
    private CCarTurboProperty mTurboProperty;
    
    private CMesh mFrontLeftWheelMesh;
    private CMesh mFrontRightWheelMesh;
    private CMesh mRearWheelsMesh;
    private CMesh mBodyMesh;
    private CMesh mInteriorMesh;
    
    /// <summary>
    /// Latched by OnCollision together with mCollisionInfo and cleared by UpdateCollisionEvents, so
    /// a collision is handled once, on the next update.
    /// </summary>
    private bool mColliding;
    private CBody.TCollisionInfo mCollisionInfo;    
    private bool mOffRoad;
    /// <summary>
    /// Multiplier on forward acceleration only, kept between 1 and 1.5 by SetSlipStream.
    /// </summary>
    private float mSlipStream;
    /// <summary>
    /// Counts updates since the left vibration motor was started; 0 means no timeout is pending.
    /// </summary>
    private int mVibrationCounter;
    
    private CAvatarModel mAvatarModel;

    public CCar(int id, TParams param) : base(id)
    {
        mParams = param;
        
        // Setup 1 gives 5% more engine force and 30% less grip, setup 2 gives 5% less force and
        // 30% more grip; any other value keeps the record unchanged.
        if (mParams.mSetup == 1)
        {
            mParams.mData.mEngineForce *= 1.05f;
            mParams.mData.mGrip *= 0.7f;
        }
        else if (mParams.mSetup == 2)
        {
            mParams.mData.mEngineForce *= 0.95f;
            mParams.mData.mGrip *= 1.3f;
        }
        
        // setup spatial state
        TVector3 pos, lateral, normal;
        // Section and distance are passed by ref to the spline, which then gives the start point,
        // its lateral direction for the yaw and the normal used to shift the car sideways by the
        // lane offset.
        mParams.mSpline.GetPoint(ref mParams.mStartSection, ref mParams.mStartDistance, out pos, out lateral, out normal);
        TAngle rot = lateral.GetAngleXZ();
        pos += (normal * mParams.mStartLaneOffs);
        
        // setup model
        SetupModel(Framework.Gfx.CEngine.GetScene(2));
        // The model has to exist and be placed before the gearbox is built, because GetPosition
        // reads the model's position, not the body's.
        PlaceCarOnFloor(pos, rot);
        
        // setup physiscs
        if (param.mPhysics)
        {
            // Body size comes from the record's width, height and length; mass is fixed at 1 and
            // restitution at 0, so collisions do not bounce the car.
            CBody.TParams bodyParams;
            bodyParams.mShape = CBody.EShape.CAR;
            bodyParams.mSize = new TVector3(param.mData.mWidth, param.mData.mHeight, param.mData.mLength);
            bodyParams.mPivotOffset = param.mData.mPivotOffset;
            bodyParams.mMass = 1.0f;
            bodyParams.mLinearDrag = param.mData.mLinearDrag;
            bodyParams.mAngularDrag = param.mData.mAngularDrag;
            bodyParams.mRestitution = 0.0f;
            bodyParams.mFriction =  1.0f;
            
            mBody = CPhysEngine.CreateBody(bodyParams, pos, rot);
            // Collisions are only recorded here; OnCollision stores them and UpdateCollisionEvents
            // reacts later.
            mBody.SetCollisionCallback(OnCollision);
            
            if (param.mCreateAnchor)
            {
                // Anchor at the start point on the XZ plane, with rotation disabled and
                // translation enabled; Teleport later sets its angle.
                mAnchor = CPhysEngine.CreateAnchor(mBody, pos.ToVector2XZ());
                mAnchor.EnableRotation(false);
                mAnchor.EnableTranslation(true);
            }
        }
        
        // setup members
        mLinearVelocity = 0.0f;
        mColliding = false;
        mOffRoad = false;
        mThrottle = 0.0f;
        mBrake = 0.0f;
        mSteering = 0.0f;
        mMaxSteeringAngle = new TAngle(param.mData.mMaxSteeringAngle, true);
        mMinSteeringAngle = new TAngle(param.mData.mMinSteeringAngle, true);
        // The record stores this threshold in km/h; it is converted to m/s to match
        // mLinearVelocity in GetMaxSteeringAngle.
        mSteeringAngleThreshold = CMathUtils.KMHToMetersPerSecond(param.mData.mSteeringAngleThresholdKMH);
        mReversing = false;
        mTraction = 1.0f;
        mSlipStream = 1.0f;
        mVibrationCounter = 0;
        
        // add properties
        int index = param.mPrimaryCamera ? 0 : 1;
        
        // Index 0 for the primary camera's car and 1 otherwise is passed to the sound property and
        // the gearbox; property ids are 0 for sound, 1 for smoke and 2 for turbo.
        mSoundProperty = new CCarSoundProperty(0, index, param.mData);
        AddProperty(mSoundProperty);
        
        mGearBox = new CGearBox(param.mAutomaticGearbox, mParams.mData, GetPosition(), index);
        
        mSmokeProperty = new CCarSmokeProperty(1, id);
        AddProperty(mSmokeProperty);
        
        mTurboProperty = new CCarTurboProperty(2, param.mData);
        // Turbo starts disabled; EnableTurbo is the counterpart of this call.
        mTurboProperty.Disable();
        AddProperty(mTurboProperty);
    }
    
    public void Release()
    {
        // Frees sounds, particles, model, body, anchor and avatar, then removes all properties;
        // the body and anchor are only destroyed when a model existed and physics was enabled.
        mParams.mInputReader = null;
        
        // release properties
        mSmokeProperty.Release();
        mGearBox.ReleaseSounds();
        mSoundProperty.Release();
        
        // release physics body and model
        if (mModel != null)
        {
            Framework.Gfx.CEngine.GetScene(2).DestroyModel(ref mModel);
            
            if (mParams.mPhysics)
            {
                // The callback is cleared before the body is destroyed so OnCollision is not
                // reached through a destroyed body.
                mBody.SetCollisionCallback(null);
                CPhysEngine.DestroyBody(ref mBody);
                
                if (mAnchor != null)
                {
                    CPhysEngine.DestroyAnchor(ref mAnchor);
                }
            }
        }
        
        if (mAvatarModel != null)
        {
            // The avatar is detached from the car model before it is destroyed in the same scene.
            mAvatarModel.Detach();
            Framework.Gfx.CEngine.GetScene(2).DestroyAvatarModel(ref mAvatarModel);
        }

        // remove all properties
        RemoveAllProperties();
    }
    
    private void SetupModel(CScene scene)
    {
        // load model
        mModel = scene.CreateModel(mParams.mData.mModelName);
        // Any of these meshes may be missing from a model; every later use checks for null.
        mFrontLeftWheelMesh = mModel.GetMesh("mesh_front_left");
        mFrontRightWheelMesh = mModel.GetMesh("mesh_front_righ");
        mRearWheelsMesh = mModel.GetMesh("mesh_rear_wheel");
        CMesh mesh4wheels = mModel.GetMesh("mesh_4wheels");
        float maxd = 30.0f;
        if (mFrontLeftWheelMesh != null) mFrontLeftWheelMesh.SetMaxDistance(maxd);
        if (mFrontRightWheelMesh != null) mFrontRightWheelMesh.SetMaxDistance(maxd);
        if (mRearWheelsMesh != null) mRearWheelsMesh.SetMaxDistance(maxd);
        // Separate wheel meshes draw up to 30 units and the combined four-wheel mesh from 29
        // units, so both overlap for one unit while switching.
        if (mesh4wheels != null) mesh4wheels.SetMinDistance(maxd - 1.0f);
        mBodyMesh = mModel.GetMesh("mesh_body");
        mInteriorMesh = mModel.GetMesh("mesh_interior");
        CMesh shadow = mModel.GetMesh("mesh_shadow");
        if (shadow != null) shadow.SetMaxDistance(30.0f);
        
        // setup avatar
        if ((mParams.mAvatarDesc != null) && (mParams.mAvatarDesc.IsValid))
        {
            // Avatar only for a valid description; it is lit separately, turned 180 degrees,
            // lowered slightly and parented to the car model.
            mAvatarModel = scene.CreateAvatarModel(mParams.mAvatarDesc);
            mAvatarModel.SetAmbientColor(new TColor(0.45f));
            mAvatarModel.SetLight(new TVector3(1.0f, -1.0f, -1.0f), new TColor(0.75f));
            mAvatarModel.PlayCustomAnimation("anims\\Steer");
            float yoffs = -0.231f;
            mAvatarModel.SetPosition(new TVector3(0.0f, yoffs, 0.0f));
            mAvatarModel.SetRotation(new TAngle3(180.0f, 0.0f, 0.0f, true));
            // Height is clamped to 0.5..10 and the scale is 1.5 divided by it, e.g. height 1.8
            // gives a scale of about 0.83.
            float height = CMathUtils.Clamp(mParams.mAvatarDesc.Height, 0.5f, 10.0f);
            mAvatarModel.SetScale(1.5f / height);
            mAvatarModel.Attach(mModel);
            // Caches 833 to 1183 ms in 16 ms steps, the same range UpdateAvatar selects from with
            // the steering value.
            mAvatarModel.CacheAnimationFrames(new TTime(833), new TTime(1183), new TTime(16));
        }
                
        // setup meshes        
        bool envMap = !string.IsNullOrEmpty(mParams.mEnvironmentMap);
        // Walks every mesh once via GetFirstMesh and GetNextMesh, picking a shader variant by mesh
        // role before setting per-shader lighting.
        CMesh mesh = mModel.GetFirstMesh();
        while (mesh != null)
        {
            if (mesh == mBodyMesh)
            {
                // Only the body mesh can reflect, and only when an environment map name is given;
                // it also takes the car color and flag texture.
                if (envMap) mesh.SetShader("shaders\\Car", "Reflection");
                else
                {
                    mesh.SetShader("shaders\\Car", "NoReflection");
                }
                
                mesh.ReplaceMainColor(mParams.mColor);
                
                // The flag texture goes into diffuse slot 0 of the body mesh's first shader.
                mesh.GetShader(0).SetDiffuseTexture(0, mParams.mFlagTexture);
                
            }
            else if (mesh == shadow)
            {
                mesh.SetShader("shaders\\Car", "Shadow");
            }
            else
            {
                // normal shader
                mesh.SetShader("shaders\\Car", "NoReflection");
            }
            
            // setup shaders
            for (int s = 0; s < mesh.GetShaderCount(); s++)
            {
                CShader shader = mesh.GetShader(s);
                                
                if (mesh == mBodyMesh)
                {
                    // The environment map is set on every shader of the body mesh, not only the
                    // first.
                    if (envMap) shader.SetEnvironmentMap(mParams.mEnvironmentMap);
                }
                              
                shader.SetAmbientColor(new TColor(0.2f));
                shader.SetLight(0, new TVector3(0.0f, 1.0f, 0.5f), new TColor(1.0f));
                shader.SetLight(1, new TVector3(1.0f, 0.5f, -1.0f), new TColor(0.6f));
                shader.SetLight(2, new TVector3(-1.0f, 0.5f, -1.0f), new TColor(0.4f));
                shader.SetShininess(1.0f);
                shader.SetSpecularPower(30.0f);
                shader.SetReflectivity(0.3f);
            }
                        
            mesh = mModel.GetNextMesh();
        }
    }
    
    /// <summary>
    /// Attaches the avatar to its own root instead of the car model and returns it, or null when
    /// the car has no avatar.
    /// </summary>
    public CAvatarModel DetachAvatar()
    {
        if (mAvatarModel != null)
        {
            mAvatarModel.Attach(mAvatarModel.GetRoot());
        }
        
        return mAvatarModel;
    }
    
    public TParams GetParams()
    {
        return mParams;
    }

    public CGearBox GetGearBox()
    {
        return mGearBox;
    }
    
    /// <summary>
    /// Position and rotation come from the model, which PlaceCarOnFloor sets from the body each
    /// physics update.
    /// </summary>
    public TVector3 GetPosition()
    {
        return mModel.GetPosition();
    }
    
    public TAngle3 GetRotation()
    {
        return mModel.GetRotation();
    }
    
    public float GetLinearVelocity()
    {
        return mLinearVelocity;
    }
    
    public float GetSteering()
    {
        return mSteering;
    }
    
    public float GetThrottle()
    {
        return mThrottle;
    }
    
    public float GetBrake()
    {
        return mBrake;
    }
    
    public bool GetReversing()
    {
        return mReversing;
    }
    
    public bool IsStopped()
    {
        // Any speed under 0.5 m/s counts as stopped.
        return mLinearVelocity < 0.5f;
    }
    
    public TAngle GetMaxSteeringAngle()
    {
        // Steering lock shrinks with speed: at 0 m/s it is the maximum angle, at or above the
        // threshold the minimum; e.g. threshold 20 m/s and speed 10 m/s lands halfway between
        // them.
        float velocityFactor = CMathUtils.Clamp(mLinearVelocity / mSteeringAngleThreshold, 0.0f, 1.0f);
        return TAngle.Lerp(mMinSteeringAngle, mMaxSteeringAngle, 1.0f - velocityFactor);
    }

    public TVector2 GetLinearVelocityVector()
    {
        // Without physics there is no body, so velocities are reported as zero.
        if (!mParams.mPhysics) return new TVector2();
        return mBody.GetLinearVelocityVector().ToVector2XZ();
    }
    
    public TAngle GetAngularVelocity()
    {
        if (!mParams.mPhysics) return new TAngle();
        return mBody.GetAngularVelocity();
    }

    /// <summary>
    /// Uses the poly grid height when the grid reports a hit, otherwise the terrain height,
    /// otherwise 0.
    /// </summary>
    private float GetFloorHeight(ref TVector3 pos)
    {
        float height = 0.0f;
        
        if (mParams.mPolyGrid != null)
        {
            if (mParams.mPolyGrid.GetHeightAtPoint(pos.ToVector2XZ(), ref height)) return height;
        }
        
        if (mParams.mTerrain != null)
        {
            height = mParams.mTerrain.GetHeightAtPoint(ref pos);
        }
        
        return height;
    }
    
    public void Accelerate(float throttle)
    {
        // Throttle and brake are kept in 0..1 and steering in -1..1 regardless of input.
        mThrottle = CMathUtils.Clamp(throttle, 0.0f, 1.0f);
    }

    public void Brake(float brake)
    {
        mBrake = CMathUtils.Clamp(brake, 0.0f, 1.0f);
    }

    public void SetSteering(float steering)
    {
        mSteering = CMathUtils.Clamp(steering, -1.0f, 1.0f);
    }

    public void IncSteering(float inc)
    {
        SetSteering(mSteering + inc);
    }

    public void CenterSteering(TTime elapsed)
    {
        // Moves steering toward zero by centering speed times elapsed seconds, capped at the
        // current magnitude so it never crosses zero; e.g. speed 2, 0.1 s and steering 0.15 gives
        // a step of 0.2 capped to 0.15, ending at 0.
        float centeringForce = CMathUtils.Clamp(mParams.mData.mWheelCenteringSpeed * elapsed.ToFloatSeconds(), 0.0f, CMathUtils.Abs(mSteering));
        mSteering -= (centeringForce * CMathUtils.Sign(mSteering));
    }

    public void SetReversing(bool reverse)
    {
        // The gearbox is told as well, because the car's reverse flag and the gearbox state must
        // stay in step.
        mReversing = reverse;
        mGearBox.SetReversing(reverse);
    }

    public void SetSlipStream(float factor)
    {
        // Values under 1 become 1, so slipstream can only add up to 50% forward force.
        mSlipStream = CMathUtils.Clamp(factor, 1.0f, 1.5f);
    }
    
    /// <summary>
    /// The base update runs first, then the physics or visual-only path chosen by mPhysics.
    /// </summary>
    public override void Update(TTime elapsed)
    {
        base.Update(elapsed);
        
        if (mParams.mPhysics)
        {
            UpdateWithPhysics(elapsed);
        }
        else
        {
            UpdateWithoutPhysics(elapsed);
        }
    }
    
    /// <summary>
    /// Heading comes from the body yaw, not the velocity. The gearbox gets the brake as input while
    /// reversing and throttle minus brake otherwise, so its input spans -1..1. Forces use the
    /// mTraction left by the previous update, because UpdateOffRoad recalculates it afterwards.
    /// </summary>
    private void UpdateWithPhysics(TTime elapsed)
    {
        // get data
        mLinearVelocity = mBody.GetLinearVelocity();
        
        TVector3 carDir = mBody.GetRotation().mYaw.GetDirectionXZ();
        
        // update powertrain
        mGearBox.Update(elapsed, 
                        mReversing ? mBrake : mThrottle - mBrake, 
                        mTurboProperty.IsActive(), GetPosition(), 
                        mLinearVelocity);
        
        // apply forces
        ApplyForces(elapsed, carDir);
                
        // place transform
        TVector3 pos = mBody.GetPosition();
        TAngle3 rot = mBody.GetRotation();
        // The body gives XZ position and yaw; pitch, roll and height come from sampling the floor.
        PlaceCarOnFloor(pos, rot.mYaw);
        TVector3 wpos = mModel.GetPosition();
               
        // update model    
        UpdateAvatar(elapsed);
        RotateWheels(elapsed, mLinearVelocity);
        
        // collision, check off-road state, and grip
        UpdateCollisionEvents();
        // Resets traction and drag for road or off-road; UpdateGrip is only reached from here
        // while on the road.
        UpdateOffRoad(carDir, wpos);
        
        // update emitters
        UpdateParticleEmitters(carDir, wpos);
        
        // play brake sound
        mSoundProperty.PlayBrakeSound(mLinearVelocity, mBrake, mReversing, wpos);
        
        // play turbo sound
        mSoundProperty.PlayTurboSound(mTurboProperty.IsActive(), wpos);
    }
    
    /// <summary>
    /// Without a body only the avatar pose and wheel spin are refreshed, using whatever
    /// mLinearVelocity holds.
    /// </summary>
    private void UpdateWithoutPhysics(TTime elapsed)
    {
        UpdateAvatar(elapsed);
        RotateWheels(elapsed, mLinearVelocity);
    }
    
    private void UpdateParticleEmitters(TVector3 carDir, TVector3 carPos)
    {
        bool traction = mTraction < 0.8f;
        // Smoke shows when traction is under 0.8, or off road at more than 5 m/s.
        bool offRoad = mOffRoad ? (mLinearVelocity > 5.0f ? true : traction) : traction;
        bool turbo = mTurboProperty.IsActive();

        // sidewheel emitters
        TVector3 wheel1 = new TVector3();
        TVector3 wheel2 = new TVector3();
        
        // only update lod in distance
        if (mBodyMesh != null && mBodyMesh.GetSqDistToCam() > 15.0f * 15.0f)
        {
            // Beyond 15 units from the camera both smoke and fire are switched off.
            offRoad = false;
            turbo = false;
        }
        
        if (offRoad || turbo)
        {
            // Emitters sit behind the center by half the axle distance plus 1.75 wheel radii, e.g.
            // axle 2.5 and radius 0.3 give 1.775, and 0.4 of the width to each side.
            float wheel1Dist = mParams.mData.mWheelAxisDist * 0.5f + mParams.mData.mWheelRadius * 1.75f;
            float wheel2Dist = mParams.mData.mWidth * 0.4f;
            
            // Crossing the heading with world up gives the sideways axis used to spread the two
            // emitters.
            TVector3 right = carDir.Cross(new TVector3(0.0f, 1.0f, 0.0f));
            
            TVector3 wheelOffsetY = new TVector3(0.0f, mParams.mData.mWheelRadius * 0.5f, 0.0f);
            
            wheel1 = carPos - (carDir * wheel1Dist) - (right * wheel2Dist) + wheelOffsetY;
            wheel2 = carPos - (carDir * wheel1Dist) + (right * wheel2Dist) + wheelOffsetY;
        }
        
        // smoke
        if (offRoad)
        {
            mSmokeProperty.EnableSmokeEmitters(wheel1, wheel2);
        } 
        else 
        {
            mSmokeProperty.DisableSmokeEmitters();
        }
        
        // fire
        if (turbo)
        {
            // Fire emitters are raised another half wheel radius above the smoke positions.
            float volOffs = mParams.mData.mWheelRadius * 0.5f;
            wheel1.mY += volOffs;
            wheel2.mY += volOffs;
            mSmokeProperty.EnableFireEmitters(wheel1, wheel2);
        } 
        else 
        {
            mSmokeProperty.DisableFireEmitters();
        }
    }
    
    /// <summary>
    /// Within 30 units of the camera, steering picks an animation time: 0 gives 1033 ms, +1 gives
    /// 1183 and -1 gives 833.
    /// </summary>
    private void UpdateAvatar(TTime elapsed)
    {
        // update avatar
        if (mAvatarModel != null && mBodyMesh != null && mBodyMesh.GetSqDistToCam() < 30.0f * 30.0f)
        {
            TTime time = new TTime(1033);
            if (mSteering > 0.0f)
            {
                // E.g. steering 0.5 gives 1108 ms, and steering -0.5 gives 933 ms in the branch
                // below.
                float ms = CMathUtils.Lerp(1033.0f, 1183.0f, mSteering);
                time = new TTime(CMathUtils.Round(ms));
            }
            else if (mSteering < 0.0f)
            {
                float ms = CMathUtils.Lerp(1033.0f, 833.0f, -mSteering);
                time = new TTime(CMathUtils.Round(ms));
            }
            
            mAvatarModel.SetAnimationTime(time);
        }
    }
    
    /// <summary>
    /// Samples floor height at four points to derive pitch and roll, then sets the model at the
    /// center's floor height plus the small lift.
    /// </summary>
    private void PlaceCarOnFloor(TVector3 carPos, TAngle carYaw)
    {        
        TVector3 wheel1Dir = carYaw.GetDirectionXZ();
        // Front sample 0.4 of the axle distance ahead and rear 0.6 behind, e.g. axle 2.5 gives 1.0
        // ahead and 1.5 behind.
        TVector3 wheel1 = carPos + wheel1Dir * (mParams.mData.mWheelAxisDist * 0.4f);
        TVector3 wheel2 = carPos - wheel1Dir * (mParams.mData.mWheelAxisDist * 0.6f);
        wheel1.mY = GetFloorHeight(ref wheel1);
        wheel2.mY = GetFloorHeight(ref wheel2);
        TAngle pitch = TAngle.GetSlope(wheel1, wheel2);
        
        TVector3 wheel2Dir = (carYaw + new TAngle(90.0f, true)).GetDirectionXZ();
        wheel1 = carPos + wheel2Dir * (mParams.mData.mWidth * 0.35f);
        wheel2 = carPos - wheel2Dir * (mParams.mData.mWidth * 0.35f);
        wheel1.mY = GetFloorHeight(ref wheel1);
        wheel2.mY = GetFloorHeight(ref wheel2);
        // The side samples are 0.35 of the width left and right, and the slope is taken from the
        // second to the first, the reverse order of the pitch samples.
        TAngle roll = TAngle.GetSlope(wheel2, wheel1);
        
        float height = GetFloorHeight(ref carPos) + mCarHeightAboveRoad;  
        mModel.SetPosition(new TVector3(carPos.mX, height, carPos.mZ));
        mModel.SetRotation(new TAngle3(carYaw, pitch, roll));
    }
    
    /// <summary>
    /// Returns false and leaves sector unchanged when there is no poly grid or the car is outside
    /// every triangle.
    /// </summary>
    public bool GetRoadSector(ref int sector)
    {
        if (mParams.mPolyGrid != null)
        {
            if (mParams.mPolyGrid.PointInsideTriangle(GetPosition().ToVector2XZ(), ref sector))
            {
                sector = sector / 2; // convert to section index since grid generates 2 triangles per section
                return true;
            }
        }
        
        return false;
    }
    
    public int GetNumRoadSectors()
    {
        // With no grid the whole track counts as one sector.
        if (mParams.mPolyGrid == null) return 1;
        return mParams.mPolyGrid.GetNumTriangles() / 2;
    }

    /// <summary>
    /// Tilts body and interior meshes by -1.5 times the angular velocity, clamped to ±3 degrees.
    /// </summary>
    private void RollBody(float angularVelocity)
    {
        if (mBodyMesh != null && mInteriorMesh != null)
        {
            float roll = CMathUtils.Clamp(angularVelocity * -1.5f, -3.0f, 3.0f);
            TAngle3 rot = new TAngle3(0.0f, 0.0f, roll, true);
            mBodyMesh.SetRotation(rot);
            mInteriorMesh.SetRotation(rot);
        }
    }

    /// <summary>
    /// Acceleration, braking or reverse, then steering torque; only one of the first two pushes at
    /// a time because both branch on mReversing.
    /// </summary>
    private void ApplyForces(TTime elapsed, TVector3 carDir)
    {
        // acceleration 
        ApplyAccelerationForces(carDir);
        
        // braking
        ApplyBrakingForces(elapsed, carDir);

        // steering
        ApplySteeringForces(elapsed);
    }
    
    private void ApplyAccelerationForces(TVector3 carDir)
    {
        if (!mReversing)
        {
            float acc = mGearBox.GetCurrentAcceleration();
            
            // check turbo
            if (mTurboProperty.IsActive()) acc *= mTurboProperty.GetForceFactor();
            
            // Forward force is gearbox acceleration times traction and slipstream, further scaled
            // by the turbo factor when turbo is active.
            mBody.ApplyForce(carDir * acc * mTraction * mSlipStream);
        }
    }
    
    private void ApplyBrakingForces(TTime elapsed, TVector3 carDir)
    {
        if (mReversing)
        {
            float acc = mGearBox.GetCurrentAcceleration();
            // Reverse drive uses the gearbox acceleration against the heading, with traction but
            // without slipstream or turbo.
            mBody.ApplyForce(-carDir * acc * mTraction);
        }
        else
        {
            // Braking only above 1 m/s, which keeps the velocity vector long enough to normalize;
            // the force opposes the actual movement, not the heading.
            if (mBrake > 0.0f && mLinearVelocity > 1.0f)
            {
                TVector3 moveDir = mBody.GetLinearVelocityVector().GetNormalized();
                float braking = mParams.mData.mBrakeForce * mBrake;
                mBody.ApplyForce(-moveDir * braking);
                mGearBox.ReduceGearsToMatchSpeed(mLinearVelocity);
            }
        }
    }
    
    private void ApplySteeringForces(TTime elapsed)
    {
        // Skipped at zero steering, so the sine of a zero angle is never used as a divisor below.
        if (!CMathUtils.FloatEquals(mSteering, 0.0f))
        {
            float steering = mReversing ? -mSteering : mSteering;
            float steeringAngle = steering * GetMaxSteeringAngle().ToRadians(true);
            // Turning radius is the axle distance over the sine of the steering angle and yaw rate
            // is speed over radius, e.g. axle 2.5, angle 0.5 rad and 10 m/s give radius about 5.2
            // and rate about 1.9, scaled by angular drag into torque.
            float steeringRadius = mParams.mData.mWheelAxisDist / CMathUtils.Sin(steeringAngle);
            float w = mLinearVelocity / steeringRadius;      
            float torque = w * mBody.GetAngularDrag();
            mBody.ApplyTorque(new TVector3(torque, 0.0f, 0.0f));
        }
    }

    /// <summary>
    /// Above 6 m/s the angle between heading and movement is compared with the grip; beyond it the
    /// car drifts with lower traction, drift drag and lowered gears.
    /// </summary>
    private void UpdateGrip(TVector3 carDir, TVector3 carPos)
    {
        if (mLinearVelocity > 6.0f && mParams.mData.mGrip > 0.0f)
        {
            if (mReversing) 
            {
                carDir = carDir * -1.0f;
            }
            
            TAngle rot = carDir.GetAngleXZ();
            TVector3 moveDir = mBody.GetLinearVelocityVector();
            TAngle deltaRot = TAngle.GetShortestDistance(rot, moveDir.GetAngleXZ());
            
            float angle = deltaRot.ToDegrees(false);
            float gripError = CMathUtils.Abs(angle) - mParams.mData.mGrip;
            if (gripError > 0.0f)
            {
                // E.g. slip 30 degrees and grip 10 give an error of 20, a reduction of 0.4 and
                // traction 0.6; the reduction is capped at 0.7.
                mTraction = 1.0f - CMathUtils.Clamp(gripError / 50.0f , 0.0f, 0.7f);
                
                // apply drag while drifting
                mBody.SetLinearDrag(mParams.mData.mLinearDragOnDrifting);
                mBody.SetAngularDrag(mParams.mData.mAngularDragOnDrifting); 
                mGearBox.ReduceGearsToMatchSpeed(mLinearVelocity);
            }
        }
        
        // Runs every on-road update, so the skid sound also stops once traction is 0.8 or more.
        mSoundProperty.PlaySkidSound(mTraction < 0.8f, carPos);
    }
    
    /// <summary>
    /// Within 30 units of the camera, converts distance travelled into wheel spin and steers the
    /// front wheels.
    /// </summary>
    private void RotateWheels(TTime elapsed, float linearVelocity)
    {
        // rotate wheel meshes
        if ((mBodyMesh != null) && (mBodyMesh.GetSqDistToCam() < 30.0f * 30.0f))
        {
            float wheelDiff = linearVelocity * elapsed.ToFloatSeconds();
            wheelDiff *= mReversing ? -1 : 1;
            float circumference = CMathUtils.TwoPi() * mParams.mData.mWheelRadius;
            float turns = wheelDiff / circumference; // no of circumferences traveled
            // E.g. 10 m/s over 0.016 s with radius 0.3 travels 0.16 m, about 0.085 turns or 30.6
            // degrees.
            TAngle rot = new TAngle(turns * 360.0f, true);
            TAngle steering = GetMaxSteeringAngle().GetScaled(-mSteering);

            if (mFrontLeftWheelMesh != null)
            {
                TAngle3 r = mFrontLeftWheelMesh.GetRotation();
                // Front wheel yaw is overwritten with the current steering angle each time while
                // pitch accumulates the spin.
                r.mYaw = steering;
                r.mPitch += rot;
                mFrontLeftWheelMesh.SetRotation(r);
            }
            
            if (mFrontRightWheelMesh != null)
            {
                TAngle3 r = mFrontRightWheelMesh.GetRotation();
                r.mYaw = steering;
                r.mPitch += rot;
                mFrontRightWheelMesh.SetRotation(r);
            }
            
            if (mRearWheelsMesh != null)
            {
                mRearWheelsMesh.IncRotation(new TAngle3(TAngle.Zero(), rot, TAngle.Zero()));  
            }
        }
    }
    
    /// <summary>
    /// Handles a collision latched by OnCollision: gears drop to match speed, impacts above 10 play
    /// a crash sound, and camera shake and left vibration scale with the velocity difference.
    /// </summary>
    private void UpdateCollisionEvents()
    {
        if (mColliding)
        {
            mColliding = false;
            mGearBox.ReduceGearsToMatchSpeed(mLinearVelocity);
            
            if (mCollisionInfo.mStatic)
            {
                if (mCollisionInfo.mVelocityDifference > 10.0f)
                {
                    mSoundProperty.PlayWallCrashSound(GetPosition());
                }
            }
            else
            {
                // if collider is another car
                if (mCollisionInfo.mVelocityDifference > 10.0f)
                {
                    mSoundProperty.PlayCarCrashSound(GetPosition());
                }
            }
            
            if (mParams.mShakeCamera && mCollisionInfo.mVelocityDifference > 0.0f)
            {
                CCameraManager.ShakeCamera(mCollisionInfo.mVelocityDifference, mParams.mPrimaryCamera);
            }
        
            if (mParams.mVibration)
            {
                mParams.mInputReader.SetLeftVibration(mCollisionInfo.mVelocityDifference / 20.0f);
                // Starting the counter arms the timeout handled in the else branch.
                mVibrationCounter++;
            }
        } 
        else 
        {
            // vibration timeout
            if (mParams.mVibration)
            {
                const int mVibrationTime = 10;
                            
                if (mVibrationCounter > 0) 
                {
                    // After a collision the counter goes 1, 2 … 11, and on the next non-colliding
                    // update it becomes 0 and the motor stops.
                    mVibrationCounter = mVibrationCounter > mVibrationTime ? 0 : mVibrationCounter + 1;
                    
                    // reset vibration motor
                    if (mVibrationCounter == 0)
                    {
                        mParams.mInputReader.SetLeftVibration(0.0f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only the latest collision is kept if several arrive before the next update.
    /// </summary>
    private void OnCollision(CBody.TCollisionInfo info)
    {
        mCollisionInfo = info;
        mColliding = true;
    }
    
    public bool IsOffRoad()
    {
        return mOffRoad;
    }

    /// <summary>
    /// On road, traction and drag return to normal before grip is checked; off road, traction falls
    /// with speed and drag depends on the terrain blend color.
    /// </summary>
    private void UpdateOffRoad(TVector3 carDir, TVector3 carPos)
    {        
        int sector = 0;
        if (GetRoadSector(ref sector))
        {
            mOffRoad = false;
            mTraction = 1.0f;
            
            // apply drag
            mBody.SetLinearDrag(mParams.mData.mLinearDrag);
            mBody.SetAngularDrag(mParams.mData.mAngularDrag);
            
            if (mParams.mVibration)
            {
                mParams.mInputReader.SetRightVibration(0.0f);
            }
            
            UpdateGrip(carDir, carPos);
        } 
        else 
        {
            mOffRoad = true;
            // E.g. 35 m/s gives 1 - 0.5 = 0.5 and 14 m/s gives 0.8; traction never goes below 0.5
            // off road.
            mTraction = 1.0f - CMathUtils.Clamp(mLinearVelocity / 70.0f, 0.0f, 0.5f);
            
            // apply drag based on terrain type
            // With no terrain there is no blend map, and the ground counts as dirt.
            Microsoft.Xna.Framework.Color blendColor = mParams.mTerrain != null ? mParams.mTerrain.GetBlendMapColorAtPoint(carPos) : new Microsoft.Xna.Framework.Color();
            // Red-dominant means gravel and green-dominant grass; ties and every other color fall
            // through to dirt.
            if ( blendColor.R > blendColor.G && blendColor.R > blendColor.B )
            {
                // gravel road
                mBody.SetLinearDrag(mParams.mData.mLinearDragOnGravel);
                mBody.SetAngularDrag(mParams.mData.mAngularDragOnGravel);
            }
            else if ( blendColor.G > blendColor.R && blendColor.G > blendColor.B )
            {
                // grass
                mBody.SetLinearDrag(mParams.mData.mLinearDragOnGrass);
                mBody.SetAngularDrag(mParams.mData.mAngularDragOnGrass);
            }
            else
            {
                // dirt
                mBody.SetLinearDrag(mParams.mData.mLinearDragOnDirt);
                mBody.SetAngularDrag(mParams.mData.mAngularDragOnDirt);
            }
            
            mGearBox.ReduceGearsToMatchSpeed(mLinearVelocity);
            
            if (mParams.mVibration)
            {
                mParams.mInputReader.SetRightVibration(mLinearVelocity / 80.0f);
            }
            
            mSoundProperty.PlaySkidSound(false, carPos);
        }
        
        mSoundProperty.PlayOffRoadSound(mOffRoad, mLinearVelocity, carPos);
    }
    
    /// <summary>
    /// Also clears the timeout counter, so any pending vibration timeout is dropped.
    /// </summary>
    public void EnableVibration(bool enable)
    {
        mParams.mVibration = enable;
        mVibrationCounter = 0;
    }
    
    /// <summary>
    /// Without physics the body part of the snapshot is a default value.
    /// </summary>
    public TStateData GetState()
    {
        TStateData data;
        data.mBodyState = mParams.mPhysics ? mBody.GetState() : new CBody.TStateData();
        data.mSteering = mSteering;
        data.mGearboxState = mGearBox.GetState();
        return data;
    }
    
    /// <summary>
    /// Only physics cars are restored; the model, avatar and wheels are refreshed at once with a
    /// fixed 16 ms step so they match the restored body.
    /// </summary>
    public void SetState(TStateData data)
    {
        if (mParams.mPhysics)
        {
            mBody.SetState(data.mBodyState);
            mThrottle = 0.0f;
            mBrake = 0.0f;
            mSteering = data.mSteering;
            mGearBox.SetState(data.mGearboxState);
            TVector3 pos = mBody.GetPosition();
            TAngle3 rot = mBody.GetRotation();
            PlaceCarOnFloor(pos, rot.mYaw);
            UpdateAvatar(new TTime(16));
            RotateWheels(new TTime(16), mBody.GetLinearVelocity());
        }
    }
    
    public void Teleport(TTime elapsed, TVector3 pos, TAngle rot, TVector3 linearVelocity, TAngle angularVelocity)
    {
        if (mParams.mPhysics)
        {
            // The distance is measured from the model's position, which follows the body.
            if ((pos - GetPosition()).LengthSq() > 6.0f * 6.0f)
            {
                // if car is more than 6 meters away: teleport it
                mBody.Teleport(pos, rot, linearVelocity, angularVelocity);
            }
            else
            {
                // else snap to avoid visual artifacts
                if (mAnchor != null)
                {
                    mAnchor.SetAngle(rot);
                }

                mBody.SnapPosition(pos, elapsed);
            }
        }
        else
        {
            // Without a body the model is placed directly and the wheels spin for the given speed
            // over 16 ms.
            PlaceCarOnFloor(pos, rot);
            RotateWheels(new TTime(16), linearVelocity.Length());
        }
    }
    
    /// <summary>
    /// Only moves the model; with physics the next Update places it back on the floor from the
    /// body.
    /// </summary>
    public void HideUnderground()
    {
        mModel.SetPosition(0.0f, -1000.0f, 0.0f);
    }
    
    public void ActivateTurbo()
    {
        // Ignored while reversing.
        if (!mReversing) mTurboProperty.Activate();
    }
    
    public void DeactivateTurbo()
    {
        mTurboProperty.Deactivate();
    }
    
    public void EnableTurbo()
    {
        // Turbo is disabled in the constructor until this is called.
        mTurboProperty.Enable();
    }
    
    public float GetTurboCharge()
    {
        return mTurboProperty.GetCharge();
    }
    
    public bool IsTurboActive()
    {
        return mTurboProperty.IsActive();
    }
    
    public void SetTurboIncreaseRate(float rate)
    {
        mTurboProperty.SetIncreaseRate(rate);
    }
}
