///////////////////////////////////////////////////////////////////////////////////////
///CGearBox class implementation
///Creation date: 11/09/2008
///Last Updated: 11/09/2008
///////////////////////////////////////////////////////////////////////////////////////
using System;
using Microsoft.Xna.Framework.Graphics;
using Framework;
using Framework.Input;
using Framework.Audio;

////////////////////////////////////////////////////////////////////////////////////////
/// CGearBox IMPLEMENTATION
////////////////////////////////////////////////////////////////////////////////////////
public class CGearBox
{
	////////////////////////////////////////////////////////////////////////////////////
	/// public internal structure
	////////////////////////////////////////////////////////////////////////////////////
	public struct TStateData
	{
		/// <summary>
		/// Snapshot used by SetState to restore the gear, normalised RPM and sound position.
		/// </summary>
		public int mCurrentGear;
		public float mRpm;
		public TVector3 mCarPos;
	}

	////////////////////////////////////////////////////////////////////////////////////
	/// private internal structure
	////////////////////////////////////////////////////////////////////////////////////
	private struct TGear
	{
		//Simulation variables
		public float mRevUpSeconds;
		public float mRevDownSeconds;
		public float mMaxTorque;
		public float mTorque;
		public float mMaxSpeed;

		//Sound variables
		public CSource mSound;

		////////////////////////////////////////////////////////////////////////////////
		/// public static methods
		////////////////////////////////////////////////////////////////////////////////
		public TGear(float enginePower, float revUpSec, float revDownSec, float ratio,
			string sampleName, int listener)
		{
			mRevUpSeconds = revUpSec;
			mRevDownSeconds = revDownSec;
			// Lower ratios give less torque per gear: with power 100, gear 1 gives 100 and gear 5
			// gives 20. CalcTotalTorque sums the gears, so fifth adds up to 300.
			mMaxTorque = enginePower * ratio;
			mTorque = 0.0f;
			mMaxSpeed = 0.0f;
			mSound = CEngine.CreateSoundSource(sampleName, listener, true);
		}
	}

	////////////////////////////////////////////////////////////////////////////////////
	/// private static variables
	////////////////////////////////////////////////////////////////////////////////////
	private const int mNumGears = 5;
	/// <summary>
	/// Below 5% RPM a gear above first cross-fades with the gear under it.
	/// </summary>
	private const float mCrossFadeRpmThreshold = 0.05f;
	private const float mMaxPitch = 0.7f;

	////////////////////////////////////////////////////////////////////////////////////
	/// private variables
	////////////////////////////////////////////////////////////////////////////////////
	private bool mAuto;
	private float mEnginePower;
	private int mCurrentGear;
	private float mRpm;
	private TGear[] mGears;
	private float mCurrentAccel;
	private TVector3 mCarPos;
	private CSource mCurrentSound;
	private CSource mPrevSound;

