using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

namespace Framework.Online {
	/// <summary>
	/// Summary of one found session; a default instance has zero players and so is not valid.
	/// </summary>
	public struct TSessionInfo {
		public string mName;
		public int mMaxPlayers;
		public int mCurrentPlayers;
		public TTime mPing;
		public bool mInLobby;

		public bool IsValid() { return mCurrentPlayers > 0 && mMaxPlayers > 0; }
	}

	public class CSessionFinder {

		AvailableNetworkSessionCollection mAvailableSessions;

		IAsyncResult mFindSessionResult;

		internal CSessionFinder() {
			mAvailableSessions = null;
			mFindSessionResult = null;
		}

		/// <summary>
		/// Any running search is finished and its results disposed before a new one starts.
		/// </summary>
		internal void BeginSearch(NetworkSessionType sessionType, int maxLocalPlayers, CSession.EPurpose purpose) {
			DiscardCurrentSearch();

			NetworkSessionProperties properties = new NetworkSessionProperties();
			// Property 0 left null so the search matches sessions whether in lobby or in game;
			// property 1 filters by purpose.
			properties[0] = null; // 0 is for Is in Lobby (technically ~Is in Game)
			properties[1] = (int)purpose;

			try {
				Trace.WriteLine(String.Format("BeginFind, purpose {0}", purpose.ToString()));
				mFindSessionResult = NetworkSession.BeginFind(sessionType, maxLocalPlayers, properties, null, null);
			}
			catch(Exception ex) {
				mFindSessionResult = null;
				Trace.WriteLine(String.Format("*** BeginFind: {0}", ex.Message));
			}
		}

		// is search completed and does it contain valid ping at the same time
		internal bool SearchCompleted() {
			// Returns true only once results exist and every session has a ping, or when no search
			// is pending; collecting results returns false for that call.
			bool valid = false;

			// if we already have sessions returned, end this search
			if(mAvailableSessions != null) {
				valid = IsPingAvailable();
			}
			// if the find session has been lost (possible disconnection), return as valid
			else if(mFindSessionResult == null) {
				valid = true;
			}
			else if(mFindSessionResult.IsCompleted) {					
				try {
					Trace.WriteLine("EndFind");
					mAvailableSessions = NetworkSession.EndFind(mFindSessionResult);						
				}
				catch(Exception ex) {
					mAvailableSessions = null;
					Trace.WriteLine(String.Format("*** EndFind: {0}", ex.Message));
				}
				// clear the internal list as it is no longer needed
				mFindSessionResult = null;
			}

			return valid;
		}

		public void DiscardCurrentSearch() {
			// if we have any asynchronous session to find, end searching
			if(mFindSessionResult != null) {
				// wait for the pending search to finish before ending it
				if(!mFindSessionResult.IsCompleted) {
					// Blocks the caller until the search finishes, since EndFind needs a completed
					// result.
					mFindSessionResult.AsyncWaitHandle.WaitOne();
				}
																										
				try {
					Trace.WriteLine("EndFind");
					mAvailableSessions = NetworkSession.EndFind(mFindSessionResult);						
				}
				catch(Exception ex) {
					mAvailableSessions = null;
					Trace.WriteLine(String.Format("*** EndFind: {0}", ex.Message));
				}
				

				// clear the internal list as it is no longer needed
				mFindSessionResult = null;
			}

			// Dispose the object when we are done with it
			if(mAvailableSessions != null && !mAvailableSessions.IsDisposed) {
				mAvailableSessions.Dispose();
			}
			mAvailableSessions = null;
		}
				
		public int GetSessionCount() { return mAvailableSessions != null ? mAvailableSessions.Count : 0; }

		internal AvailableNetworkSession GetSession(int index) { return (mAvailableSessions != null && index >= 0 && index < GetSessionCount()) ? mAvailableSessions[index] : null; }

		public TSessionInfo GetSessionInfo(int index) {
			TSessionInfo info = new TSessionInfo();
			
			AvailableNetworkSession session = GetSession(index);
			if(session != null) {
				info.mName = session.HostGamertag;
				info.mCurrentPlayers = session.CurrentGamerCount;
				// Capacity counts only public slots beside current players.
				info.mMaxPlayers = session.CurrentGamerCount + session.OpenPublicGamerSlots;
				info.mPing = new TTime(session.QualityOfService.AverageRoundtripTime);				
				info.mInLobby = (session.SessionProperties[0] == 1) ? true : false;
			}

			return info;
		}

		bool IsPingAvailable() {
			bool available = true;
		
			// Stops at the first session whose quality-of-service data is not ready yet.
			for(int sessionCount = mAvailableSessions.Count, sessionIndex = 0; (sessionIndex < sessionCount) && (available != false); sessionIndex++) {
				AvailableNetworkSession session = mAvailableSessions[sessionIndex];

				if(session != null) {
					// one of the session does not have "QoS" available (does not have valid ping) 
					// in that case we still need to wait
					available = session.QualityOfService.IsAvailable;
				}					
			}
			return available; 
		}
		
		/// <summary>
		/// Returns the first session with a free slot, or -1 when none.
		/// </summary>
		public int GetJoinableSessionIndex() {
			int index = -1;
			for(int sessionCount = GetSessionCount(), sessionIndex = 0; (sessionIndex < sessionCount) && (index < 0); sessionIndex++) {
				TSessionInfo info = GetSessionInfo(sessionIndex);
				if(info.IsValid() && info.mCurrentPlayers < info.mMaxPlayers) {
					index = sessionIndex;
				}
			}
			return index;
		}

	}

}
