/*
 * Static audio front end: Init sets up the tracked source list, the listeners and the global
 * SoundEffect settings, and LoadSampleDictionary reads the named samples that every play or create
 * call looks up. Each played or created sound is wrapped in a CSource tied to one listener and
 * kept in mSources. UpdateSources, called once per update, refreshes playing 3D sources and drops
 * stopped sources that nobody owns. Init must run first, then LoadSampleDictionary before any
 * PlaySound or CreateSoundSource call, because those dereference the dictionary directly.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;

namespace Framework.Audio {
	
	public static class CEngine {

		static CSampleDictionary mSamples = null;
		static CArray<CSource> mSources = null;
		static ContentManager mContent = null;
		static CArray<AudioListener> mListeners = null;
		/// <summary>
		/// Gates ResumeAllSounds; Init sets it to true and AllowResume changes it.
		/// </summary>
		static bool mAllowResume = false;
		static int mUpdateCounter = 0;
		
		public static void Init(ContentManager content, int numListeners, float distanceScale) {
			// Each Init drops the loaded samples, so LoadSampleDictionary has to be called again
			// afterwards before sounds can play.
			mSamples = null;
			mSources = new CArray<CSource>();
			mContent = content;

			// init listeners
			numListeners = CMathUtils.Clamp(numListeners, 1, 10);
			mListeners = new CArray<AudioListener>();
			mAllowResume = true;
			mUpdateCounter = 0;
			// After the clamp at least one listener exists, which is what lets the index clamps
			// below use Size() - 1 as the upper bound.
			for(int i = 0; i < numListeners; ++i) mListeners.Add(new AudioListener());

			// apply the settings
			SoundEffect.DistanceScale = distanceScale;
			// Doppler scale is fixed here, and master volume goes back to full on every Init.
			SoundEffect.DopplerScale = 50.0f;
			SoundEffect.MasterVolume = 1.0f;

		}

		// ---------------

		public static void SetMasterVolume(float vol) {
			SoundEffect.MasterVolume = CMathUtils.Clamp(vol, 0.0f, 1.0f);
		}

		public static void LoadSampleDictionary(string fileName) {
			mSamples = new CSampleDictionary(fileName, mContent);
			mSamples.Read();
		}

		// ---------------

		public static void PlaySound(string sampleName) {
			CSample sample = mSamples.GetSample(sampleName);
			if(sample != null) sample.Play();
		}

		/// <summary>
		/// The source is created with the owned flag false, so UpdateSources removes it from the
		/// list on its own once it has stopped.
		/// </summary>
		public static void PlaySound3D(string sampleName, TVector3 position, int listenerIndex, bool fake3d) {
			CSample sample = mSamples.GetSample(sampleName);
			if(sample != null) {
				// An out-of-range index is pulled to the nearest valid listener instead of
				// rejected, e.g. index 5 with 2 listeners becomes 1.
				listenerIndex = CMathUtils.Clamp(listenerIndex, 0, mListeners.Size() - 1); // fix listener index
				CSource source = new CSource(sample, false, mListeners.Get(listenerIndex), fake3d);
				mSources.Add(source);
				source.Play3D(position);
			}
		}

		// ---------------

		public static CSource CreateSoundSource(string sampleName, int listenerIndex, bool fake3d) {
			// Owned sources stay in mSources until DestroySoundSource; an unknown sample name
			// yields null.
			CSample sample = mSamples.GetSample(sampleName);
			if(sample != null) {
				listenerIndex = CMathUtils.Clamp(listenerIndex, 0, mListeners.Size() - 1); // fix listener index
				CSource source = new CSource(sample, true, mListeners.Get(listenerIndex), fake3d);				
				mSources.Add(source);
				return source;
			}
			return null;
		}

		// A filtered source, heard by the first listener.
		public static CSource CreateSoundSource(string sampleName, CSource.EFilter filter, bool fake3d) {
			CSource source = CreateSoundSource(sampleName, 0, fake3d);
			if(source != null) source.SetFilter(filter);
			return source;
		}

		/// <summary>
		/// The ref parameter lets the caller's variable be nulled after the source is stopped and
		/// untracked.
		/// </summary>
		public static void DestroySoundSource(ref CSource source) {
			if(!source.IsStopped()) source.Stop();
			mSources.Remove(source);
			source = null;
		}

		// ---------------

		public static void UpdateListener(int index, TVector3 pos, TVector3 dir) {
			if(index >= 0 && index < mListeners.Size()) {
				// The direction is flattened onto the horizontal plane before normalizing, e.g.
				// (1, 1, 0) becomes (1, 0, 0).
				dir.mY = 0;
				dir.Normalize();
				AudioListener l = mListeners.Get(index);
				// Velocity is the displacement since the previous call, not scaled by time, and it
				// must be taken before Position is overwritten.
				l.Velocity = pos.ToXnaVector3() - l.Position;
				l.Position = pos.ToXnaVector3();
				l.Forward = dir.ToXnaVector3();
			}
		}

		public static TVector3 GetListenerPosition(int index) {
			// An invalid index returns a default-constructed vector.
			TVector3 pos = new TVector3();
			if(index >= 0 && index < mListeners.Size()) {
				pos = new TVector3(mListeners.Get(index).Position);
			}
			return pos;
		}

		public static void UpdateSources(TTime elapsed) {
			mUpdateCounter++;
			
			int i = 0;
			// The index only advances when nothing was removed, because RemoveAt shifts the next
			// source into slot i.
			while(i < mSources.Size()) {
				CSource source = mSources.Get(i);

				// update position
				if(source.Is3D() && source.IsPlaying()) source.Update3D();

				// remove unused source
				if(!source.IsOwned() && source.IsStopped()) {
					mSources.RemoveAt(i);
				}
				else {
					i++;
				}
			}
		}

		// ---------------

		public static void PauseAllSounds() {
			for(int i = 0; i < mSources.Size(); ++i) {
				CSource s = mSources.Get(i);
				if(s.IsPlaying()) s.Pause();
			}
		}

		public static void ResumeAllSounds() {
			if(mAllowResume) {
				for(int i = 0; i < mSources.Size(); ++i) {
					CSource s = mSources.Get(i);
					// Only paused sources resume, so sources stopped or never started stay as they
					// are.
					if(s.IsPaused()) s.Resume();
				}
			}
		}

		public static void AllowResume(bool allow) { mAllowResume = allow; }
		
		// ---------------

		public static void SetGroupVolume(string name, float volume) {
			// Before a dictionary is loaded, group volume changes are ignored.
			if(mSamples != null) mSamples.SetGroupVolume(name, volume);
		}

	}

}
