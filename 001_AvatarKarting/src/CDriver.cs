/*
 * Tracks one racer's progress and gives subclasses shared per-frame services. When running, Update
 * refreshes the last valid road sector and lets UpdateCheckPoint map it to spline data.
 * UpdateCheckPoint counts a lap when checkpoint 0 is crossed after all four lap quarters are
 * cleared. Update then advances the lap and race timers, records time-trial splits and applies
 * automatic braking; the minimap icon is placed every frame. Once the state leaves WAITING, every
 * frame is saved into a ring buffer that RewindOneFrame replays backwards. The owner feeds nearby
 * cars through ClearNearbyCars and AddNearbyCar for the slipstream and bot danger checks.
 */
using System;
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Logic;
using AvatarKarting;

public class CDriver : CEntity
{
    public
    enum EType
    {
        HUMAN,
        BOT,
        REMOTE
    }

    /// <summary>
    /// WAITING until OnStartRace. FINISHED once the final lap counts or OnFinishRace is called. A
    /// rewind can restore an earlier state.
    /// </summary>
    public enum EState
    {
        WAITING,
        RUNNING,
        FINISHED
    }

    /// <summary>
    /// Data about another car relative to this one, measured by AddNearbyCar in the XZ plane from
    /// this car's position and heading.
    /// </summary>
    public struct TCarInfo
    {
        public TVector3 mPos;
        public float mSpeed;
        public float mDistance;
        /// <summary>
        /// Angle between this car's heading and the direction to the other car, from 0 to 180
        /// degrees with no side.
        /// </summary>
        public TAngle mAngle;
        /// <summary>
        /// Sideways offset of the other car from this car's heading line: the distance times the
        /// sine of mAngle.
        /// </summary>
        public float mSineLen;
    }

    public struct TParams
    {
        public EType mType;
        public CDriverDatabase.TRecord mRecord;
        public CCar mCar;
        public CCheckPointList mCheckPointList;
        public float mRoadWidth;
        public int mMaxLaps;
        public int mNumDrivers;
        public int mStartPos;
        public CTrackGuide mTrackGuide;
        public string mTrackMinimapName;
        public Random mRandGen;
        public float mTerrainLengthX;
        public float mTerrainLengthZ;
        public bool mShowName;
        public bool mAutoBrakes;
    }

    private TParams mParams;
    /// <summary>
    /// Rebuilt by the owner through ClearNearbyCars and AddNearbyCar. Read by the slipstream check
    /// and by subclasses.
    /// </summary>
    private CArray<TCarInfo> mNearbyCars;
    /// <summary>
    /// Car position stored during the previous Update. Paired with the new position, it forms the
    /// segment tested against the start checkpoint.
    /// </summary>
    private TVector3 mCarPos;
    /// <summary>
    /// Last road sector the car reported successfully. Lap progress, quarters, splits and race
    /// distance all use it, so frames without a valid sector keep the previous value.
    /// </summary>
    private int mLastValidRoadSector;
    /// <summary>
    /// Starts at -1 for the out lap to the line, becomes 0 at the first crossing, then goes up by
    /// one per completed lap.
    /// </summary>
    private int mLapCount;
    private TTime mCurrentLapTime;
    private TTime mTotalRaceTime;
    private TTime mBestLapTime;
    private TTime mIntermediateTime1;
    private TTime mIntermediateTime2;
    private TTime mIntermediateTime3;
    private TTime mBestIntermediateTime1;
    private TTime mBestIntermediateTime2;
    private TTime mBestIntermediateTime3;

    private EState mState;
    protected CSprite mMinimapIcon;
    private int mCurrentSection;
    private int mNextSection;
    private float mSplineDistance;
    private float mSplineDistanceAhead;
    private CWindow mMinimapWindow;
    /// <summary>
    /// Ring buffer of saved frames. It is null until InitRewindBuffer, and mRewindIndex points at
    /// the slot the next frame overwrites.
    /// </summary>
    private CArray<TRewindFrame> mRewindBuffer;
    private int mRewindIndex;
    
