/*
 * Runs a host and a guest as two child processes, each a game whose CSession reports to a
 * CRecorder, and checks lobby, messaging and start and end between them. Play builds the game,
 * installs the recorder and hands a script to CScript.Play; scripts yield conditions made with
 * Until, or counts. The guest searches until the host's session shows, joins, and the two swap a
 * CNoteMessage. The host starts the game, the guest leaves by searching and rejoins, and the host
 * ends it; both sides assert no callback came off the game's thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Framework;
using Framework.Online;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

public class NetTests
{
    // A message of the test's own, after CMessage's header: a number and a text.
    class CNoteMessage : CMessage
    {
        public int mNumber;
        public string mText;
        /// <summary>
        /// Code 40 is what CNoteFactory maps back to this type; the flags follow the factory's
        /// CMessage call: reliable, in order, dispatched to sender.
        /// </summary>
        public CNoteMessage() : base(40, true, true, true) { }
        public override void Pack() { base.Pack(); PackInt(mNumber); PackString(mText); }
        /// <summary>
        /// Fields are read in the order Pack writes them, after the base header; the two must
        /// change together or the number and text decode wrongly.
        /// </summary>
        public override void Unpack() { base.Unpack(); mNumber = UnpackInt(); mText = UnpackString(); }
    }

    class CNoteFactory : IMessageFactory
    {
        public CMessage CreateMessage(int code, bool reliable, bool inOrder, bool dispatchToSender)
        {
            return code == 40 ? new CNoteMessage() : new CMessage(code, reliable, inOrder, dispatchToSender);
        }
    }

    // Records what CSession tells the game, and whether any of it came off the game's thread.
    class CRecorder : ISessionEventHandler, IMessageReceiver
    {
        public List<string> mEvents = new List<string>();
        public CNoteMessage mNote;
        public CPlayer mNoteFrom;
        public bool mOffThread;
        /// <summary>
        /// Captured when Play constructs the recorder, on the thread that then runs CScript.Play;
        /// every callback is compared against it.
        /// </summary>
        readonly int mThread = Environment.CurrentManagedThreadId;

        void Log(string what)
        {
            // The flag is or-ed, so one callback from another thread keeps it true for the final
            // asserts.
            mOffThread |= Environment.CurrentManagedThreadId != mThread;
            mEvents.Add(what);
        }

        public int Count(string what) { return mEvents.FindAll(e => e == what).Count; }
        /// <summary>
        /// Registering on each joining player, local ones included, lets OnMessage hear from all of
        /// them.
        /// </summary>
        public void OnPlayerJoined(CPlayer player) { Log(player.IsLocal() ? "joined local" : "joined remote"); player.AddMessageReceiver(this); }
        public void OnPlayerLeft(CPlayer player) { Log("left"); }
        public void OnGameStarted() { Log("started"); }
        public void OnGameEnded() { Log("ended"); }
        public void OnSessionEnded() { Log("session ended"); }
        public void OnUpdate(TTime elapsed) { }
        public void OnJoinInvited() { }
        /// <summary>
        /// The cast leaves mNote null after any message that isn't a CNoteMessage, so a wait on
        /// mNote only passes while the latest message is a note.
        /// </summary>
        public void OnMessage(CMessage msg, CPlayer player) { mOffThread |= Environment.CurrentManagedThreadId != mThread; mNote = msg as CNoteMessage; mNoteFrom = player; }
    }

    static void Play(Func<CSession, CRecorder, IEnumerable> script)
    {
        Game game = new Game();
        new GraphicsDeviceManager(game);
        game.Components.Add(new GamerServicesComponent(game));
        game.Components.Add(new CSession(game, new CNoteFactory()));
        CRecorder recorder = new CRecorder();
        // Set before the script runs, so the recorder sees the first join events.
        CSession.Global().SetEventHandler(recorder);
        CScript.Play(game, script(CSession.Global(), recorder));
    }

    /// <summary>
    /// Returns the condition unchanged; a script yields it so CScript.Play gets the
    /// Func&lt;bool&gt; to wait on.
    /// </summary>
    static Func<bool> Until(Func<bool> condition) { return condition; }

    // Starts the named side of this class in a child process of its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static string Side(string method) { return GameProcess.Run(null, method: method); }

    [Fact]
    public void AGuestFindsJoinsTalksWithTheHostAndSeesTheGameStartAndEnd()
    {
        // A port range of this run's own, so that parallel runs don't find each other's sessions.
        Environment.SetEnvironmentVariable("AVATARKARTING_NET_PORT", new Random().Next(20000, 60000).ToString());
        Task<string> host = Task.Run(() => Side(nameof(HostSide)));
        Task<string> guest = Task.Run(() => Side(nameof(GuestSide)));
        // Task.WaitAll rethrows a side's exception, so a side fails the test only by its Side call
        // throwing; the returned outputs aren't checked.
        Task.WaitAll(host, guest);
    }

    public void HostSide()
    {
        GameProcess.Run(() => Play(HostScript));
    }

    static IEnumerable HostScript(CSession session, CRecorder rec)
    {
        CSession.TCreateParams live = new CSession.TCreateParams { mXboxLive = true, mMaxPlayers = 4, mPurpose = CSession.EPurpose.PLAY };
        session.SetCreationParams(live);
        session.Create();
        // The profile is not on Xbox LIVE, so a LIVE session is refused.
        Assert.False(session.IsConnected());

        session.SetCreationParams(new CSession.TCreateParams { mMaxPlayers = 4, mPurpose = CSession.EPurpose.PLAY });
        session.Create();
        Assert.True(session.IsHost());
        yield return Until(() => rec.mNote != null);
        // The host hears of its own local player first, then of the guest.
        Assert.Equal(new[] { "joined local", "joined remote" }, rec.mEvents);
        Assert.Equal(7, rec.mNote.mNumber);
        Assert.Equal("from the guest", rec.mNote.mText);
        Assert.Same(session.GetRemotePlayer(0), rec.mNoteFrom);

        session.SendMessageToAll(new CNoteMessage { mNumber = 8, mText = "from the host" });
        session.StartGame();
        // The guest leaves, finds the session playing and joins again while it plays.
        yield return Until(() => rec.Count("joined remote") == 2);
        session.EndGame();
        yield return Until(() => rec.Count("left") == 2);
        // The first left is the guest leaving to search; the count only reaches two after EndGame.
        Assert.Equal(new[] { "joined local", "joined remote", "started", "left", "joined remote", "ended", "left" }, rec.mEvents);
        Assert.False(rec.mOffThread);
    }

    public void GuestSide()
    {
        GameProcess.Run(() => Play(GuestScript));
    }

    static IEnumerable GuestScript(CSession session, CRecorder rec)
    {
        CSessionFinder finder = session.GetSessionFinder();
        // The host's process may start later: search until its session shows.
        while (true)
        {
            session.BeginSessionSearch(false, CSession.EPurpose.PLAY);
            yield return Until(session.SessionSearchCompleted);
            if (finder.GetSessionCount() > 0) break;
            yield return 30;
        }
        TSessionInfo info = finder.GetSessionInfo(0);
        Assert.True(info.mInLobby);
        // Only the host is in the session, out of the four its creation parameters allow.
        Assert.Equal(1, info.mCurrentPlayers);
        Assert.Equal(4, info.mMaxPlayers);
        session.SetJoinParams(new CSession.TJoinParams { mSessionIndex = finder.GetJoinableSessionIndex() });
        Assert.True(session.Join());
        yield return Until(() => rec.mEvents.Count == 2);
        // Unlike the host, the guest is told of the remote host before its own local player.
        Assert.Equal(new[] { "joined remote", "joined local" }, rec.mEvents);

        session.SendMessageToHost(new CNoteMessage { mNumber = 7, mText = "from the guest" });
        yield return Until(() => rec.mNote != null && rec.Count("started") == 1);
        Assert.Equal("from the host", rec.mNote.mText);
        Assert.Same(session.GetRemotePlayer(0), rec.mNoteFrom);
        Assert.True(session.IsPlaying());

        // A search leaves the session; the host's session now reads as playing.
        session.BeginSessionSearch(false, CSession.EPurpose.PLAY);
        yield return Until(session.SessionSearchCompleted);
        Assert.Equal(1, finder.GetSessionCount());
        // The host called StartGame, so its session no longer reads as in the lobby.
        Assert.False(finder.GetSessionInfo(0).mInLobby);
        session.SetJoinParams(new CSession.TJoinParams { mSessionIndex = 0 });
        Assert.True(session.Join());
        yield return Until(() => rec.Count("ended") == 1);
        Assert.False(session.IsPlaying());
        Assert.False(rec.mOffThread);
    }
}
