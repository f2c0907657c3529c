/*
 * Moves a bot along a Bezier spline track and offsets it sideways into lanes chosen from
 * CTrackGuide section data. Advance adds distance and calls UpdatePosition. UpdatePosition gets
 * the spline point, blends the lane offset from mSourceLane toward mDestLane over
 * mLaneChangeDuration, and pushes the point along the spline normal by that offset times the lane
 * width. SetLane and ChangeLane start a new blend from the offset in use at that moment. GetState
 * and SetState copy the per-bot fields out and back in.
 */
using Microsoft.Xna.Framework;
using Framework;
using Framework.Gfx;
using AvatarKarting;


public class CBotGuide
{
    /// <summary>
    /// BEST and OVERTAKING take their lane index from the current track-guide section, while
    /// CURRENT keeps whatever whole lane the bot is nearest to when it is chosen.
    /// </summary>
    public enum ELane
    {
        BEST,
        OVERTAKING,
        CURRENT
    }

    /// <summary>
    /// Holds every field GetState and SetState copy; the track guide, spline, model and lane-change
    /// duration are left out, so they stay as the receiving guide already holds them.
    /// </summary>
    public struct TStateData
    {
        public int mCurrentSection;
        public int mNextSection;
        public float mSplineDistance;
        public float mLaneWidth;
        public float mSourceLane;
        public int mDestLane;
        public float mInterpLane;
        public bool mChangingLane;
        public ELane mLane;
        public TVector3 mPosition;
        public TTime mLaneChangeTime;
    }
    

    private CTrackGuide mTrackGuide;
    private CBezierSpline mSpline;

    private int mCurrentSection;
    private int mNextSection;
    private float mSplineDistance;

    /// <summary>
    /// Lane values count lane widths along the spline normal: the final position is the spline
    /// point plus normal times lane times mLaneWidth, so lane 2 sits two widths from the spline.
    /// </summary>
    private float mLaneWidth;
    private float mSourceLane;
    private int mDestLane;
    private float mInterpLane;
    private bool mChangingLane;
    private ELane mLane;

    private TVector3 mPosition;

    private CModel mModel;

    private TTime mLaneChangeTime;
    private TTime mLaneChangeDuration;




    public CBotGuide(CTrackGuide trackGuide, CBezierSpline spline, int startSection, float startDistance, float laneWidth, int startLane, float floorHeight)
    {
        mTrackGuide = trackGuide;
        mSpline = spline;

        mCurrentSection = startSection;
        // The next section wraps to the start: with 10 sections, section 9 gives 0.
        mNextSection = (mCurrentSection + 1) % mSpline.GetSectionCount();
        mSplineDistance = startDistance;

        mLaneWidth = laneWidth;
        mSourceLane = startLane;
        mDestLane = startLane;
        mInterpLane = startLane;
        mChangingLane = false;
        mLaneChangeTime.Clear();
        mLaneChangeDuration = new TTime(800);
        mLane = ELane.CURRENT;

        // Zero elapsed time places the bot at its start point and lane without advancing any lane
        // blend.
        UpdatePosition(new TTime(), floorHeight);
    }


    public void Release()
    {
        if (mModel != null)
        {
            CEngine.GetScene(EScene.GAME).DestroyModel(ref mModel);
        }
    }


    public bool IsChangingLane()
    {
        return mChangingLane;
    }


    public TTime GetLaneChangeDuration()
    {
        return mLaneChangeDuration;
    }


    public void SetLane(ELane lane)
    {
        // Re-selecting the current policy does nothing, so a blend already in progress is not
        // restarted.
        if (lane != mLane)
        {
            if (lane == ELane.CURRENT)
            {
                // The destination becomes the whole lane that CMathUtils.Round gives for the
                // offset in use right now.
                mSourceLane = mInterpLane;
                mDestLane = CMathUtils.Round(mSourceLane);
            }
            else
            {
                mSourceLane = mInterpLane;
                UpdateDestLane(lane);
            }
            mChangingLane = true;
            mLaneChangeTime.Clear();
            mLane = lane;
        }
    }


    public void ChangeLane()
    {
        // Like SetLane, the change starts over from the current offset.
        mSourceLane = mInterpLane;
        mLaneChangeTime.Clear();
        switch(mLane)
        {
            case ELane.BEST:
                mLane = ELane.OVERTAKING;
                mChangingLane = true;
                UpdateDestLane(mLane);
                break;
            case ELane.OVERTAKING:
                mLane = ELane.BEST;
                mChangingLane = true;
                UpdateDestLane(mLane);
                break;
            case ELane.CURRENT:
                // From CURRENT the choice is the opposite of where the bot already is: if its
                // rounded lane is the section's best lane it heads for the overtaking lane,
                // otherwise for the best lane.
                if (CMathUtils.Round(mSourceLane) == mTrackGuide.GetSection(mCurrentSection).mBestLane)
                {
                    mLane = ELane.OVERTAKING;
                }
                else
                {
                    mLane = ELane.BEST;
                }
                mChangingLane = true;
                UpdateDestLane(mLane);
                break;
        }
    }


