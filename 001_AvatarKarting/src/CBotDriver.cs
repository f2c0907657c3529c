/*
 * Drives a computer-controlled kart by chasing a target point that a CBotGuide keeps moving ahead
 * of the car along the track spline. Each running frame starts with the base driver update. It
 * then adapts skill and autobrake strength to a reference driver's race distance, checks nearby
 * cars to brake or pick a lane, pushes the target forward according to speed, steers toward it and
 * sets throttle and turbo. UpdateCheckPoint detects a stuck car and switches to a two-second
 * reverse, during which the lane and target logic is skipped.
 */
using System;
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Logic;

public class CBotDriver : CDriver
{
    /// <summary>
    /// Look-ahead range for the target, in world units. AdvanceTarget lerps between the minimum and
    /// maximum by speed, so the target sits farther ahead when the car goes faster.
    /// </summary>
    private const float mMaxTargetDistance = 22.5f;
    private const float mMinTargetDistance = 11.25f;
    /// <summary>
    /// Time horizon for EvaluateDanger: a slower car ahead only counts as a danger if the gap would
    /// close within this many seconds.
    /// </summary>
    private const float mCollisionAnticipationSeconds = 2.0f;
    
    /// <summary>
    /// Flags gathered over every nearby car in one EvaluateDanger call. AvoidCollisions checks them
    /// in this order: too close, slow car ahead, car in parallel.
    /// </summary>
    private struct TDanger
    {
        public bool mSlowCarAhead;
        public bool mCarAheadTooClose;
        public bool mCarInParallel;
    }

    private CBotGuide mGuide;
    /// <summary>
    /// Flat distance from the car to the guide target, measured in TurnWheelsToTarget.
    /// AdvanceTarget runs before that in Update, so it compares against the previous frame's
    /// measurement.
    /// </summary>
    private float mCurrentTargetDistance;
    private float mLinearVelocity;
    private bool mEmergencyBrake;
    private int mOldSection;
    private float mRandomNumber; // Random number from 0 to 1
    private float mCurrentSkill; // Depending on current race distance
    private CDriver mReferenceDriver; // Human player as reference
    private float mAutobrakeFactor; // Automatic factor depending on skill and common sense
    private bool mReversing;
    /// <summary>
    /// Counts how long the car has been nearly stationary, or how long it has been reversing. It is
    /// cleared on each switch between the two.
    /// </summary>
    private TTime mReversingTimer;

    //--------------------------------------------------------------
    public CBotDriver(int entityId, TParams param, byte onlineId)
        : base(entityId, param, onlineId)
    {
        CCar.TParams carParams = GetCar().GetParams();
        // The guide starts at the car's spline section and distance, and receives a quarter of the
        // road width and the car's current height.
        mGuide = new CBotGuide(param.mTrackGuide,
                               carParams.mSpline,
                               carParams.mStartSection,
                               carParams.mStartDistance,
                               param.mRoadWidth * 0.25f,
                               0,
                               GetCar().GetPosition().mY);
        mCurrentTargetDistance = mMinTargetDistance;
        mLinearVelocity = 0.0f;
        mEmergencyBrake = false;
        mOldSection = carParams.mStartSection;
        // Starting at 1 keeps TimeToMakeMistake false until UpdateRandomNumber draws a value on
        // the first section change.
        mRandomNumber = 1.0f;
        mCurrentSkill = 1.0f;
        mReferenceDriver = null;
        mAutobrakeFactor = 1.0f;
        mReversing = false;
        mReversingTimer = new TTime();
        // Places the target the minimum look-ahead distance along the guide before the first
        // frame, so the first steering call has a point to aim at.
        mGuide.Advance(new TTime(), mMinTargetDistance, GetCar().GetPosition().mY);

        CScene scene = CEngine.GetScene(CEngine.ESceneID.SCREEN);
        mMinimapIcon = scene.CreateSprite("gui\\textures\\MinimapBot", null);
        mMinimapIcon.SetRenderOrder(115);
    }

    //--------------------------------------------------------------
    public override void Release()
    {
        base.Release();
        mGuide.Release();
        mReferenceDriver = null;
    }

    //--------------------------------------------------------------
    public void SetReferenceDriver(CDriver driver)
    {
        mReferenceDriver = driver;
    }