	////////////////////////////////////////////////////////////////////////////////////
	/// public static methods
	////////////////////////////////////////////////////////////////////////////////////
	public CGearBox(bool auto, CCarDatabase.TRecord data, TVector3 carPos, int listenerIndex)
	{
		mAuto = auto;
		mEnginePower = data.mEngineForce;
		mCurrentGear = 1;
		mRpm = 0.0f;
		mCurrentAccel = 0.0f;
		mCarPos = carPos;

		// Six entries: index 0 is reverse and 1..mNumGears are the forward gears, so mNumGears
		// must stay one less than the length.
		mGears = new TGear[]
		{
			//Index 0 is the reverse gear, which shares the first gear setup.
			new TGear(mEnginePower, 2.0f, 1.5f, 1.0f, data.mGear1Sound,
				listenerIndex),
			new TGear(mEnginePower, 2.0f, 1.5f, 1.0f, data.mGear1Sound,
				listenerIndex),
			new TGear(mEnginePower, 2.5f, 1.5f, 0.8f, data.mGear2Sound,
				listenerIndex),
			new TGear(mEnginePower, 3.0f, 1.5f, 0.6f, data.mGear3Sound,
				listenerIndex),
			new TGear(mEnginePower, 3.5f, 1.5f, 0.4f, data.mGear4Sound,
				listenerIndex),
			new TGear(mEnginePower, 4.0f, 1.5f, 0.2f, data.mGear5Sound,
				listenerIndex)
		};

		// Sound starts in gear 1 at 0 RPM; as gear 1, it plays at full volume with no previous
		// gear.
		StartSound();
	}
	////////////////////////////////////////////////////////////////////////////////////
	public int GetCurrentGear()
	{
		return mCurrentGear;
	}
	////////////////////////////////////////////////////////////////////////////////////
	public static int GetNumGears()
	{
		return mNumGears;
	}
	////////////////////////////////////////////////////////////////////////////////////
	public float GetRpm()
	{
		return mRpm;
	}
	////////////////////////////////////////////////////////////////////////////////////
	public bool IsAutomatic()
	{
		return mAuto;
	}
	////////////////////////////////////////////////////////////////////////////////////
	public void Update(TTime elapsed, float throttle, bool turbo, TVector3 carPos, float speed)
	{
		//Ensure throttle is in the valid range
		throttle = CMathUtils.Clamp(throttle, 0.0f, 1.0f);

		//Update again the car position
		mCarPos = carPos;

		//Remember the max speed achieved for this gear.
		mGears[mCurrentGear].mMaxSpeed = CMathUtils.Max(speed, mGears[mCurrentGear].mMaxSpeed);

		//Update RPM first and torque later
		UpdateRpm(elapsed, throttle, turbo);
		// Must follow UpdateRpm, because torque is read from this frame's RPM.
		UpdateTorque(elapsed);

		//Calculate current total torque
		mCurrentAccel = CalcTotalTorque();

		//Update sounds
		UpdateSound(turbo);

		//If box is automatic and turbo is not active, check if we need to shift the gears.
		if(mAuto && !turbo)
		{
			// Shifting comes last so this frame's sound and acceleration use the gear the frame
			// started in.
			UpdateAutoShift(throttle);
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	private void UpdateRpm(TTime elapsed, float throttle, bool turbo)
	{
		//In turbo mode the RPM are set to the max always.
		if(turbo)
		{
			mRpm = 1.0f;
			return;
		}

		//Retrieve current gear rev multipliers in seconds and the elapsed time
		float sec = elapsed.ToFloatSeconds();
		float revUpSec = mGears[mCurrentGear].mRevUpSeconds;
		float revDownSec = mGears[mCurrentGear].mRevDownSeconds;

		//Update current RPM
		if(throttle > 0.0f)
		{
			// RPM is normalised to 0..1. Full throttle on gear 1 reaches the top in 2 s; a 0.5
			// throttle takes 4 s.
			mRpm += throttle * (sec / revUpSec);
		}
		else
		{
			mRpm -= sec / revDownSec;
		}

		//Ensure RPM is within [0, 1].
		mRpm = CMathUtils.Clamp(mRpm, 0.0f, 1.0f);
	}
	////////////////////////////////////////////////////////////////////////////////////
	/*
	 * Updates the torque of the current gear based on the RPM calculated during this
	 * frame. If the user is not using the automatic gear box, we will check if there
	 * are lower gears with less torque than they could have and rebuild their torque.
	 */
	private void UpdateTorque(TTime elapsed)
	{
		//Update current gear torque based on RPM
		mGears[mCurrentGear].mTorque = CMathUtils.Lerp(0.0f, mGears[mCurrentGear].mMaxTorque, mRpm);

		//No automatic gear box and RPMs are on max (flooring the pedal)
		if(!mAuto && mCurrentGear > 1 && mRpm >= 1.0f)
		{
			// Manual drivers holding top RPM above first gear slowly refill the lower gears that
			// feed the summed torque.
			RecoverLowGearsTorque(elapsed);
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	private float CalcTotalTorque()
	{
		float acceleration = 0.0f;
		// Forward torque is the sum of gears 1..current; reverse uses only its own entry.
		if(mCurrentGear > 0)
		{
			for(int i=1; i<=mCurrentGear; i++)
			{
				acceleration += mGears[i].mTorque;
			}
		}
		else
		{
			acceleration = mGears[0].mTorque;
		}

		return acceleration;
	}
	////////////////////////////////////////////////////////////////////////////////////
	private void RecoverLowGearsTorque(TTime elapsed)
	{
		//Get the first gear that has a lower torque than max torque.
		for(int i=1; i<mCurrentGear; ++i)
		{
			if(mGears[i].mTorque < mGears[i].mMaxTorque)
			{
				// Only the lowest gear below its maximum is raised each frame, at that gear's
				// rev-up rate, up to its maximum.
				float rpm = mGears[i].mTorque / mGears[i].mMaxTorque;
				rpm = CMathUtils.Min(rpm + elapsed.ToFloatSeconds() / mGears[i].mRevUpSeconds, 1.0f);
				mGears[i].mTorque = CMathUtils.Lerp(0.0f, mGears[i].mMaxTorque, rpm);
				break;
			}
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	public float GetCurrentAcceleration()
	{
		return mCurrentAccel;
	}
	////////////////////////////////////////////////////////////////////////////////////
	public void ShiftGear(bool up)
	{
		// Neutral gear 0 cannot shift up; reverse is left only through SetReversing. Shifting up
		// resets RPM to 0 and shifting down sets it to 1.
		if(up && mCurrentGear > 0 && mCurrentGear < mNumGears)
		{
			StopSound();
			mCurrentGear++;
			mRpm = 0.0f;
			StartSound();
		}
		else if(!up && mCurrentGear > 1)
		{
			StopSound();
			mCurrentGear--;
			mRpm = 1.0f;
			StartSound();
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	/*
	 * This method shifts gears automatically if the RPM are on limit.
	 */
	private void UpdateAutoShift(float throttle)
	{
		//No neutral in automatic gear box
		if(throttle > 0.0f && mRpm > 0.999f)
		{
			// The RPM limit check uses 0.999, not 1.0, as a tolerance.
			ShiftGear(true);
		}
		else if(throttle <= 0.0f && mRpm < mCrossFadeRpmThreshold 
			&& mCurrentGear > 1)
		{
			ShiftGear(false);
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	public void SetReversing(bool reverse)
	{
		if(reverse && mCurrentGear > 0)
		{
			StopSound();
			mCurrentGear = 0;
			mRpm = 0.0f;
			StartSound();
		}
		else if(!reverse && mCurrentGear == 0)
		{
			StopSound();
			mCurrentGear = 1;
			mRpm = 0.0f;
			StartSound();
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	public void ReduceGearsToMatchSpeed(float speed)
	{
		if(mCurrentGear > 1)
		{
			int lowGearIndex = mCurrentGear - 1;
			float lowGearMaxSpeed = mGears[lowGearIndex].mMaxSpeed;
			float low2GearMaxSpeed = lowGearIndex > 1 
				? mGears[lowGearIndex - 1].mMaxSpeed : 0.0f;

			// Shifts down when speed falls below 40% of the way between the top speeds seen in the
			// two gears below. With 20 and 40, the cut-off is 28.
			if(speed < CMathUtils.Lerp(low2GearMaxSpeed, lowGearMaxSpeed, 0.4f))
			{
				ShiftGear(false);
				// After a speed-forced downshift the RPM is set to 0.8, not the 1.0 ShiftGear
				// leaves.
				mRpm = 0.8f;
			}
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	private float GetGearSoundVolume(int gear, float rpm)
	{
		bool fullVolume = gear <= 1 || rpm > mCrossFadeRpmThreshold;

		if(!fullVolume)
		{
			// Fades the current gear in linearly: at RPM 0.025 it plays at half volume and the
			// previous gear at the other half.
			return rpm / mCrossFadeRpmThreshold;
		}

		return 1.0f;
	}
	////////////////////////////////////////////////////////////////////////////////////
	private void StartSound()
	{
		//Initialize sound with 3D listener
		mCurrentSound = mGears[mCurrentGear].mSound;
		// The previous gear plays at maximum pitch, so an upshift blends from the gear that just
		// topped out.
		mPrevSound = mCurrentGear > 1 ? mGears[mCurrentGear - 1].mSound : null;
		float volume = GetGearSoundVolume(mCurrentGear, mRpm);

		if(mCurrentSound != null)
		{
			mCurrentSound.SetPitch(mRpm * mMaxPitch);
			mCurrentSound.SetVolume(volume);
			mCurrentSound.Play3D(mCarPos);
		}

		if(mPrevSound != null)
		{
			mPrevSound.SetPitch(mMaxPitch);
			mPrevSound.SetVolume(1.0f - volume);
			mPrevSound.Play3D(mCarPos);
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	private void StopSound()
	{
		//Stop sound
		if(mCurrentSound != null)
		{
			mCurrentSound.Pause();
		}
		if(mPrevSound != null)
		{
			mPrevSound.Pause();
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	private void UpdateSound(bool turbo)
	{
		//If both sounds are playing (cross fade in effect), gradually reduce the
		//volume of the upper gear and increase the volume of the last gear.
		//In turbo mode we set both volumes to 0.
		float volume = GetGearSoundVolume(mCurrentGear, mRpm);

		if(mCurrentSound != null)
		{
			mCurrentSound.SetPitch(mRpm * mMaxPitch);
			mCurrentSound.SetVolume(turbo ? 0.0f : volume);
			mCurrentSound.SetPosition(mCarPos);
		}

		if(mPrevSound != null)
		{
			mPrevSound.SetPitch(mMaxPitch);
			mPrevSound.SetVolume(turbo ? 0.0f : (1.0f - volume));
			mPrevSound.SetPosition(mCarPos);
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	public void ReleaseSounds()
	{
		//Release used sounds
		mCurrentSound = null;
		mPrevSound = null;

		for(int i=0; i<mGears.Length; ++i)
		{
			if(mGears[i].mSound != null)
			{
				// Destroying each source through ref clears the stored handle, so a second call
				// skips it.
				CEngine.DestroySoundSource(ref mGears[i].mSound);
			}
		}
	}
	////////////////////////////////////////////////////////////////////////////////////
	public TStateData GetState()
	{
		TStateData data;
		data.mCurrentGear = mCurrentGear;
		data.mRpm = mRpm;
		data.mCarPos = mCarPos;
		return data;
	}
	////////////////////////////////////////////////////////////////////////////////////
	public void SetState(TStateData data)
	{
		mCurrentGear = data.mCurrentGear;
		mRpm = data.mRpm;
		mCarPos = data.mCarPos;
		// A different gear switches the sounds, as a shift does.
		if(mCurrentSound != mGears[mCurrentGear].mSound)
		{
			StopSound();
			StartSound();
		}

		//Re-calculate torque and acceleration after setting the data.
		UpdateTorque(new TTime());
		mCurrentAccel = CalcTotalTorque();
	}
}

////////////////////////////////////////////////////////////////////////////////////////
/// END OF FILE
////////////////////////////////////////////////////////////////////////////////////////
