// Stand-in for XNA 3.1's gamer profiles in Microsoft.Xna.Framework.GamerServices (Gamer,
// SignedInGamer and their events, privileges and presence; MonoGame has no GamerServices
// namespace). The profiles are local and offline: not signed in to Xbox LIVE, with online
// sessions, purchases and communication refused. SignIn and SignOut stand for the console's own
// sign-in and sign-out screens: only the Guide stand-in and tests call them.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum GamerPrivilegeSetting
    {
        Blocked,
        Everyone
    }

    public enum GamerPresenceMode
    {
        AtMenu,
        Multiplayer,
        SinglePlayer
    }

    public class GamerPrivileges
    {
        public GamerPrivilegeSetting AllowCommunication
        {
            get { return GamerPrivilegeSetting.Blocked; }
        }

        public bool AllowOnlineSessions
        {
            get { return false; }
        }

        public bool AllowPurchaseContent
        {
            get { return false; }
        }
    }

    /// <summary>
    /// What the gamer's friends see them doing.
    /// </summary>
    public class GamerPresence
    {
        public GamerPresenceMode PresenceMode { get; set; }
    }

    public abstract class Gamer
    {
        private static SignedInGamerCollection mSignedInGamers = new SignedInGamerCollection();

        public static SignedInGamerCollection SignedInGamers
        {
            get { return mSignedInGamers; }
        }

        public string Gamertag { get; internal set; }
    }

    /// <summary>
    /// The gamers signed in on this machine, one per pad at most.
    /// </summary>
    public class SignedInGamerCollection
    {
        private SignedInGamer[] mGamers = new SignedInGamer[4];

        public SignedInGamer this[PlayerIndex index]
        {
            get { return mGamers[(int)index]; }
        }

        public int Count
        {
            get { return Array.FindAll(mGamers, _gamer => _gamer != null).Length; }
        }

        internal void Add(SignedInGamer gamer)
        {
            mGamers[(int)gamer.PlayerIndex] = gamer;
        }

        internal void Remove(SignedInGamer gamer)
        {
            mGamers[(int)gamer.PlayerIndex] = null;
        }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedInGamer : Gamer
    {
        private GamerPrivileges mPrivileges = new GamerPrivileges();
        private GamerPresence mPresence = new GamerPresence();
        private AvatarDescription mAvatar = AvatarDescription.CreateRandom();

        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        private SignedInGamer(PlayerIndex index)
        {
            PlayerIndex = index;
            Gamertag = "Player" + ((int)index + 1);
        }

        /// <summary>
        /// Signs the local profile in on the given pad and tells the SignedIn handlers.
        /// </summary>
        internal static void SignIn(PlayerIndex index)
        {
            SignedInGamer gamer = new SignedInGamer(index);
            SignedInGamers.Add(gamer);
            if (SignedIn != null)
            {
                SignedIn(null, new SignedInEventArgs(gamer));
            }
        }

        /// <summary>
        /// Signs the profile on the given pad out, if one is signed in, and tells the SignedOut handlers.
        /// </summary>
        internal static void SignOut(PlayerIndex index)
        {
            SignedInGamer gamer = SignedInGamers[index];
            if (gamer == null)
            {
                return;
            }
            SignedInGamers.Remove(gamer);
            if (SignedOut != null)
            {
                SignedOut(null, new SignedOutEventArgs(gamer));
            }
        }

        public PlayerIndex PlayerIndex { get; private set; }

        public bool IsSignedInToLive
        {
            get { return false; }
        }

        public GamerPrivileges Privileges
        {
            get { return mPrivileges; }
        }

        public GamerPresence Presence
        {
            get { return mPresence; }
        }

        public AvatarDescription Avatar
        {
            get { return mAvatar; }
        }
    }
}
