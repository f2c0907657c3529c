using System;
using System.Reflection;
using Microsoft.Xna.Framework.Audio;


namespace Framework.Audio
{
    /// <summary>
    /// Sample/object within the scene that makes noise
    /// </summary>
    public class CSource
    {
        /// <summary>
        /// Filters the sound can be heard through
        /// </summary>
        public enum EFilter
        {
            PULSE_MID,      // Band-pass around the middle frequencies
        }

        /// <summary>
        /// The filter set by SetFilter, if any
        /// </summary>
        private EFilter? mFilter;

        /// <summary>
        /// Sound effect buffer
        /// </summary>
        private SoundEffectInstance mSoundInstance;

        /// <summary>
        /// The sample that is played
        /// </summary>
        private CSample mSample;

        /// <summary>
        /// The emitter
        /// </summary>
        private AudioEmitter mEmitter;

        /// <summary>
        /// Listener
        /// </summary>
        private AudioListener[] mListeners;

        /// <summary>
        /// Whether the source is owned by the audio engine
        /// </summary>
        private bool mOwned;

        /// <summary>
        /// Volume level
        /// </summary>
        private float mVolume;

        /// <summary>
        /// Whether to fake 3D-sound by adjusting the panning value instead
        /// </summary>
        private bool mFake3d;

        /// <summary>
        /// Constructor
        /// </summary>
        internal CSource
        (
            CSample sample, 
            bool owned,
            AudioListener listener,
            bool fake3d
        )
        {
            mSoundInstance = null;
            mSample = sample;
            mEmitter = null;
            // The listener is held in a one-element array because SoundEffectInstance.Apply3D
            // takes an array.
            mListeners = new AudioListener[1];
            mListeners[0] = listener;
            mOwned = owned;
            mVolume = 1.0f;
            mFake3d = fake3d;
        }

        private bool IsWithinAudibleDistance()
        {
            // Needs mEmitter to be set, so call it only after SetEmitterParams.
            float dist = (mEmitter.Position - mListeners[0].Position).Length();
            return dist < mSample.GetRadius();
        }

        /// <summary>
        /// Play the source (non-positional)
        /// </summary>
        public void Play()
        {
            if (mSoundInstance == null)
            {
                // The instance is created lazily and reused by every later Play.
                mSoundInstance = mSample.CreateInstance();
                mSoundInstance.IsLooped = mSample.GetLoop();
                ApplyFilter();
            }
            mSoundInstance.Volume = mSample.GetVolume() * mVolume;
            mSoundInstance.Play();
        }

        /// <summary>
        /// Play the source in 3D at a position
        /// </summary>
        public void Play3D(TVector3 position)
        {
            SetEmitterParams(position);
            bool play = true;
            // Non-looping sounds out of range are skipped entirely. Looping sounds start anyway,
            // so they can become audible later.
            if (!mSample.GetLoop())
            {
                play = IsWithinAudibleDistance();
            }
            if (play)
            {
                if (mSoundInstance == null)
                {
                    mSoundInstance = mSample.CreateInstance();
                    mSoundInstance.IsLooped = mSample.GetLoop();
                    ApplyFilter();
                }
                // In fake 3D mode volume is set by Apply3d from distance, so it is not set here.
                if (!mFake3d)
                {
                    mSoundInstance.Volume = mSample.GetVolume() * mVolume;
                }
                Apply3d();
                mSoundInstance.Play();
            }
        }

        /// <summary>
        /// Stop the source
        /// </summary>
        public void Stop()
        {
            if (mSoundInstance != null)
            {
                mSoundInstance.Stop();
            }
        }

        /// <summary>
        /// Pause the source
        /// </summary>
        public void Pause()
        {
            if (mSoundInstance != null)
            {
                mSoundInstance.Pause();
            }
        }

        /// <summary>
        /// Resume the source
        /// </summary>
        public void Resume()
        {
            if (mSoundInstance != null)
            {
                if (!mFake3d)
                {
                    mSoundInstance.Volume = mSample.GetVolume() * mVolume;
                }
                mSoundInstance.Resume();
            }
        }

        /// <summary>
        /// Check if source is being played
        /// </summary>
        public bool IsPlaying()
        {
            return mSoundInstance != null ? mSoundInstance.State == SoundState.Playing : false;
        }