    /// <summary>
    /// Snapshot of everything a rewind restores: timers, lap data, driver state, car state and bot
    /// guide state.
    /// </summary>
    protected struct TRewindFrame
    {
        public int mLapCount;
        public TTime mCurrentLapTime;
        public TTime mBestLapTime;
        public TTime mTotalRaceTime;
        public TTime mIntermediateTime1;
        public TTime mIntermediateTime2;
        public TTime mIntermediateTime3;
        public TTime mBestIntermediateTime1;
        public TTime mBestIntermediateTime2;
        public TTime mBestIntermediateTime3;
        public int mLastValidRoadSector;
        public EState mDriverState;
        public CCar.TStateData mCarState;
        public CBotGuide.TStateData mBotGuideState;
        public TLapQuarter[] mLapQuarters;

        public TRewindFrame(CDriver driver)
        {
            mLapCount = driver.mLapCount;
            mCurrentLapTime = driver.mCurrentLapTime;
            mBestLapTime = driver.mBestLapTime;
            mTotalRaceTime = driver.mTotalRaceTime;
            mIntermediateTime1 = driver.mIntermediateTime1;
            mIntermediateTime2 = driver.mIntermediateTime2;
            mIntermediateTime3 = driver.mIntermediateTime3;
            mBestIntermediateTime1 = driver.mBestIntermediateTime1;
            mBestIntermediateTime2 = driver.mBestIntermediateTime2;
            mBestIntermediateTime3 = driver.mBestIntermediateTime3;
            mLastValidRoadSector = driver.mLastValidRoadSector;
            mDriverState = driver.mState;
            mCarState = driver.GetCar().GetState();
            mBotGuideState = driver.GetBotGuideState();
            // The array is cloned so later changes to the live quarters do not alter the saved
            // frame. TLapQuarter is a struct, so a shallow clone copies the values.
            mLapQuarters = (TLapQuarter[])driver.mLapQuarters.Clone();
        }
    }

    /// <summary>
    /// One quarter of the lap, as an inclusive range of road sectors. Every quarter must be cleared
    /// before a line crossing counts as a lap.
    /// </summary>
    protected struct TLapQuarter
    {
        public int mFirstRoadSector;
        public int mLastRoadSector;
        public bool mCleared;
    }

    private TLapQuarter[] mLapQuarters;
    private byte mOnlineId;

    //--------------------------------------------------------------
    protected CDriver(int entityId, TParams param, byte onlineId)
        : base(entityId)
    {
        mParams = param;
        mCarPos = param.mCar.GetPosition();

        mLastValidRoadSector = 0;
        // The bool result is ignored here, unlike in Update.
        param.mCar.GetRoadSector(ref mLastValidRoadSector);

        mNearbyCars = new CArray<TCarInfo>();

        mLapCount = -1;
        mCurrentLapTime = new TTime();
        mBestLapTime = new TTime();
        mTotalRaceTime = new TTime();

        mIntermediateTime1 = new TTime();
        mIntermediateTime2 = new TTime();
        mIntermediateTime3 = new TTime();
        mBestIntermediateTime1 = new TTime();
        mBestIntermediateTime2 = new TTime();
        mBestIntermediateTime3 = new TTime();

        mState = EState.WAITING;
        mMinimapIcon = null;
        mMinimapWindow = null;
        mRewindBuffer = null;

        mOnlineId = onlineId;

        CCar.TParams carParams = GetCar().GetParams();
        mCurrentSection = carParams.mStartSection;
        // Section indices wrap, so the next section after the last one is 0.
        mNextSection = (mCurrentSection + 1) % carParams.mSpline.GetSectionCount();
        mSplineDistance = carParams.mStartDistance;
        // Distance left to the end of the start section: the section length minus the start
        // offset.
        mSplineDistanceAhead = carParams.mSpline.GetSectionLength(mCurrentSection) - mSplineDistance;

        InitLapQuarters(param.mCar.GetNumRoadSectors());
    }

    //--------------------------------------------------------------
    public virtual void Release()
    {
        mMinimapWindow = null;
        // After Release, GetCar returns null, so no car method may be called on this driver.
        mParams.mCar = null;
        if (mMinimapIcon != null)
        {
            CEngine.GetScene(CEngine.ESceneID.SCREEN).DestroySprite(ref mMinimapIcon);
        }
    }

    //--------------------------------------------------------------
    public string GetName()
    {
        return mParams.mRecord.mName;
    }

    //--------------------------------------------------------------
    public CCar GetCar()
    {
        return mParams.mCar;
    }

