/*
 * Builds a driving guide with one entry per section of a closed spline track. The constructor
 * fills each section through ComputeSection, which sets the curve type from the change in tangent
 * angle, the lane preferences, the recommended gear and a speed cap. A second pass then lets
 * OptimizeSection rewrite the lanes of the section before each 90-degree or closed curve, wrapping
 * from the first section to the last. Callers read the finished sections by index through
 * GetSection.
 */
using Framework;

namespace AvatarKarting
{
    public class CTrackGuide
    {
        public enum ESectionType
        {
            STRAIGHT,
            CURVE_LEFT_WIDE,
            CURVE_LEFT_90,
            CURVE_LEFT_CLOSED,
            CURVE_RIGHT_WIDE,
            CURVE_RIGHT_90,
            CURVE_RIGHT_CLOSED
        };
        
        public struct TSection
        {
            /// <summary>
            /// Lane fields hold -1, 0 or 1 as set below, with 0 meaning any lane.
            /// </summary>
            public int mIndex;
            public ESectionType mType;
            public int mBestLane;
            public int mOvertakingLane;
            public TAngle mAngleInc;
            public float mMaxSpeed;
            public int mRecommendedGear;
        };
        
        /// <summary>
        /// Serves both as the speed cap for sections without a measurable turn and as the upper
        /// clamp for computed caps.
        /// </summary>
        private const float mUnlimitedSpeed = 1000;
        
        private TSection[] mSections;
        private int mNumGears;

        public CTrackGuide(CBezierSpline spline, int numGears, int category)
        {
            mSections = new TSection[spline.GetSectionCount()];
            mNumGears = numGears;
            
            // Compute info for each spline section
            for (int i = 0; i < mSections.Length; ++i)
            {
                CTrackGuide.TSection section = mSections[i];
                section.mIndex = i;
                section.mMaxSpeed = mUnlimitedSpeed;
                // These defaults survive for straights and wide curves, because ComputeSection
                // only lowers the gear for 90-degree and closed curves.
                section.mRecommendedGear = numGears;
                ComputeSection(spline, ref section, category);
                mSections[i] = section;
            }
            
            // Optimize for each section
            for (int i = 0; i < mSections.Length; ++i)
            {
                // Section 0's predecessor is the last section, so a curve at the start of the lap
                // can adjust lanes at its end.
                int prevIndex =  (i == 0 ? mSections.Length - 1 : i - 1);
                CTrackGuide.TSection prevSection = mSections[prevIndex];
                // Only the previous section's lanes change and types are never touched, so earlier
                // steps of this pass cannot change which sections trigger later ones.
                if (OptimizeSection(spline, mSections[i], ref prevSection))
                {
                    mSections[prevIndex] = prevSection;
                }
            }
        }