        public bool IsPaused()
        {
            return mSoundInstance != null ? mSoundInstance.State == SoundState.Paused : false;
        }

        public bool IsStopped()
        {
            // A source that has never played counts as stopped.
            return mSoundInstance != null ? mSoundInstance.State == SoundState.Stopped : true;
        }

        /// <summary>
        /// Set the volume level of the source
        /// </summary>
        public void SetVolume(float vol)
        {
            mVolume = CMathUtils.Clamp(vol, 0.0f, 1.0f);
            if (mSoundInstance != null && !mFake3d)
            {
                mSoundInstance.Volume = mSample.GetVolume() * mVolume;
            }
        }

        /// <summary>
        /// Set the pitch of the source
        /// </summary>
        public void SetPitch(float pitch)
        {
            if (mSoundInstance != null)
            {
                // XNA accepts pitch only in -1..1.
                mSoundInstance.Pitch = CMathUtils.Clamp(pitch, -1.0f, 1.0f);
            }
        }

        /// <summary>
        /// Set position of the source
        /// </summary>
        public void SetPosition(TVector3 position)
        {
            SetEmitterParams(position);
        }

        /// <summary>
        /// Set emitter parameters
        /// </summary>
        private void SetEmitterParams(TVector3 position)
        {
            if (mEmitter == null)
            {
                mEmitter = new AudioEmitter();
            }
            // Velocity is the change since the last call, per call rather than per second. On the
            // first call it is measured from the zero position of a new emitter.
            mEmitter.Velocity = position.ToXnaVector3() - mEmitter.Position;
            mEmitter.Position = position.ToXnaVector3();
        }

        /// <summary>
        /// Set the filter the source is heard through
        /// </summary>
        internal void SetFilter(EFilter filter)
        {
            mFilter = filter;
        }

        /// <summary>
        /// XNA's SoundEffectInstance has no public filter; MonoGame's band-pass (XACT's: mode, Q,
        /// frequency) is internal
        /// </summary>
        private void ApplyFilter()
        {
            if (mFilter == EFilter.PULSE_MID)
            {
                Type mode = typeof(SoundEffectInstance).Assembly.GetType("Microsoft.Xna.Framework.Audio.FilterMode");
                MethodInfo setFilter = typeof(SoundEffectInstance).GetMethod("PlatformSetFilter", BindingFlags.Instance | BindingFlags.NonPublic);
                setFilter.Invoke(mSoundInstance, new object[] { Enum.Parse(mode, "BandPass"), 1.0f, 1000.0f });
            }
        }

        ///<summary>
        /// Check if this is a 3D-source
        /// </summary>
        public bool Is3D()
        {
            return mEmitter != null;
        }

        ///<summary>
        /// Check if this source is owned by the audio engine
        /// </summary>
        internal bool IsOwned()
        {
            return mOwned;
        }

        /// <summary>
        /// Update the 3D parameters of the source
        /// </summary>
        internal void Update3D()
        {
            if (mSoundInstance != null)
            {
                Apply3d();
            }
        }

        private void Apply3d()
        {
            if (mFake3d)
            {
                TVector3 delta = new TVector3(mEmitter.Position - mListeners[0].Position);
                float dist = delta.Length();
                float threshold = mSample.GetRadius();
                if (dist < threshold)
                {
                    // Volume falls linearly to zero at the sample radius. For example, a distance
                    // of 5 with radius 20 gives 0.75.
                    float blend = 1.0f - CMathUtils.Clamp(dist / threshold, 0.0f, 1.0f);
                    mSoundInstance.Volume = mSample.GetVolume() * mVolume * blend;
                    
                    TVector3 listenerDir = new TVector3(mListeners[0].Forward);
                    float dir = TAngle.GetShortestDistance(listenerDir.GetAngleXZ(), delta.GetAngleXZ()).ToDegrees(false);
                    // Pan is the sine of the angle between the listener's forward direction and
                    // the source in the XZ plane, so sounds to the side pan fully.
                    float pan = CMathUtils.Sin(CMathUtils.Deg2Rad(-dir));
                    mSoundInstance.Pan = CMathUtils.Clamp(pan, -1.0f, 1.0f);
                }
                else
                {
                    mSoundInstance.Volume = 0.0f;
                }
            }
            else
            {
                mSoundInstance.Apply3D(mListeners, mEmitter);
            }
        }
    }
}