    //--------------------------------------------------------------
    public float GetSkillMin()
    {
        return mParams.mRecord.mSkillMin;
    }

    //--------------------------------------------------------------
    public float GetSkillMax()
    {
        return mParams.mRecord.mSkillMax;
    }

    //--------------------------------------------------------------
    public float GetTargetDistanceStart()
    {
        return mParams.mRecord.mTargetDistanceStart;
    }

    //--------------------------------------------------------------
    public float GetTargetDistanceEnd()
    {
        return mParams.mRecord.mTargetDistanceEnd;
    }

    //--------------------------------------------------------------
    public EState GetState()
    {
        return mState;
    }

    //--------------------------------------------------------------
    public virtual bool IsHuman()
    {
        return false;
    }

    //--------------------------------------------------------------
    public virtual bool IsRemote()
    {
        return false;
    }

    //--------------------------------------------------------------
    protected int GetCurrentSection()
    {
        return mCurrentSection;
    }

    //--------------------------------------------------------------
    protected int GetNextSection()
    {
        return mNextSection;
    }

    //--------------------------------------------------------------
    protected float GetSplineDistance()
    {
        return mSplineDistance;
    }

    //--------------------------------------------------------------
    protected float GetSplineDistanceAhead()
    {
        return mSplineDistanceAhead;
    }

    //--------------------------------------------------------------
    protected Random GetRandGen()
    {
        return mParams.mRandGen;
    }

    //--------------------------------------------------------------
    protected bool GetAutoBrakes()
    {
        return mParams.mAutoBrakes;
    }

    //--------------------------------------------------------------
    protected TTime GetBestIntermediateTime1()
    {
        return mBestIntermediateTime1;
    }

    //--------------------------------------------------------------
    protected TTime GetBestIntermediateTime2()
    {
        return mBestIntermediateTime2;
    }

    //--------------------------------------------------------------
    protected TTime GetBestIntermediateTime3()
    {
        return mBestIntermediateTime3;
    }

    //--------------------------------------------------------------
    public override void Update(TTime elapsed)
    {
        base.Update(elapsed);

        if (mState != EState.WAITING)
        {
            // Requires InitRewindBuffer to have been called, since the buffer is written on every
            // non-waiting frame, including after finishing.
            UpdateRewindBuffer();
        }

        if (mState == EState.RUNNING)
        {
            int prevSector = 0;
            // Only a successful sector lookup replaces the stored sector.
            if (mParams.mCar.GetRoadSector(ref prevSector))
            {
                mLastValidRoadSector = prevSector;
            }
            
            TVector3 carPosBeforeUpdate = mParams.mCar.GetPosition();
            // Passes last frame's stored position and the current one, so crossings are detected
            // along the path travelled since the previous Update.
            UpdateCheckPoint(elapsed, mCarPos, carPosBeforeUpdate);

            mCarPos = carPosBeforeUpdate;

            if (IsHuman())
            {
                CheckSlipStream();
            }

            mCurrentLapTime += elapsed;
            mTotalRaceTime += elapsed;

            if (mLapCount >= 0 && CRaceParams.Global().TimeTrial()) // Don't record times for out lap
            {
                UpdateIntermediateTimes();
            }

            // Enabled per driver by the mAutoBrakes parameter and skipped while the car reverses.
            // Subclasses scale the brake through GetAutoBrakeFactor.
            if (mParams.mAutoBrakes && !mParams.mCar.GetReversing())
            {
                UpdateAutoBrakes(mParams.mCar.GetLinearVelocity());
            }
        }
        UpdateMinimapIcon(mCarPos);
    }

    //--------------------------------------------------------------
    protected TVector3 GetCarPosition()
    {
        return mCarPos;
    }

