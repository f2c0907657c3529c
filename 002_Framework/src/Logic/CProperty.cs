/*
 * Id-tagged logic unit that starts enabled and has an overridable per-tick Update, empty here.
 */
using Microsoft.Xna.Framework;

namespace Framework.Logic {
	public class CProperty {

		int mId;
		bool mEnabled;

		public CProperty(int id) {
			mId = id;
			mEnabled = true;
		}

		public int GetId() { return mId; }

		public void Enable() { mEnabled = true; }
		public void Disable() { mEnabled = false; }
		public bool IsEnabled() { return mEnabled; }

		public virtual void Update(TTime elapsed) {}

	}

}
