/*
 * Tracks a car's turbo bar as a charge between 0 and 1 that refills while idle and drains while
 * the turbo is active, using rates from the car's database record. Update must be called every
 * frame and does nothing while the property is disabled, and Activate only turns the turbo on if
 * the property is enabled.
 */
using System.Linq;

using Framework;
using Framework.Logic;

public class CCarTurboProperty : CProperty
{
    private CCarDatabase.TRecord mRecord;
    private bool mActive;
    private float mCharge;
    private float mIncreaseRate;

    public CCarTurboProperty(int id, CCarDatabase.TRecord record) : base(id)
    {
        mRecord = record;
        mActive = false;
        mCharge = 0.0f;
        mIncreaseRate = mRecord.mTurboBarIncreaseRateMin;
    }

    public override void Update(TTime elapsed)
    {
        if (IsEnabled())
        {
            if (mActive)
            {
                // Drains at the record's rate per second; once the clamped charge reaches 0 the
                // turbo turns itself off, and only a new Activate call turns it back on.
                mCharge -= mRecord.mTurboBarDecreaseRate*elapsed.ToFloatSeconds();
                mCharge = CMathUtils.Clamp(mCharge, 0.0f, 1.0f);
                mActive = mCharge > 0;
            }
            else
            {
                // Refills at the current rate, which starts at the record's minimum until
                // SetIncreaseRate changes it.
                mCharge += mIncreaseRate * elapsed.ToFloatSeconds();
                mCharge = CMathUtils.Clamp(mCharge, 0.0f, 1.0f);
            }
        }
    }

    public void Activate()
    {
        mActive = IsEnabled();
    }

    public void Deactivate()
    {
        mActive = false;
    }

    public bool IsActive()
    {
        return mActive;
    }

    public float GetCharge()
    {
        return mCharge;
    }

    public float GetForceFactor()
    {
        return mRecord.mTurboForceFactor;
    }

    /// <summary>
    /// Scale from 0 to 1 where 1 is many points per second and 0 is few points per second.
    /// </summary>
    /// <param name="rate"></param>
    public void SetIncreaseRate(float rate)
    {
        rate = CMathUtils.Clamp(rate, 0.0f, 1.0f);
        // Maps the clamped 0..1 value linearly between the record's minimum and maximum refill
        // rates, e.g. min 0.1, max 0.5 and rate 0.5 give 0.3 charge per second, filling an empty
        // bar in about 3.3 seconds.
        mIncreaseRate = CMathUtils.Lerp(mRecord.mTurboBarIncreaseRateMin, mRecord.mTurboBarIncreaseRateMax, rate);
    }

}