    //--------------------------------------------------------------
    private void UpdateIntermediateTimes()
    {
        // Splits are recorded in order, each only after its predecessor is set; a zero time means
        // not yet recorded. Example: with 200 sectors, reaching sector 50 (25%) stores split 1 as
        // the lap time so far.
        float roadPercent = (float)mLastValidRoadSector / (float)GetCar().GetNumRoadSectors();
        if (mIntermediateTime1.IsZero())
        {
            if (roadPercent >= 0.25f && roadPercent < 0.5f)
            {
                mIntermediateTime1 = mCurrentLapTime;
                OnIntermediate1Changed(mIntermediateTime1);
            }
        }
        else if (mIntermediateTime2.IsZero())
        {
            if (roadPercent >= 0.5f && roadPercent < 0.75f)
            {
                // Splits 2 and 3 are stored as the duration of their own segment, not as
                // cumulative times.
                mIntermediateTime2 = mCurrentLapTime - mIntermediateTime1;
                OnIntermediate2Changed(mIntermediateTime2);
            }
        }
        else if (mIntermediateTime3.IsZero())
        {
            if (roadPercent >= 0.75f)
            {
                mIntermediateTime3 = mCurrentLapTime - (mIntermediateTime1 + mIntermediateTime2);
                OnIntermediate3Changed(mIntermediateTime3);
            }
        }
    }

    //--------------------------------------------------------------
    private void ResetIntermediateTimes()
    {
        mIntermediateTime1.Clear();
        mIntermediateTime2.Clear();
        mIntermediateTime3.Clear();
        OnIntermediate1Changed(mIntermediateTime1);
        OnIntermediate2Changed(mIntermediateTime2);
        OnIntermediate3Changed(mIntermediateTime3);
    }

    //--------------------------------------------------------------
    protected virtual void UpdateCheckPoint(TTime elapsed, TVector3 prevCarPos, TVector3 currCarPos)
    {
        // Maps the last valid road sector to its checkpoint data. That gives the spline section
        // and the distances behind and ahead within it.
        CCheckPointList.TSectorData sectorData = mParams.mCheckPointList.GetSectorData(mLastValidRoadSector);
        mCurrentSection = sectorData.mCheckPoint.GetSplineSection();
        mNextSection = (mCurrentSection + 1) % GetCar().GetParams().mSpline.GetSectionCount();
        mSplineDistance = sectorData.mDistanceBehind;
        mSplineDistanceAhead = sectorData.mDistanceAhead;

        UpdateLapQuarters(mLastValidRoadSector);
        // During the out lap the first crossing counts at once. Afterwards all four quarters must
        // be cleared, so crossing the line back and forth does not add laps.
        if (mLapCount < 0 || AllLapQuartersCleared())
        {
            if (mParams.mCheckPointList.GetCheckPoint(0).
                Intersects(prevCarPos, currCarPos))
            {
                UpdateLapCounter();
            }
        }
    }

    //--------------------------------------------------------------
    private void UpdateLapCounter()
    {
        mLapCount++;

        if (mLapCount > 0)
        {
            // The first completed lap always sets the best lap and its splits. Later laps set them
            // only when faster.
            if (mLapCount == 1 || mCurrentLapTime < mBestLapTime)
            {
                mBestLapTime = mCurrentLapTime;
                mBestIntermediateTime1 = mIntermediateTime1;
                mBestIntermediateTime2 = mIntermediateTime2;
                mBestIntermediateTime3 = mIntermediateTime3;
                OnBestLapTime(mBestLapTime);
            }

            mCurrentLapTime.Clear();
            if (CRaceParams.Global().TimeTrial())
            {
                ResetIntermediateTimes();
            }

            // Reaching the lap limit finishes the driver, and the quarters are left cleared, so no
            // further lap can count.
            if (mLapCount >= mParams.mMaxLaps)
            {
                mState = EState.FINISHED;
                OnLastLapCompleted();
            }
            else // Reset lap quarters for next lap
            {
                ResetLapQuarters();
                // With 3 laps, the sound plays when lap 2 completes, as the last lap begins.
                // Single-lap races never play it.
                if (IsHuman() && mParams.mMaxLaps > 1 && mLapCount == mParams.mMaxLaps - 1)
                {
                    Framework.Audio.CEngine.PlaySound("final_lap");
                }
            }
        }
        else
        {
            // The out lap ends at the first crossing, so lap 1 is timed from the line.
            mCurrentLapTime.Clear();
        }
    }

    //--------------------------------------------------------------
    public float GetRaceDistance()
    {
        float trackLen = GetCar().GetParams().mSpline.GetTotalLength();
        float lapPercent = (float)mLastValidRoadSector / (float)GetCar().GetNumRoadSectors();
        // Example: lap count 1 at sector 50 of 200 gives 1.25 track lengths. During the out lap
        // the count is -1, so the distance is negative.
        float distance = (mLapCount + lapPercent) * trackLen;
        return distance;
    }

