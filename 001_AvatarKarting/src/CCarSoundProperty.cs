/*
 * Manages six 3D sound sources for one car, all created for the given listener from sound names in
 * the car database record and destroyed by Release. Brake, skid, off-road and turbo sounds are
 * meant to be called every frame. They start playback when stopped and otherwise only move the
 * source to the car. Brake, skid and off-road are silenced by volume, while turbo is stopped.
 * Crash sounds start only when not already playing. Each method skips a null source.
 */
using Framework;
using Framework.Audio;
using Framework.Logic;

public class CCarSoundProperty : CProperty
{
    // data members

    private CSource mBrakeSound;
    private CSource mSkidSound;
    private CSource mOffRoadSound;
    private CSource mCarCrashSound;
    private CSource mWallCrashSound;
    private CSource mTurboSound;

    // methods

    public CCarSoundProperty(int id, int listenerIndex, CCarDatabase.TRecord record)
    :
        base(id)
    {
        // The brake source is built from the record's skid sound name.
        mBrakeSound = CEngine.CreateSoundSource(record.mSkidSound, listenerIndex, true);
        mSkidSound = CEngine.CreateSoundSource(record.mSkidSound, listenerIndex, true);
        mOffRoadSound = CEngine.CreateSoundSource(record.mOffRoadSound, listenerIndex, true);
        mCarCrashSound = CEngine.CreateSoundSource(record.mCrashCarSound, listenerIndex, true);
        mWallCrashSound = CEngine.CreateSoundSource(record.mCrashWallSound, listenerIndex, true);
        mTurboSound = CEngine.CreateSoundSource(record.mTurboSound, listenerIndex, true);
    }

    public override void Update(TTime elapsed)
    {
    }

    public void Release()
    {
        // Each source is destroyed only if it is set.
        if (mBrakeSound != null)
        {
            CEngine.DestroySoundSource(ref mBrakeSound);
        }
        if (mSkidSound != null)
        {
            CEngine.DestroySoundSource(ref mSkidSound);
        }
        if (mOffRoadSound != null)
        {
            CEngine.DestroySoundSource(ref mOffRoadSound);
        }
        if (mCarCrashSound != null)
        {
            CEngine.DestroySoundSource(ref mCarCrashSound);
        }
        if (mWallCrashSound != null)
        {
            CEngine.DestroySoundSource(ref mWallCrashSound);
        }
        if (mTurboSound != null)
        {
            CEngine.DestroySoundSource(ref mTurboSound);
        }
    }

    public void PlayBrakeSound(float carSpeed, float brake, bool reversing, TVector3 carPosition)
    {
        if (mBrakeSound != null)
        {
            // Speed is scaled so that 30 or more gives full volume. For example, speed 15 with
            // brake 1 gives volume 0.5. Reversing multiplies the volume by 0, muting the sound
            // while the source keeps its state.
            float maxSpeedFactor = CMathUtils.Clamp(carSpeed / 30.0f, 0.0f, 1.0f);
            float volume = (brake * maxSpeedFactor) * (reversing ? 0 : 1);
            mBrakeSound.SetVolume(volume);
            
            // Playback starts only when the source is stopped. Later calls just track the car, so
            // the sound is not restarted every frame.
            if (mBrakeSound.IsStopped())
            {
                mBrakeSound.Play3D(carPosition);
            }
            else
            {
                mBrakeSound.SetPosition(carPosition);
            }
        }
    }

    public void PlaySkidSound(bool play, TVector3 carPosition)
    {
        if (mSkidSound != null)
        {
            if (play)
            {
                mSkidSound.SetVolume(1.0f);
                if (mSkidSound.IsStopped())
                {
                    mSkidSound.Play3D(carPosition);
                }
                else
                {
                    mSkidSound.SetPosition(carPosition);
                }
            }
            else
            {
                // The sound is muted rather than stopped, so a playing source keeps running
                // silently. The next call with play true only raises the volume and moves the
                // source.
                mSkidSound.SetVolume(0.0f);
            }
        }
    }

    public void PlayWallCrashSound(TVector3 carPosition)
    {
        if (mWallCrashSound != null)
        {
            // A new crash is ignored while the previous one is still playing, so rapid contacts
            // don't restart it.
            if (!mWallCrashSound.IsPlaying())
            {
                mWallCrashSound.Play3D(carPosition);
            }
        }
    }

    public void PlayCarCrashSound(TVector3 carPosition)
    {
        if (mCarCrashSound != null)
        {
            // Same rule as the wall crash, kept separately so car and wall hits can overlap.
            if (!mCarCrashSound.IsPlaying())
            {
                mCarCrashSound.Play3D(carPosition);
            }
        }
    }
    
    public void PlayOffRoadSound(bool play, float carSpeed, TVector3 carPosition)
    {
        if (mOffRoadSound != null)
        {
            if (play)
            {
                // Same scaling as the brake volume. For example, speed 6 gives 0.2 and speed 45
                // clamps to 1.
                float maxSpeedFactor = CMathUtils.Clamp(carSpeed / 30.0f, 0.0f, 1.0f);
                mOffRoadSound.SetVolume(maxSpeedFactor);
                
                if (mOffRoadSound.IsStopped())
                {
                    mOffRoadSound.Play3D(carPosition);
                }
                else
                {
                    mOffRoadSound.SetPosition(carPosition);
                }
            }
            else
            {
                mOffRoadSound.SetVolume(0.0f);
            }
        }
    }

    public void PlayTurboSound(bool play, TVector3 carPosition)
    {
        if (mTurboSound != null)
        {
            if (play)
            {
                mTurboSound.SetVolume(1.0f);
                if (mTurboSound.IsStopped())
                {
                    mTurboSound.Play3D(carPosition);
                }
                else
                {
                    mTurboSound.SetPosition(carPosition);
                }
            }
            else
            {
                // Unlike skid and off-road, turbo is stopped, so the next call with play true
                // starts it again through Play3D.
                mTurboSound.Stop();
            }
        }
    }
}
