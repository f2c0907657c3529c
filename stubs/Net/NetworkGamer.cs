// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Net.NetworkGamer, LocalNetworkGamer and
// GamerCollection: the gamers of a NetworkSession. A local gamer's data goes out through its
// session; what arrives for it waits in its queue until ReceiveData (held back by the session's
// SimulatedLatency).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.Net
{
    public class NetworkGamer
    {
        internal readonly NetworkSession mSession;
        internal bool mReady;
        // On the host, the connection to a remote gamer
        internal Link mLink;

        internal NetworkGamer(NetworkSession session, byte id, string gamertag)
        {
            mSession = session;
            Id = id;
            Gamertag = gamertag;
        }

        public string Gamertag { get; private set; }
        public byte Id { get; private set; }
        public object Tag { get; set; }
        public TimeSpan RoundtripTime { get; internal set; }

        public bool IsLocal
        {
            get { return this is LocalNetworkGamer; }
        }

        public bool IsReady
        {
            get { return mReady; }
        }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        struct TPacket
        {
            public NetworkGamer mSender;
            public byte[] mData;
            public DateTime mDue;
        }

        readonly Queue<TPacket> mInbox = new Queue<TPacket>();

        internal LocalNetworkGamer(NetworkSession session, byte id, string gamertag) : base(session, id, gamertag)
        {
        }

        public new bool IsReady
        {
            get { return mReady; }
            set
            {
                mReady = value;
                mSession.SendReady(this);
            }
        }

        public bool IsDataAvailable
        {
            get { return mInbox.Count > 0 && mInbox.Peek().mDue <= DateTime.Now; }
        }

        /// <summary>Sends to every gamer in the session, this one included.</summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            mSession.Send(this, data.TakeData(), options, null);
        }

        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            mSession.Send(this, data.TakeData(), options, recipient);
        }

        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            TPacket packet = mInbox.Dequeue();
            data.Load(packet.mData);
            sender = packet.mSender;
            return packet.mData.Length;
        }

        public GotMessageEventArgs ReceiveData()
        {
            TPacket packet = mInbox.Dequeue();
            return new GotMessageEventArgs(packet.mData);
        }

        internal void Deliver(NetworkGamer sender, byte[] data)
        {
            TPacket packet;
            packet.mSender = sender;
            packet.mData = data;
            packet.mDue = DateTime.Now + mSession.SimulatedLatency;
            mInbox.Enqueue(packet);
        }
    }

    /// <summary>A read-only view of one of the session's gamer lists.</summary>
    public class GamerCollection<T> : ReadOnlyCollection<T> where T : NetworkGamer
    {
        internal GamerCollection(IList<T> gamers) : base(gamers)
        {
        }
    }
}