    //--------------------------------------------------------------
    public float GetTotalRaceDistance()
    {
        float trackLen = GetCar().GetParams().mSpline.GetTotalLength();
        return GetMaxLaps() * trackLen;
    }

    //--------------------------------------------------------------
    public int GetLapCount()
    {
        return mLapCount;
    }

    //--------------------------------------------------------------
    protected int GetMaxLaps()
    {
        return mParams.mMaxLaps;
    }

    //--------------------------------------------------------------
    public TTime GetTotalRaceTime()
    {
        return mTotalRaceTime;
    }

    //--------------------------------------------------------------
    public TTime GetCurrentLapTime()
    {
        return mCurrentLapTime;
    }

    //--------------------------------------------------------------
    public int GetLastValidRoadSector()
    {
        return mLastValidRoadSector;
    }

    //--------------------------------------------------------------
    protected virtual void OnBestLapTime(TTime best)
    {
    }

    //--------------------------------------------------------------
    protected virtual void OnLastLapCompleted()
    {
    }

    //--------------------------------------------------------------
    protected virtual void OnIntermediate1Changed(TTime time)
    {
    }

    //--------------------------------------------------------------
    protected virtual void OnIntermediate2Changed(TTime time)
    {
    }

    //--------------------------------------------------------------
    protected virtual void OnIntermediate3Changed(TTime time)
    {
    }

    //--------------------------------------------------------------
    public void ClearNearbyCars()
    {
        mNearbyCars.Clear();
    }

    //--------------------------------------------------------------
    public void AddNearbyCar(CCar car)
    {
        if (car != null)
        {
            TVector3 carPos = GetCar().GetPosition();
            // Height is removed from both positions so the distance and angle are horizontal.
            carPos.mY = 0.0f;

            TAngle yaw = GetCar().GetRotation().mYaw;
            TVector3 carDir = yaw.GetDirectionXZ();

            TCarInfo carInfo = new TCarInfo();

            carInfo.mPos = car.GetPosition();
            carInfo.mPos.mY = 0.0f;
            carInfo.mSpeed = car.GetLinearVelocity();

            TVector3 betweenCars = carInfo.mPos - carPos;
            carInfo.mDistance = betweenCars.Length();
            // Example: a car 10 units ahead and 10 to the side gives a distance of 14.14, an angle
            // of 45° and a sine length of 10.
            carInfo.mAngle = CMathUtils.Acos(carDir.Dot(betweenCars.GetNormalized()));
            carInfo.mSineLen = CMathUtils.Abs(carInfo.mDistance * CMathUtils.Sin(carInfo.mAngle.ToRadians(false)));

            mNearbyCars.Add(carInfo);
        }
    }

    //--------------------------------------------------------------
    protected int GetNearbyCarsCount()
    {
        return mNearbyCars.Size();
    }

    //--------------------------------------------------------------
    protected void GetNearbyCar(int index, out TCarInfo car)
    {
        car = mNearbyCars.Get(index);
    }

    //--------------------------------------------------------------
    public void OnStartRace()
    {
        mState = EState.RUNNING;
        // Turbo is enabled in every mode except time trial.
        if (!CRaceParams.Global().TimeTrial())
        {
            GetCar().EnableTurbo();
        }
    }

    //--------------------------------------------------------------
    public virtual void OnFinishRace()
    {
        // Only a driver still running is finished here. Its total time is extrapolated from
        // progress on the current lap.
        if (mState == EState.RUNNING)
        {
            mState = EState.FINISHED;
            float roadPercent = (float)mLastValidRoadSector / (float)GetCar().GetNumRoadSectors();
            // Clamping to 0.001 keeps the division finite when the car is on sector 0.
            roadPercent = CMathUtils.Clamp(roadPercent, 0.001f, 1.0f);
            mTotalRaceTime -= mCurrentLapTime;
            // Example: 30 s into a lap at 50% progress gives an estimated lap of 60 s. With 3 laps
            // and 1 completed, lapsLeft is 2, so the total becomes the time before this lap plus
            // 120 s.
            mCurrentLapTime /= roadPercent;
            int lapsLeft = mParams.mMaxLaps - mLapCount;
            mTotalRaceTime += mCurrentLapTime * lapsLeft;
        }
    }