    //--------------------------------------------------------------
    public override void Update(TTime elapsed)
    {
        base.Update(elapsed);
        // Cleared every frame. Only AvoidCollisions can set it again, and Accelerate reads it to
        // cut the throttle.
        mEmergencyBrake = false;
        mLinearVelocity = GetCar().GetLinearVelocity();

        switch (GetState())
        {
            case EState.RUNNING:
                // While reversing, skill, lane choice and target advance are frozen. Steering is
                // zeroed and Accelerate brakes instead.
                if (!mReversing)
                {
                    ComputeCurrentSkill();
                    UpdateRandomNumber();
                    AvoidCollisions();
                    AdvanceTarget(elapsed);
                }
                TurnWheelsToTarget();
                Accelerate();
                break;
            case EState.FINISHED:
                // Keep driver's AI enabled so it doesn't stop in the middle of nowhere blocking the road
                AvoidCollisions();
                AdvanceTarget(elapsed);
                TurnWheelsToTarget();
                // After finishing, the bot applies 0.3 throttle only while the guide reports
                // section 0, and brakes fully in any later section.
                GetCar().Accelerate(mGuide.GetCurrentSection() > 0 ? 0.0f : 0.3f);
                GetCar().Brake(mGuide.GetCurrentSection() > 0 ? 1.0f : 0.0f);
                break;
        }
    }

    //--------------------------------------------------------------
    private void AvoidCollisions()
    {
        if (mGuide.IsChangingLane())
        {   // Don't change lane again if still performing last lane change
            return;
        }

        TDanger danger = EvaluateDanger(mCollisionAnticipationSeconds);

        // Priority order: a car too close always brakes. A slow car ahead triggers a lane change
        // unless a car alongside blocks it, in which case the bot brakes. A car alongside alone
        // holds the current lane. With no danger the bot takes the best lane, or the overtaking
        // lane when TimeToMakeMistake fires.
        if (danger.mCarAheadTooClose)
        {
            mEmergencyBrake = true;
        }
        else if (danger.mSlowCarAhead)
        {
            if (danger.mCarInParallel)
            {
                mEmergencyBrake = true;
            }
            else
            {
                mGuide.ChangeLane();
            }
        }
        else if (danger.mCarInParallel)
        {
            mGuide.SetLane(CBotGuide.ELane.CURRENT);
        }
        else
        {
            mGuide.SetLane(TimeToMakeMistake() ? CBotGuide.ELane.OVERTAKING : CBotGuide.ELane.BEST);
        }
    }

    //--------------------------------------------------------------
    private void AdvanceTarget(TTime elapsed)
    {
        const float maxVelocity = 40.0f;
        // Example: at 20 units/s, velPercent is 0.5 and the optimal distance is 16.875. If the
        // target was 12 away, the guide advances 4.875. Speeds of 40 or more use the full 22.5.
        float velPercent = CMathUtils.Clamp(mLinearVelocity / maxVelocity, 0.0f, 1.0f);
        float optimalTargetDistance = CMathUtils.Lerp(mMinTargetDistance, mMaxTargetDistance, velPercent);
        // The target is never pulled back here. If it is already farther than optimal, the car
        // simply closes on it.
        if (mCurrentTargetDistance < optimalTargetDistance)
        {
            float advanceDistance = optimalTargetDistance - mCurrentTargetDistance;
            mGuide.Advance(elapsed, advanceDistance, GetCarPosition().mY);
        }
    }

    //--------------------------------------------------------------
    private void TurnWheelsToTarget()
    {
        if (mReversing)
        {
            GetCar().SetSteering(0.0f);
        }
        else
        {
            TVector3 target = mGuide.GetPosition() - GetCarPosition();
            // Height is dropped so steering depends only on the XZ plane.
            target.mY = 0.0f;
            mCurrentTargetDistance = target.Length();

            TAngle targetAngle = target.GetAngleXZ();
            TAngle deltaAngle = TAngle.GetShortestDistance(GetCar().GetRotation().mYaw, targetAngle);
            // Half the heading error is used, divided by the car's maximum steering angle and
            // negated. Example: a 20° error with a 30° maximum gives 10/30, so steering is -0.33.
            // The ratio is not clamped here, so an error beyond twice the maximum gives a
            // magnitude above 1.
            float turnAngle = deltaAngle.ToDegrees(false) * 0.5f; // degrees
            float maxAngle = GetCar().GetMaxSteeringAngle().ToDegrees(true); // degrees
            GetCar().SetSteering(-turnAngle / maxAngle);
        }
    }
    
