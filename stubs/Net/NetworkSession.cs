// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Net.NetworkSession (MonoGame has no Net
// namespace): System Link sessions between game processes on this machine, over 127.0.0.1.
// The host listens on the first free TCP port of eight, from the port the environment variable
// AVATARKARTING_NET_PORT names (31400 when unset); a search asks each of those ports for its
// session. Guests are connected to the host only, which relays their data, readiness, joins and
// leaves; the host starts and ends the game. Events are raised from Update, on the game's thread.
// Xbox LIVE session types need a gamer signed in to LIVE, which the sign-in stand-in never has:
// they throw GamerPrivilegeException, as XNA does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public class NetworkSession : IDisposable
    {
        const int PORT_COUNT = 8;

        struct TFrame
        {
            public Link mLink;
            public FrameKind mKind;
            public byte[] mBody;
        }

        readonly NetworkSessionType mType;
        readonly int mMaxGamers;
        readonly int mPrivateSlots;
        readonly string mHostGamertag;
        byte mHostId;
        NetworkSessionState mState = NetworkSessionState.Lobby;
        NetworkSessionProperties mProperties;
        bool mDisposed;

        // Host: the listening socket. Guest: the connection to the host.
        TcpListener mListener;
        Link mHostLink;

        readonly List<NetworkGamer> mAllGamers = new List<NetworkGamer>();
        readonly List<LocalNetworkGamer> mLocalGamers = new List<LocalNetworkGamer>();
        readonly List<NetworkGamer> mRemoteGamers = new List<NetworkGamer>();

        // Events for the next Update, and frames from the connections' threads
        readonly Queue<Action> mPending = new Queue<Action>();
        readonly ConcurrentQueue<TFrame> mIncoming = new ConcurrentQueue<TFrame>();

        readonly Random mRandom = new Random();
        long mBytesSent;
        long mBytesReceived;
        /// <summary>
        /// Only a guest measures a round trip, and only to the host. On a host, every remote
        /// gamer's RoundtripTime stays zero, unlike XNA, which reports it for each remote gamer.
        /// </summary>
        long mRoundtripTicks;
        DateTime mSampleTime = DateTime.Now;
        DateTime mPingTime = DateTime.Now;

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;
        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted;

        NetworkSession(NetworkSessionType type, int maxGamers, int privateSlots, string hostGamertag, NetworkSessionProperties properties)
        {
            mType = type;
            mMaxGamers = maxGamers;
            mPrivateSlots = privateSlots;
            mHostGamertag = hostGamertag;
            mProperties = properties;
            AllGamers = new GamerCollection<NetworkGamer>(mAllGamers);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(mLocalGamers);
            RemoteGamers = new GamerCollection<NetworkGamer>(mRemoteGamers);
        }

        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; private set; }
        public NetworkSessionProperties SessionProperties { get { return mProperties; } }
        public NetworkSessionState SessionState { get { return mState; } }
        public bool IsHost { get { return mHostLink == null; } }
        public NetworkGamer Host { get { return FindGamerById(mHostId); } }
        /// <summary>
        /// Stored but never read. When the host leaves, each guest's session simply ends (see
        /// GuestReceive), unlike XNA, which moves the host role to another machine when this is
        /// set.
        /// </summary>
        public bool AllowHostMigration { get; set; }
        public bool AllowJoinInProgress { get; set; }
        public TimeSpan SimulatedLatency { get; set; }
        public float SimulatedPacketLoss { get; set; }
        public int BytesPerSecondSent { get; private set; }
        public int BytesPerSecondReceived { get; private set; }

        public bool IsEveryoneReady
        {
            get { return mAllGamers.TrueForAll(gamer => gamer.IsReady); }
        }

        public NetworkGamer FindGamerById(byte gamerId)
        {
            return mAllGamers.Find(gamer => gamer.Id == gamerId);
        }

        //--------------------------------------------------------------/
        // Create, find and join
        //--------------------------------------------------------------/
        static int FirstPort()
        {
            int port;
            return int.TryParse(Environment.GetEnvironmentVariable("AVATARKARTING_NET_PORT"), out port) ? port : 31400;
        }

        // The first signed-in gamer plays; a LIVE session type also needs that gamer on LIVE.
        static SignedInGamer SignedIn(NetworkSessionType sessionType)
        {
            SignedInGamer gamer = null;
            for (PlayerIndex index = PlayerIndex.One; index <= PlayerIndex.Four && gamer == null; index++)
            {
                gamer = Gamer.SignedInGamers[index];
            }
            if (sessionType != NetworkSessionType.SystemLink && (gamer == null || !gamer.IsSignedInToLive || !gamer.Privileges.AllowOnlineSessions))
            {
                throw new GamerPrivilegeException();
            }
            if (gamer == null)
            {
                throw new InvalidOperationException("A network session needs a signed-in gamer.");
            }
            return gamer;
        }

        /// <summary>
        /// maxLocalGamers is ignored here, and only the first signed-in gamer joins as a local
        /// gamer. XNA instead adds this machine's signed-in gamers, up to that count, as local
        /// gamers.
        /// </summary>
        public static NetworkSession Create(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            SignedInGamer signedIn = SignedIn(sessionType);
            NetworkSessionProperties properties = new NetworkSessionProperties();
            for (int i = 0; i < 8; i++)
            {
                properties[i] = sessionProperties != null ? sessionProperties[i] : null;
            }
            NetworkSession session = new NetworkSession(sessionType, maxGamers, privateGamerSlots, signedIn.Gamertag, properties);
            for (int port = FirstPort(); port < FirstPort() + PORT_COUNT && session.mListener == null; port++)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                    session.mListener = listener;
                }
                catch (SocketException)
                {
                }
            }
            if (session.mListener == null)
            {
                throw new InvalidOperationException("No free System Link port from " + FirstPort());
            }
            Thread accept = new Thread(session.Accept);
            accept.IsBackground = true;
            accept.Start();

            session.AddGamer(new LocalNetworkGamer(session, session.mHostId, signedIn.Gamertag), false);
            return session;
        }

        public static IAsyncResult BeginCreate(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties, AsyncCallback callback, object asyncState)
        {
            return Begin(() => Create(sessionType, maxLocalGamers, maxGamers, privateGamerSlots, sessionProperties), callback, asyncState);
        }

        public static NetworkSession EndCreate(IAsyncResult result)
        {
            return ((Task<NetworkSession>)result).GetAwaiter().GetResult();
        }

        /// <summary>Asks every port of the range for its session; keeps those of the type, with room and matching properties.</summary>
        public static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties)
        {
            SignedIn(sessionType);
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            for (int port = FirstPort(); port < FirstPort() + PORT_COUNT; port++)
            {
                AvailableNetworkSession session = Query(port);
                if (session != null && session.mType == sessionType && session.OpenPublicGamerSlots >= maxLocalGamers && session.SessionProperties.Matches(searchProperties))
                {
                    found.Add(session);
                }
            }
            return new AvailableNetworkSessionCollection(found);
        }

        // A port with no host, or with anything else listening, has no session.
        static AvailableNetworkSession Query(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(IPAddress.Loopback, port).Wait(1000)) return null;
                    client.ReceiveTimeout = 1000;
                    Link link = new Link(client, null);
                    Stopwatch roundtrip = Stopwatch.StartNew();
                    link.Send(FrameKind.QUERY, new byte[0]);
                    FrameKind kind;
                    byte[] body;
                    if (!link.Receive(out kind, out body) || kind != FrameKind.INFO) return null;
                    return new AvailableNetworkSession(port, roundtrip.Elapsed, new BinaryReader(new MemoryStream(body)));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static IAsyncResult BeginFind(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            return Begin(() => Find(sessionType, maxLocalGamers, searchProperties), callback, asyncState);
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            return ((Task<AvailableNetworkSessionCollection>)result).GetAwaiter().GetResult();
        }

        /// <summary>Connects to the host, which answers with this gamer's id, the session and its gamers, or refuses.</summary>
        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            SignedInGamer signedIn = SignedIn(availableSession.mType);
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, availableSession.mPort);
            client.ReceiveTimeout = 10000;
            NetworkSession session = new NetworkSession(availableSession.mType, 0, 0, availableSession.HostGamertag, null);
            Link link = new Link(client, session);
            link.Send(FrameKind.JOIN, Link.Body(w => w.Write(signedIn.Gamertag)));
            FrameKind kind;
            byte[] body;
            if (!link.Receive(out kind, out body) || kind != FrameKind.ACCEPT)
            {
                link.Close();
                throw new InvalidOperationException("The session is full, has ended or does not allow joining now.");
            }
            client.ReceiveTimeout = 0;

            BinaryReader reader = new BinaryReader(new MemoryStream(body));
            byte localId = reader.ReadByte();
            session.mHostId = reader.ReadByte();
            session.mState = (NetworkSessionState)reader.ReadByte();
            session.mProperties = NetworkSessionProperties.Read(reader);
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                NetworkGamer gamer = new NetworkGamer(session, reader.ReadByte(), reader.ReadString());
                gamer.mReady = reader.ReadBoolean();
                session.AddGamer(gamer, false);
            }
            session.AddGamer(new LocalNetworkGamer(session, localId, signedIn.Gamertag), false);
            session.mHostLink = link;
            link.Start();
            return session;
        }

        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            return Begin(() => Join(availableSession), callback, asyncState);
        }

        public static NetworkSession EndJoin(IAsyncResult result)
        {
            return ((Task<NetworkSession>)result).GetAwaiter().GetResult();
        }

        /// <summary>Invitations come through Xbox LIVE, so there is never one to join here.</summary>
        public static NetworkSession JoinInvited(int maxLocalGamers)
        {
            SignedIn(NetworkSessionType.PlayerMatch);
            throw new InvalidOperationException("No invitation has been accepted.");
        }

        // The task is the IAsyncResult: its wait handle is set when the work ends.
        static IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object asyncState)
        {
            Task<T> task = Task.Factory.StartNew(state => work(), asyncState, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            if (callback != null) task.ContinueWith(done => callback(done));
            return task;
        }

        //--------------------------------------------------------------/
        // The running session
        //--------------------------------------------------------------/
        void Accept()
        {
            try
            {
                while (true)
                {
                    new Link(mListener.AcceptTcpClient(), this).Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // What a search learns of this session (read by AvailableNetworkSession).
        byte[] Describe()
        {
            return Link.Body(w =>
            {
                w.Write((byte)mType);
                w.Write(mHostGamertag);
                w.Write(mAllGamers.Count);
                w.Write(Math.Max(0, mMaxGamers - mPrivateSlots - mAllGamers.Count));
                mProperties.Write(w);
            });
        }

        // On a connection's thread: searches and pings are answered at once and a ping's answer timed;
        // the rest waits for Update.
        internal void OnFrame(Link link, FrameKind kind, byte[] body)
        {
            if (kind == FrameKind.QUERY)
            {
                link.Send(FrameKind.INFO, Describe());
                link.Close();
            }
            else if (kind == FrameKind.PING)
            {
                link.Send(FrameKind.PONG, body);
            }
            else if (kind == FrameKind.PONG)
            {
                long elapsed = Stopwatch.GetTimestamp() - BitConverter.ToInt64(body, 0);
                Interlocked.Exchange(ref mRoundtripTicks, (long)(elapsed * (double)TimeSpan.TicksPerSecond / Stopwatch.Frequency));
            }
            else
            {
                TFrame frame;
                frame.mLink = link;
                frame.mKind = kind;
                frame.mBody = body;
                mIncoming.Enqueue(frame);
            }
        }

        internal void CountSent(int bytes)
        {
            Interlocked.Add(ref mBytesSent, bytes);
        }

        internal void CountReceived(int bytes)
        {
            Interlocked.Add(ref mBytesReceived, bytes);
        }

        /// <summary>Raises the events and takes in the data that arrived since the last call.</summary>
        public void Update()
        {
            while (mPending.Count > 0 && !mDisposed)
            {
                mPending.Dequeue()();
            }
            TFrame frame;
            while (!mDisposed && mIncoming.TryDequeue(out frame))
            {
                if (IsHost) HostReceive(frame);
                else GuestReceive(frame);
            }
            if (mDisposed) return;

            DateTime now = DateTime.Now;
            if (mHostLink != null)
            {
                // A guest times a ping to the host once a second.
                Host.RoundtripTime = new TimeSpan(Interlocked.Read(ref mRoundtripTicks));
                if (now >= mPingTime)
                {
                    mPingTime = now.AddSeconds(1);
                    mHostLink.Send(FrameKind.PING, BitConverter.GetBytes(Stopwatch.GetTimestamp()));
                }
            }
            if (now >= mSampleTime.AddSeconds(1))
            {
                double seconds = (now - mSampleTime).TotalSeconds;
                mSampleTime = now;
                BytesPerSecondSent = (int)(Interlocked.Exchange(ref mBytesSent, 0) / seconds);
                BytesPerSecondReceived = (int)(Interlocked.Exchange(ref mBytesReceived, 0) / seconds);
            }
        }

        void HostReceive(TFrame frame)
        {
            NetworkGamer from = mRemoteGamers.Find(gamer => gamer.mLink == frame.mLink);
            BinaryReader reader = frame.mBody != null ? new BinaryReader(new MemoryStream(frame.mBody)) : null;
            switch (frame.mKind)
            {
                case FrameKind.JOIN:
                    if (mAllGamers.Count >= mMaxGamers - mPrivateSlots || (mState == NetworkSessionState.Playing && !AllowJoinInProgress))
                    {
                        frame.mLink.Send(FrameKind.REFUSE, new byte[0]);
                        frame.mLink.Close();
                        break;
                    }
                    NetworkGamer joined = new NetworkGamer(this, FreeId(), reader.ReadString());
                    joined.mLink = frame.mLink;
                    frame.mLink.Send(FrameKind.ACCEPT, Link.Body(w =>
                    {
                        w.Write(joined.Id);
                        w.Write(mHostId);
                        w.Write((byte)mState);
                        mProperties.Write(w);
                        w.Write(mAllGamers.Count);
                        foreach (NetworkGamer gamer in mAllGamers)
                        {
                            w.Write(gamer.Id);
                            w.Write(gamer.Gamertag);
                            w.Write(gamer.IsReady);
                        }
                    }));
                    SendToGuests(FrameKind.JOINED, Link.Body(w => { w.Write(joined.Id); w.Write(joined.Gamertag); }), joined);
                    AddGamer(joined, true);
                    break;
                case FrameKind.READY:
                    if (from == null) break;
                    from.mReady = reader.ReadBoolean();
                    SendToGuests(FrameKind.READY, Link.Body(w => { w.Write(from.Id); w.Write(from.mReady); }), from);
                    break;
                case FrameKind.DATA:
                    if (from == null) break;
                    reader.ReadByte();
                    bool toAll = reader.ReadBoolean();
                    NetworkGamer recipient = FindGamerById(reader.ReadByte());
                    if (toAll || (recipient != null && recipient.IsLocal))
                    {
                        mLocalGamers[0].Deliver(from, reader.ReadBytes(reader.ReadInt32()));
                    }
                    if (toAll) SendToGuests(FrameKind.DATA, frame.mBody, from);
                    else if (recipient != null && !recipient.IsLocal) recipient.mLink.Send(FrameKind.DATA, frame.mBody);
                    break;
                case FrameKind.CLOSED:
                    if (from == null) break;
                    SendToGuests(FrameKind.LEFT, new byte[] { from.Id }, from);
                    RemoveGamer(from);
                    break;
            }
        }

        void GuestReceive(TFrame frame)
        {
            BinaryReader reader = frame.mBody != null ? new BinaryReader(new MemoryStream(frame.mBody)) : null;
            switch (frame.mKind)
            {
                case FrameKind.JOINED:
                    AddGamer(new NetworkGamer(this, reader.ReadByte(), reader.ReadString()), true);
                    break;
                case FrameKind.LEFT:
                    NetworkGamer left = FindGamerById(reader.ReadByte());
                    if (left != null) RemoveGamer(left);
                    break;
                case FrameKind.READY:
                    NetworkGamer ready = FindGamerById(reader.ReadByte());
                    if (ready != null) ready.mReady = reader.ReadBoolean();
                    break;
                case FrameKind.DATA:
                    NetworkGamer sender = FindGamerById(reader.ReadByte());
                    reader.ReadBoolean();
                    reader.ReadByte();
                    if (sender != null) mLocalGamers[0].Deliver(sender, reader.ReadBytes(reader.ReadInt32()));
                    break;
                case FrameKind.STARTED:
                    mState = NetworkSessionState.Playing;
                    if (GameStarted != null) GameStarted(this, new GameStartedEventArgs());
                    break;
                case FrameKind.ENDED:
                    mState = NetworkSessionState.Lobby;
                    if (GameEnded != null) GameEnded(this, new GameEndedEventArgs());
                    break;
                case FrameKind.CLOSED:
                    // The host has left: the session is over.
                    mState = NetworkSessionState.Ended;
                    if (SessionEnded != null) SessionEnded(this, new NetworkSessionEndedEventArgs());
                    break;
            }
        }

        byte FreeId()
        {
            byte id = 0;
            while (FindGamerById(id) != null) id++;
            return id;
        }

        // A gamer added while creating or joining is announced by the first Update.
        void AddGamer(NetworkGamer gamer, bool raiseNow)
        {
            mAllGamers.Add(gamer);
            if (gamer.IsLocal) mLocalGamers.Add((LocalNetworkGamer)gamer);
            else mRemoteGamers.Add(gamer);

            if (raiseNow) RaiseJoined(gamer);
            else mPending.Enqueue(() => RaiseJoined(gamer));
        }

        void RaiseJoined(NetworkGamer gamer)
        {
            if (GamerJoined != null) GamerJoined(this, new GamerJoinedEventArgs(gamer));
        }

        void RemoveGamer(NetworkGamer gamer)
        {
            mAllGamers.Remove(gamer);
            mRemoteGamers.Remove(gamer);
            if (GamerLeft != null) GamerLeft(this, new GamerLeftEventArgs(gamer));
        }

        void SendToGuests(FrameKind kind, byte[] body, NetworkGamer except)
        {
            foreach (NetworkGamer gamer in mRemoteGamers)
            {
                if (gamer != except) gamer.mLink.Send(kind, body);
            }
        }

        internal void SendReady(LocalNetworkGamer gamer)
        {
            byte[] body = Link.Body(w => { w.Write(gamer.Id); w.Write(gamer.IsReady); });
            if (mHostLink != null) mHostLink.Send(FrameKind.READY, Link.Body(w => w.Write(gamer.IsReady)));
            else SendToGuests(FrameKind.READY, body, null);
        }

        // Data for everyone comes back to the sender too. Unreliable data may be dropped, as
        // SimulatedPacketLoss asks.
        internal void Send(LocalNetworkGamer sender, byte[] data, SendDataOptions options, NetworkGamer recipient)
        {
            if (recipient == null || recipient.IsLocal) sender.Deliver(sender, data);
            if ((recipient != null && recipient.IsLocal) || ((options & SendDataOptions.Reliable) == 0 && mRandom.NextDouble() < SimulatedPacketLoss))
            {
                return;
            }
            byte[] body = Link.Body(w =>
            {
                w.Write(sender.Id);
                w.Write(recipient == null);
                w.Write(recipient != null ? recipient.Id : (byte)0);
                w.Write(data.Length);
                w.Write(data);
            });
            if (mHostLink != null) mHostLink.Send(FrameKind.DATA, body);
            else if (recipient == null) SendToGuests(FrameKind.DATA, body, null);
            else recipient.mLink.Send(FrameKind.DATA, body);
        }

        /// <summary>
        /// No host or state check is made. On a guest this changes only its own state, since it has
        /// no remote gamers to tell, whereas XNA throws InvalidOperationException when a non-host
        /// calls it or the session is not in the lobby.
        /// </summary>
        public void StartGame()
        {
            mState = NetworkSessionState.Playing;
            SendToGuests(FrameKind.STARTED, new byte[0], null);
            mPending.Enqueue(() => { if (GameStarted != null) GameStarted(this, new GameStartedEventArgs()); });
        }

        /// <summary>
        /// As with StartGame, there is no host or state check. A guest's call only sets its own
        /// state back to Lobby, where XNA throws InvalidOperationException.
        /// </summary>
        public void EndGame()
        {
            mState = NetworkSessionState.Lobby;
            SendToGuests(FrameKind.ENDED, new byte[0], null);
            mPending.Enqueue(() => { if (GameEnded != null) GameEnded(this, new GameEndedEventArgs()); });
        }

        /// <summary>Leaves the session; a host's leaving ends it for everyone.</summary>
        public void Dispose()
        {
            mDisposed = true;
            if (mListener != null) mListener.Stop();
            if (mHostLink != null) mHostLink.Close();
            foreach (NetworkGamer gamer in mRemoteGamers)
            {
                if (gamer.mLink != null) gamer.mLink.Close();
            }
        }
    }
}