    //--------------------------------------------------------------
    public void OnRacePaused()
    {
        GetCar().Accelerate(0.0f);
        GetCar().Brake(0.0f);
    }

    //--------------------------------------------------------------
    public virtual void SetCurrentPosition(int pos, int total)
    {
        // Maps race position to 0..1: first of 8 gives 0, last gives 1, and a lone racer gets 1.
        float position = total > 1 ? ((float)pos - 1) / ((float)total - 1) : 1.0f;
        GetCar().SetTurboIncreaseRate(position);
    }

    //--------------------------------------------------------------
    private void UpdateMinimapIcon(TVector3 carPos)
    {
        if (mMinimapIcon != null)
        {
            // The minimap window is looked up lazily and retried every frame until it is found.
            if (mMinimapWindow == null)
            {
                mMinimapWindow = GetMinimapWindow();
            }

            if (mMinimapWindow != null)
            {
                float totalX = mParams.mTerrainLengthX;
                float totalZ = mParams.mTerrainLengthZ;

                // Both axes are inverted, so terrain coordinate 0 maps to the window's far edge.
                // Positions outside the terrain are clamped to the border.
                float xPercent = 1.0f - CMathUtils.Clamp(carPos.mX / totalX, 0.0f, 1.0f);
                float zPercent = 1.0f - CMathUtils.Clamp(carPos.mZ / totalZ, 0.0f, 1.0f);
                int miniX = mMinimapWindow.GetX() + CMathUtils.Round(xPercent * mMinimapWindow.GetWidth());
                int miniY = mMinimapWindow.GetY() + CMathUtils.Round(zPercent * mMinimapWindow.GetHeight());
                int width = CMathUtils.Round(mMinimapIcon.GetTextureWidth() * CWindowManager.GetScaleX());
                int height = CMathUtils.Round(mMinimapIcon.GetTextureHeight() * CWindowManager.GetScaleY());
                mMinimapIcon.SetDestWidth(width);
                mMinimapIcon.SetDestHeight(height);
                // Shifts by half the scaled size so the icon is centred on the car's point.
                miniX = miniX - width / 2;
                miniY = miniY - height / 2;
                mMinimapIcon.SetPosition(miniX, miniY, 0.0f);
            }
        }
    }

    //--------------------------------------------------------------
    protected virtual CWindow GetMinimapWindow()
    {
        return CWindowManager.GetChildWindow("RaceWindow", "Minimap");
    }

    //--------------------------------------------------------------
    private void CheckSlipStream()
    {
        const float slipStreamIncrease = 0.1f;
        const float minSpeedSlipStream = 30.0f;
        const float cutOffDistance = 40.0f;
        // Reset to 1 on every call, so slipstream turns off as soon as no car qualifies.
        float slipAmount = 1.0f;

        int numCars = GetNearbyCarsCount();
        if (numCars > 0 && GetCar().GetLinearVelocity() > minSpeedSlipStream)
        {
            float shortestDistance = CMathUtils.LargeFloat();
            for (int i = 0; i < numCars; ++i)
            {
                TCarInfo neighbour;
                GetNearbyCar(i, out neighbour);
                float degAngle = neighbour.mAngle.ToDegrees(false);
                
                // A car qualifies if it is within 7° of straight ahead, closer than 40 units and
                // faster than 30. The nearest qualifying car decides the amount.
                if ((neighbour.mSpeed > minSpeedSlipStream) && (degAngle < 7.0f) &&
                    (neighbour.mDistance < shortestDistance) && (neighbour.mDistance < cutOffDistance))
                {
                    shortestDistance = neighbour.mDistance;

                    // Example: a car 20 units ahead gives lerpAmount 0.5 and a slip factor of
                    // 1.05. The factor approaches 1.1 as the gap nears 0.
                    float lerpAmount = 1.0f - CMathUtils.Clamp(neighbour.mDistance / cutOffDistance, 0.0f, 1.0f);
                    slipAmount = CMathUtils.Lerp(1.0f, 1.0f + slipStreamIncrease, lerpAmount);
                }
            }
        }

        GetCar().SetSlipStream(slipAmount);
    }