        private void ComputeSection(CBezierSpline spline, ref TSection section, int category)
        {
            if (spline.SectionIsCurve(section.mIndex))
            {
                // How one determines the inner/outer lanes of the track
                // from the curve tangants needs to agree with what is in
                // the editor (spline maker)
                TAngle angleA, angleB;
                angleA = spline.GetSectionTangent(section.mIndex, 0.0f).GetAngleXZ();
                angleB = spline.GetSectionTangent(section.mIndex, 1.0f).GetAngleXZ();
                
                // Curve is sharper if it has a shorter path
                bool bSharper = (spline.GetSectionLength(section.mIndex) < 150.0f);
                bool bAdvanced = (category > 1);
                
                // Determine how fast we can take a curve        01234567
                int rSpd = mNumGears - (bAdvanced ? 3 : 2);	// xxxxx
                int mSpd = mNumGears - (bAdvanced ? 2 : 1);	//  xxxxx
                int fSpd = mNumGears - (bAdvanced ? 1 : 0);	//   xxxxx
                
                section.mAngleInc = angleB - angleA;
                //Determine if it is a level 1/2/3 curve
                int angleDeg = CMathUtils.Round(section.mAngleInc.ToDegrees(false));
                
                // A rounded angle of exactly 0 takes the right-turn branch and ends up as
                // CURVE_RIGHT_WIDE.
                if (angleDeg > 0)		// Left turn (CCW)
                {
                    section.mBestLane = -1;
                    section.mOvertakingLane = 1;
                    
                    // Boundary values of exactly 50 or 120 degrees are classed as 90-degree
                    // curves; the right branch mirrors this at -50 and -120.
                    if (angleDeg < 50)
                    {
                        section.mType = ESectionType.CURVE_LEFT_WIDE;
                        section.mBestLane = 0;			// Any lane is fine
                    }
                    else if (angleDeg > 120)
                    {
                    	section.mType = ESectionType.CURVE_LEFT_CLOSED;
                    	section.mRecommendedGear = (bSharper ? rSpd : mSpd);
                    }
                    else
                    {
                    	section.mType = ESectionType.CURVE_LEFT_90;
                    	section.mRecommendedGear = (bSharper ? mSpd : fSpd);
                    }
                }
                else				// Right turn (CW)
                {
                    section.mBestLane = 1;
                    section.mOvertakingLane = -1;
                    
                    if (angleDeg > -50)
                    {
                        section.mType = ESectionType.CURVE_RIGHT_WIDE;
                        // The overtaking lane stays at -1 here; only the best lane is reset.
                        section.mBestLane = 0;			// Any lane is fine
                    }
                    else if (angleDeg < -120)
                    {
                    	section.mType = ESectionType.CURVE_RIGHT_CLOSED;
                    	section.mRecommendedGear = (bSharper ? rSpd : mSpd);
                    }
                    else
                    {
                    	section.mType = ESectionType.CURVE_RIGHT_90;
                    	section.mRecommendedGear = (bSharper ? mSpd : fSpd);
                    }
                }
                
                // Example: a 90-degree turn over length 100 gives a rate of 0.9 and a cap of
                // 45/0.9 = 50, while 30 degrees over 300 gives 0.1 and a cap of 450.
                float turnRate = CMathUtils.Abs(section.mAngleInc.ToDegrees(false) / spline.GetSectionLength(section.mIndex));
                if (!CMathUtils.FloatEquals(turnRate, 0))
                {
                    section.mMaxSpeed = CMathUtils.Clamp(45.0f / turnRate, 0, mUnlimitedSpeed);
                }
            }
            else
            {
                section.mType = ESectionType.STRAIGHT;
                section.mBestLane = 0;
                section.mOvertakingLane = 1;
            }
        }

        /// <summary>
        /// Only 90-degree and closed curves trigger a change. A straight before such a curve gets
        /// lanes opposite to the curve's own lanes, and an opposite-direction sharp curve before it
        /// gets best lane 0. Returns true only when prev was changed, so the caller knows to write
        /// it back.
        /// </summary>
        private bool OptimizeSection(CBezierSpline spline, TSection current, ref TSection prev)
        {
            bool wasOptimized = false;
            if (current.mType == ESectionType.CURVE_LEFT_90 ||
                current.mType == ESectionType.CURVE_LEFT_CLOSED)
            {
                // Curve left
                if (prev.mType == ESectionType.STRAIGHT)
                {
                    prev.mBestLane = 1;
                    prev.mOvertakingLane = -1;
                    wasOptimized = true;
                }
                else if (prev.mType == ESectionType.CURVE_RIGHT_90 ||
                            prev.mType == ESectionType.CURVE_RIGHT_CLOSED)
                {
                    prev.mBestLane = 0;

                    prev.mOvertakingLane = 1;
                    wasOptimized = true;
                }
            }
            else if (current.mType == ESectionType.CURVE_RIGHT_90 ||
                        current.mType == ESectionType.CURVE_RIGHT_CLOSED)
            {
                // Curve right
                if (prev.mType == ESectionType.STRAIGHT)
                {
                    prev.mBestLane = -1;
                    prev.mOvertakingLane = 1;
                    wasOptimized = true;
                }
                else if (prev.mType == ESectionType.CURVE_LEFT_90 ||
                            prev.mType == ESectionType.CURVE_LEFT_CLOSED)
                {
                    prev.mBestLane = 0;
                    prev.mOvertakingLane = -1;
                    wasOptimized = true;
                }
            }

            return wasOptimized;
        }

        /// <summary>
        /// The index is not range-checked beyond the array access, and the result is a struct copy,
        /// so edits to it never reach the guide.
        /// </summary>
        public TSection GetSection(int section)
        {
            return mSections[section];
        }
    }
}