    //--------------------------------------------------------------
    private TDanger EvaluateDanger(float anticipationSec)
    {
        const float minAngle = 30.0f;
        const float maxAngle = 150.0f;
        const float safeDistance = 3.0f;
        const float minSinLen = 1.1f;

        TDanger danger = new TDanger();
        int carsCount = GetNearbyCarsCount();

        if (carsCount > 0)
        {
            // Assume the nearby cars list is empty if no cars are near enough
            for (int i = 0; i < carsCount; ++i)
            {
                TCarInfo otherCar;
                GetNearbyCar(i, out otherCar);
                // mAngle comes from an arccosine in AddNearbyCar, so it lies between 0 and 180
                // degrees and carries no left/right sign.
                float angleDeg = otherCar.mAngle.ToDegrees(false);

                if (angleDeg <= minAngle) // Other Car is in front
                {
                    if (otherCar.mDistance < safeDistance)
                    {
                        danger.mCarAheadTooClose = true;
                    }
                    else if (otherCar.mSpeed < mLinearVelocity) // Other Car is slower
                    {
                        // Only reached when the other car is slower, so the divisor is positive.
                        // Example: gap 8, own speed 20, other speed 15 gives 1.6 s, under the 2 s
                        // horizon, so the car is flagged. A gap of 10 gives exactly 2 s and is not
                        // flagged.
                        float secondsToReachIt = otherCar.mDistance / (mLinearVelocity - otherCar.mSpeed);
                        if (secondsToReachIt < anticipationSec)
                        {
                            danger.mSlowCarAhead = true;
                        }
                    }
                }
                else if (angleDeg > minAngle && angleDeg < maxAngle) // Other Car is lateral
                {
                    // mSineLen is the sideways offset. Under 1.1 units, a car beside us is treated
                    // like one too close ahead.
                    if (otherCar.mSineLen < minSinLen)
                    {
                        danger.mCarAheadTooClose = true; // Let's use the emergency brake because she's too close!
                    }
                    else // Only parallel if not too close and not in front
                    {
                        danger.mCarInParallel = true;
                    }
                }
                // For anglues over maxAngle, don't worry, the other car is behind my position
            }
        }
        return danger;
    }

    //--------------------------------------------------------------
    private void Accelerate()
    {
        const float forwardMinimum = 0.4f;
        // Throttle scales with skill from 0.4 to 1. A skill of 0.5 gives 0.7.
        float forwardAmount = CMathUtils.Lerp(forwardMinimum, 1.0f, mCurrentSkill);

        if (mReversing)
        {
            GetCar().Accelerate(0.0f);
            GetCar().Brake(1.0f);
        }
        else
        {
            GetCar().Accelerate(mEmergencyBrake ? 0.0f : forwardAmount);
            // Turbo fires only when all of these hold: the bot is behind its target (autobrake
            // factor below 1), the guide reports a straight section with relative section distance
            // under 0.75, and the charge is over 0.75. When the first three fail, an active turbo
            // is switched off.
            if (mAutobrakeFactor < 1.0f && mGuide.CurrentSectionIsStraight() &&
                mGuide.GetRelativeSectionDistance() < 0.75f)
            {
                if (GetCar().GetTurboCharge() > 0.75f)
                {
                    GetCar().ActivateTurbo();
                }
            }
            else if (GetCar().IsTurboActive())
            {
                GetCar().DeactivateTurbo();
            }
        }
    }

