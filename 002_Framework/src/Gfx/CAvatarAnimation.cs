using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Framework.Gfx {

	/// <summary>
	/// The animation an avatar plays: a built-in preset, standing at first. Bones can be cached at
	/// fixed times, so setting one of those times reads them back instead of sampling the
	/// animation again.
	/// </summary>
	internal class CAvatarAnimation {

		AvatarAnimation mDefault;
		CDictionary<int, Matrix[]> mCache;
		Matrix[] mCachedBones;

		internal CAvatarAnimation() {
			mDefault = new AvatarAnimation(AvatarAnimationPreset.Stand0);
			mCache = new CDictionary<int, Matrix[]>();
			mCachedBones = null;
		}

		internal IList<Matrix> GetBones() {
			return mCachedBones != null ? mCachedBones : mDefault.BoneTransforms;
		}

		internal AvatarExpression GetExpression() { return mDefault.Expression; }

		internal void Update(TTime delta, bool loop) {
			mDefault.Update(delta.ToTimeSpan(), loop);
			mCachedBones = null;
		}

		internal void SetTime(TTime time) {
			mDefault.CurrentPosition = time.ToTimeSpan();
			if(!mCache.Get(time.ToMilliseconds(), out mCachedBones)) {
				mCachedBones = null;
			}
		}

		internal void PlayDefault(AvatarAnimationPreset preset) {
			mDefault = new AvatarAnimation(preset);
			mCachedBones = null;
		}

		// Custom clips were made by the game's own content processor, which this platform has
		// not got: there is no clip to load, so the preset goes on playing.

		internal void PlayCustom(string name) {}
		internal void RemoveCustom() {}

		/// <summary>
		/// The bones from start to end (inclusive) every interval, of the animation playing now.
		/// </summary>
		internal void CacheKeyFrames(TTime start, TTime end, TTime interval) {
			AvatarAnimation anim = mDefault;
			System.TimeSpan position = anim.CurrentPosition;
			for(TTime time = start; time <= end; time += interval) {
				anim.CurrentPosition = time.ToTimeSpan();
				Matrix[] bones = new Matrix[anim.BoneTransforms.Count];
				anim.BoneTransforms.CopyTo(bones, 0);
				mCache.Remove(time.ToMilliseconds());
				mCache.Add(time.ToMilliseconds(), bones);
			}
			anim.CurrentPosition = position;
		}

		internal void ClearCache() {
			mCache.Clear();
			mCachedBones = null;
		}
	}

}