    //--------------------------------------------------------------
    public void InitRewindBuffer(int capacity)
    {
        mRewindBuffer = new CArray<TRewindFrame>(capacity);
        mRewindIndex = 0;
        // Every slot starts as a copy of the current state, so each slot holds a usable frame from
        // the start.
        TRewindFrame frm = new TRewindFrame(this);
        for (int i = 0; i < capacity; i++)
        {
            mRewindBuffer.Add(frm);
        }
    }

    //--------------------------------------------------------------
    private void UpdateRewindBuffer()
    {
        TRewindFrame frm = new TRewindFrame(this);
        mRewindBuffer.Set(mRewindIndex, frm);
        // Advances the write index, wrapping at capacity, so the oldest frame is overwritten next.
        mRewindIndex = (mRewindIndex + 1) % mRewindBuffer.Size();
    }

    //--------------------------------------------------------------
    public bool RewindOneFrame()
    {
        bool ret = true;
        // The newest saved frame sits one slot before the write index.
        int effectiveIndex = (mRewindIndex + mRewindBuffer.Size() - 1) % mRewindBuffer.Size();
        TRewindFrame frm = mRewindBuffer.Get(effectiveIndex);
        int currentTotalRaceTime = mTotalRaceTime.ToMilliseconds();
        // A frame is only used if its race time is no later than the current one. Rewinding stops
        // and returns false when it wraps onto frames from a later time or when the race time is
        // 0.
        if (currentTotalRaceTime > 0 && frm.mTotalRaceTime.ToMilliseconds() <= currentTotalRaceTime)
        {
            // Moving the index back means the next rewind reads the frame before this one, and the
            // next Update overwrites this slot.
            mRewindIndex = effectiveIndex;
            UpdateFromPreviousState(frm);
        }
        else
        {
            // No frames to rewind, we are at the start of the race
            ret = false;
        }
        return ret;
    }

    //--------------------------------------------------------------
    protected virtual void UpdateFromPreviousState(TRewindFrame frame)
    {
        mLapCount = frame.mLapCount;
        mCurrentLapTime = frame.mCurrentLapTime;
        mBestLapTime = frame.mBestLapTime;
        mTotalRaceTime = frame.mTotalRaceTime;

        mIntermediateTime1 = frame.mIntermediateTime1;
        mIntermediateTime2 = frame.mIntermediateTime2;
        mIntermediateTime3 = frame.mIntermediateTime3;
        mBestIntermediateTime1 = frame.mBestIntermediateTime1;
        mBestIntermediateTime2 = frame.mBestIntermediateTime2;
        mBestIntermediateTime3 = frame.mBestIntermediateTime3;

        mLastValidRoadSector = frame.mLastValidRoadSector;
        mState = frame.mDriverState;
        // Cloned again so further play does not change the stored frame's quarters.
        mLapQuarters = (TLapQuarter[])frame.mLapQuarters.Clone();

        GetCar().SetState(frame.mCarState);
        // The cached position is reset from the restored car so the next checkpoint test starts
        // from the rewound spot.
        mCarPos = GetCar().GetPosition();

        SetBotGuideState(frame.mBotGuideState);

        // Split callbacks only fire in time trial, the only mode in which splits are recorded.
        if (CRaceParams.Global().TimeTrial())
        {
            OnIntermediate1Changed(mIntermediateTime1);
            OnIntermediate2Changed(mIntermediateTime2);
            OnIntermediate3Changed(mIntermediateTime3);
        }

        UpdateMinimapIcon(mCarPos);
    }

    //--------------------------------------------------------------
    protected virtual CBotGuide.TStateData GetBotGuideState()
    {
        return new CBotGuide.TStateData();
    }

    //--------------------------------------------------------------
    protected virtual void SetBotGuideState(CBotGuide.TStateData data)
    {
    }
    
    //--------------------------------------------------------------
    public virtual void OnBeginRewinding()
    {
    }

    //--------------------------------------------------------------
    public virtual void OnEndRewinding()
    {
    }

    //--------------------------------------------------------------
    public virtual bool IsReadyToRace()
    {
        return true;
    }

    //--------------------------------------------------------------
    public virtual void HideHUD()
    {
        if (mMinimapIcon != null)
        {
            mMinimapIcon.Enable(false);
        }
    }

