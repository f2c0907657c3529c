// Stand-in for the small types of XNA 3.1's Microsoft.Xna.Framework.Net (MonoGame has no Net
// namespace): session types and states, send options, the session's event arguments, and
// GotMessageEventArgs, the name Framework.Online.CSimpleOnlineComponent uses for a received message.
using System;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType
    {
        SystemLink,
        // Xbox LIVE: needs a gamer signed in to LIVE
        PlayerMatch,
    }

    public enum NetworkSessionState
    {
        Lobby,
        Playing,
        Ended,
    }

    [Flags]
    public enum SendDataOptions
    {
        None = 0,
        Reliable = 1,
        InOrder = 2,
        ReliableInOrder = Reliable | InOrder,
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        internal GamerJoinedEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        internal GamerLeftEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class GameStartedEventArgs : EventArgs
    {
    }

    public class GameEndedEventArgs : EventArgs
    {
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
    }

    // Raised by the Guide for an accepted Xbox LIVE invitation, which this machine never gets.
    public class InviteAcceptedEventArgs : EventArgs
    {
        public bool IsCurrentSession { get; internal set; }
    }

    /// <summary>A received packet as LocalNetworkGamer.ReceiveData() returns it.</summary>
    public class GotMessageEventArgs : EventArgs
    {
        internal GotMessageEventArgs(byte[] message) { Message = message; }
        public byte[] Message { get; private set; }
    }
}