    /// <summary>
    /// Reads the destination for BEST or OVERTAKING from the current section and reports whether it
    /// changed; for CURRENT the destination is left alone and the result is false. UpdatePosition
    /// uses the result to start a blend when a new section asks for a different lane.
    /// </summary>
    private bool UpdateDestLane(ELane lane)
    {
        int prevDestLane = mDestLane;
        switch(lane)
        {
            case ELane.BEST:
                mDestLane = mTrackGuide.GetSection(mCurrentSection).mBestLane;
                break;
            case ELane.OVERTAKING:
                mDestLane = mTrackGuide.GetSection(mCurrentSection).mOvertakingLane;
                break;
        }
        return prevDestLane != mDestLane;
    }


    private void UpdatePosition(TTime elapsed, float floorHeight)
    {
        TVector3 tangent;
        TVector3 normal;
        // GetPoint takes the section and distance by reference and may move them on, so the next
        // section is recomputed after it.
        mSpline.GetPoint(ref mCurrentSection, ref mSplineDistance, out mPosition, out tangent, out normal);
        mNextSection = (mCurrentSection + 1) % mSpline.GetSectionCount();

        // Defaulting to the destination also makes the frame on which a blend ends land exactly on
        // it.
        mInterpLane = mDestLane;
        if (mChangingLane == true)
        {
            mLaneChangeTime += elapsed;
            if (mLaneChangeTime < mLaneChangeDuration)
            {
                // Linear blend: from lane 0 to lane 2 with 400 of 800 elapsed, t is 0.5 and the
                // offset is lane 1.
                float t = mLaneChangeTime.ToFloatSeconds() / mLaneChangeDuration.ToFloatSeconds();
                mInterpLane = CMathUtils.Lerp(mSourceLane, mDestLane, t);
            }
            else
            {
                mSourceLane = mDestLane;
                mChangingLane = false;
                mLaneChangeTime.Clear();
            }
        }
        else if (UpdateDestLane(mLane) == true)
        {
            mChangingLane = true;
            // The new blend starts from the lane used this frame, so the bot keeps its old line
            // now and begins moving on the next call.
            mSourceLane = mInterpLane;
        }
        
        mPosition += normal * mInterpLane * mLaneWidth;
    }


    public TVector3 GetPosition()
    {
        return mPosition;
    }


    public void Advance(TTime elapsed, float distance, float floorHeight)
    {
        // The distance is added to the distance within the current section, and UpdatePosition
        // then resolves it through the spline.
        mSplineDistance += distance;
        UpdatePosition(elapsed, floorHeight);
    }


    public int GetCurrentSection()
    {
        return mCurrentSection;
    }


    public float GetRecommendedSpeed()
    {
        return mTrackGuide.GetSection(mCurrentSection).mMaxSpeed;
    }


    public int GetRecommendedGear()
    {
        return mTrackGuide.GetSection(mCurrentSection).mRecommendedGear;
    }


    public float GetRelativeSectionDistance()
    {
        // Gives the fraction of the current section covered; for example, 25 into a section of
        // length 100 gives 0.25.
        return mSplineDistance / mSpline.GetSectionLength(mCurrentSection);
    }


    public bool CurrentSectionIsStraight()
    {
        return mTrackGuide.GetSection(mCurrentSection).mType == CTrackGuide.ESectionType.STRAIGHT;
    }


    public TStateData GetState()
    {
        TStateData data;
        data.mCurrentSection = mCurrentSection;
        data.mNextSection = mNextSection;
        data.mSplineDistance = mSplineDistance;
        data.mLaneWidth = mLaneWidth;
        data.mSourceLane = mSourceLane;
        data.mDestLane = mDestLane;
        data.mInterpLane = mInterpLane;
        data.mChangingLane = mChangingLane;
        data.mLane = mLane;
        data.mPosition = mPosition;
        data.mLaneChangeTime = mLaneChangeTime;
        return data;
    }


    public void SetState(TStateData data)
    {
        mCurrentSection = data.mCurrentSection;
        mNextSection = data.mNextSection;
        mSplineDistance = data.mSplineDistance;
        mLaneWidth = data.mLaneWidth;
        mSourceLane = data.mSourceLane;
        mDestLane = data.mDestLane;
        mInterpLane = data.mInterpLane;
        mChangingLane = data.mChangingLane;
        mLane = data.mLane;
        mPosition = data.mPosition;
        mLaneChangeTime = data.mLaneChangeTime;
    }
}