    //--------------------------------------------------------------
    private void UpdateAutoBrakes(float carSpeed)
    {
        CCar car = mParams.mCar;
        float brakeAmount = 0.0f;
        // First case: if the car is over the current section's limit and in its first half (less
        // distance behind than ahead), it brakes by excess/15. For example, 7.5 over gives 0.5.
        float excessSpeed = carSpeed - mParams.mTrackGuide.GetSection(GetCurrentSection()).mMaxSpeed;
        if (excessSpeed > 0.0f && GetSplineDistance() < GetSplineDistanceAhead())
        {
            brakeAmount = excessSpeed / 15.0f; // 15 is the speed when a brake percentage of 1 is applied
        }
        else
        {
            excessSpeed = carSpeed - mParams.mTrackGuide.GetSection(GetNextSection()).mMaxSpeed;
            if (excessSpeed > 0.0f)
            {
                float distance = GetSplineDistanceAhead();
                // Second case: otherwise the next section's limit is checked, and the distance
                // left divided by the excess speed must be under 1.5. Example: 10 over with 12
                // left gives 1.2, so the brake is 0.67 before the factor is applied.
                float time = distance / excessSpeed;
                if (time < 1.5f)
                {
                    brakeAmount = excessSpeed / 15.0f; // 15 is the speed when a brake percentage of 1 is applied
                }
            }
        }
        // Called every time, with 0 when neither case applies. The base factor is 1; subclasses
        // may override it.
        car.Brake(brakeAmount * GetAutoBrakeFactor());
    }

    //--------------------------------------------------------------
    protected virtual float GetAutoBrakeFactor()
    {
        return 1.0f;
    }

    //--------------------------------------------------------------
    private void InitLapQuarters(int numRoadSectors)
    {
        mLapQuarters = new TLapQuarter[4];
        // Example: 103 sectors give 25 per quarter with a remainder of 3, so the quarters are
        // 0-24, 25-49, 50-74 and 75-102.
        int divRoadSector = numRoadSectors / 4; // Quotient
        int resRoadSector = numRoadSectors % 4; // Remainder

        for (int i = 0; i < mLapQuarters.Length; ++i)
        {
            mLapQuarters[i].mCleared = false;
            mLapQuarters[i].mFirstRoadSector = i * divRoadSector;
            mLapQuarters[i].mLastRoadSector = i * divRoadSector + divRoadSector - 1;
            if (i == mLapQuarters.Length - 1)
            {   // Last quarter, fill remainder of road sectors
                mLapQuarters[i].mLastRoadSector += resRoadSector;
            }
        }
    }

    //--------------------------------------------------------------
    private void ResetLapQuarters()
    {
        int len = mLapQuarters.Length;
        for (int i = 0; i < len; ++i)
        {
            mLapQuarters[i].mCleared = false;
        }
    }

    //--------------------------------------------------------------
    private void UpdateLapQuarters(int currentRoadSector)
    {
        int len = mLapQuarters.Length;
        for (int i = 0; i < len; ++i)
        {
            // Quarters do not overlap, so at most one range matches.
            if (currentRoadSector >= mLapQuarters[i].mFirstRoadSector &&
                currentRoadSector <= mLapQuarters[i].mLastRoadSector)
            {
                mLapQuarters[i].mCleared = true;
                break;
            }
        }
    }

    //--------------------------------------------------------------
    private bool AllLapQuartersCleared()
    {
        bool allCleared = true;
        int len = mLapQuarters.Length;
        // Stops at the first quarter not yet cleared.
        for (int i = 0; i < len && allCleared != false; ++i)
        {
            allCleared = mLapQuarters[i].mCleared;
        }
        return allCleared;
    }

    //--------------------------------------------------------------
    public byte GetOnlineId()
    {
        return mOnlineId;
    }

    //--------------------------------------------------------------
    public CCarPositionMessage.TData GetOnlinePositionData()
    {
        CCar car = GetCar();

        CCarPositionMessage.TData carData;
        // Sends only the horizontal position and yaw, plus the linear and angular velocity.
        carData.mPosition = car.GetPosition().ToVector2XZ();
        carData.mRotation = car.GetRotation().mYaw;
        carData.mLinearVelocity = car.GetLinearVelocityVector();
        carData.mAngularVelocity = car.GetAngularVelocity();

        return carData;
    }

    //--------------------------------------------------------------
    public virtual void UseOnlinePositionData(CCarPositionMessage.TData data)
    {
    }
}