    //--------------------------------------------------------------
    private void ComputeCurrentSkill()
    {
        // Defaults to full skill and neutral autobrakes. These are only adjusted when a running
        // reference driver exists and the race is older than the no-penalty window.
        mCurrentSkill = GetSkillMax();
        mAutobrakeFactor = 1.0f;
        bool noPenaltyTime = GetTotalRaceTime().ToMilliseconds() < 10000; // 10 seconds without penalty
        if (mReferenceDriver != null && !noPenaltyTime &&
            mReferenceDriver.GetState() == CDriver.EState.RUNNING)
        {
            float botDistance = GetRaceDistance();
            float raceProgress = CMathUtils.Clamp(botDistance / GetTotalRaceDistance(), 0.0f, 1.0f);
            // The bot aims for a set distance from the reference driver. That offset is lerped
            // from the record's start value to its end value as the bot progresses through the
            // race.
            float targetDistance = CMathUtils.Lerp(GetTargetDistanceStart(), GetTargetDistanceEnd(), raceProgress) +
                                   mReferenceDriver.GetRaceDistance();
            float distanceDiff = botDistance - targetDistance;

            if (distanceDiff >= 0.0f) // Bot is ahead of target, decrease skill and apply autobrakes
            {
                const float maxLead = 50.0f;
                // Example: 25 units ahead of target gives leadPercent 0.5, so skill is halfway
                // between max and min and the autobrake factor is 1.5. A lead of 50 or more gives
                // minimum skill and double braking.
                float leadPercent = CMathUtils.Clamp(distanceDiff / maxLead, 0.0f, 1.0f);
                mCurrentSkill = CMathUtils.Lerp(GetSkillMax(), GetSkillMin(), leadPercent);
                mAutobrakeFactor = CMathUtils.Lerp(1.0f, 2.0f, leadPercent);
            }
            else // Bot is behind target, reduce autobrakes only
            {
                const float maxDelay = 30.0f;
                // Example: 15 units behind gives delayPercent 0.5 and a factor of 0.75. At 30 or
                // more behind, braking is halved. Skill stays at its maximum.
                float delayPercent = CMathUtils.Clamp(-distanceDiff / maxDelay, 0.0f, 1.0f);
                mAutobrakeFactor = CMathUtils.Lerp(0.5f, 1.0f, 1.0f - delayPercent);
            }
        }
    }

    //--------------------------------------------------------------
    protected override float GetAutoBrakeFactor()
    {
        return mAutobrakeFactor;
    }

    //--------------------------------------------------------------
    private bool TimeToMakeMistake()
    {
        // Example: skill 0.8 gives a 0.2 error chance. A drawn number of 0.1 is below that, so it
        // counts as a mistake and the bot heads for the overtaking lane instead of the best one.
        float errorProbability = 1.0f - mCurrentSkill; // [0, 1]
        return (mRandomNumber < errorProbability);
    }

    //--------------------------------------------------------------
    private void UpdateRandomNumber()
    {
        int section = mGuide.GetCurrentSection();
        if (section != mOldSection)
        {   // Re-compute the random number once every spline section
            mRandomNumber = (float)GetRandGen().NextDouble();
            mOldSection = section;
        }
    }

    //--------------------------------------------------------------
    protected override CBotGuide.TStateData GetBotGuideState()
    {
        // The base class calls this when it records rewind frames, and SetBotGuideState when it
        // restores them, so the guide rewinds together with the car.
        return mGuide.GetState();
    }

    //--------------------------------------------------------------
    protected override void SetBotGuideState(CBotGuide.TStateData data)
    {
        mGuide.SetState(data);
    }

    //--------------------------------------------------------------
    protected override void UpdateCheckPoint(TTime elapsed, TVector3 prevCarPos, TVector3 currCarPos)
    {
        base.UpdateCheckPoint(elapsed, prevCarPos, currCarPos);

        // Runs after the base checkpoint update. The stuck and reverse phases share
        // mReversingTimer, which is why it is cleared on every switch.
        if (mReversing)
        {
            mReversingTimer += elapsed;
            if (mReversingTimer.ToMilliseconds() > 2000)
            {   // 2 seconds reverse
                mReversing = false;
                mReversingTimer.Clear();
                GetCar().SetReversing(false);
            }
        }
        else
        {
            // Squared distance moved since the last frame. Below 0.0004 means the car moved less
            // than 0.02 units. Any frame with more movement resets the stuck timer.
            float distance = (currCarPos - prevCarPos).LengthSq();
            if (distance < 0.0004f)
            {
                mReversingTimer += elapsed;
                if (mReversingTimer.ToMilliseconds() > 2000)
                {   // 2 seconds stopped, need backup!
                    mReversing = true;
                    mReversingTimer.Clear();
                    GetCar().SetReversing(true);
                }
            }
            else
            {
                mReversingTimer.Clear();
            }
        }
    }
}
