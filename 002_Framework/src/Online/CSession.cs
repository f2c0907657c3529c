/*
 * Wraps one XNA NetworkSession as a game component that creates, finds, joins, pumps and leaves
 * network sessions and routes their traffic. Creating and joining run either synchronously or
 * through Begin/End calls whose IAsyncResult is polled in Update. Once a session exists, Update
 * pumps it, records peak bandwidth, reads incoming packets and dispatches them to the CPlayer
 * objects stored in each gamer's Tag. Session events and a per-frame tick are forwarded to a
 * single ISessionEventHandler. Parameters must be stored with SetCreationParams or SetJoinParams
 * before the matching create or join call, and a join index only means something after a
 * CSessionFinder search has filled its result list.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using System.Diagnostics;

namespace Framework.Online
{
  /// <summary>
  /// Every construction overwrites the static instance, so Global returns the most recently built
  /// component.
  /// </summary>
  public class CSession : GameComponent
  {
    private static CSession mInstance = null;

    /// <summary>
    /// Null whenever not connected; IsConnected and every query below test it before touching the
    /// session.
    /// </summary>
    private NetworkSession        mNetworkSession = null;
    private CSessionFinder        mFinder = null;
    /// <summary>
    /// One reader and one writer serve all receives and sends; other framework code reaches them
    /// through GetPacketReader and GetPacketWriter.
    /// </summary>
    private PacketReader          mPacketReader = null;
    private PacketWriter          mPacketWriter = null;
    private IMessageFactory       mMessageFactory = null;
    private ISessionEventHandler  mEventHandler = null;
    /// <summary>
    /// Peak bytes-per-second seen since the current session was created or joined. Update raises it
    /// each frame, and creation or joining resets it to zero.
    /// </summary>
    private int                   mMaxBytesPerSecondSent = 0;
    private int                   mMaxBytesPerSecondReceived = 0;

    private bool                  mInvitationsEnabled = false;
    private ISessionEventHandler  mInvitationEventHandler = null;

    /// <summary>
    /// Non-null only while an asynchronous create or join is outstanding. CreatingSession and
    /// JoiningSession report this, and Update or Disconnect finishes the operation and sets the
    /// field back to null.
    /// </summary>
    private IAsyncResult          mCreateSessionResult = null;
    private TCreateParams         mCreateSessionParams;
    private IAsyncResult          mJoinSessionResult = null;
    private TJoinParams           mJoinSessionParams;

    /// <summary>
    /// Slots in NetworkSessionProperties. LOBBY holds 1 while the session sits in its lobby and 0
    /// once play starts. PURPOSE holds the EPurpose value given at creation.
    /// </summary>
    internal enum EPropertyIndex
    {
      LOBBY   = 0,
      PURPOSE = 1,
    }

    /// <summary>
    /// Stored as its integer value, 5 or 6, in the PURPOSE session property, and handed to the
    /// finder when searching.
    /// </summary>
    public enum EPurpose
    {
      PLAY    = 5,
      SHARE   = 6,
    }

    public struct TCreateParams
    {
      public bool         mXboxLive;
      public int          mMaxPlayers;
      /// <summary>
      /// Simulated latency and packet loss applied by ConfigureSession; packet loss is clamped to
      /// the range 0 to 1.
      /// </summary>
      public TTime        mLatency;
      public float        mPacketLoss;
      public bool         mAllowHostMigration;
      public EPurpose     mPurpose;
    }

    public struct TJoinParams
    {
      /// <summary>
      /// Position in the finder's result list. Join and JoinAsync accept it only when 0 &lt;= index
      /// &lt; GetSessionCount.
      /// </summary>
      public int          mSessionIndex;
    }

    public CSession( Game game, IMessageFactory msgFactory ) : base( game )
    {
      mInstance = this;
      mNetworkSession       = null;
      mFinder               = new CSessionFinder();
      mPacketReader         = new PacketReader();
      mPacketWriter         = new PacketWriter();
      mEventHandler         = null;

      mInvitationsEnabled   = false;
      mInvitationEventHandler = null;

      mCreateSessionResult  = null;
      mJoinSessionResult    = null;

      // A null factory falls back to CDefaultMessageFactory, so ReceiveMessages always has a
      // factory to call.
      mMessageFactory       = msgFactory == null ? (IMessageFactory) new CDefaultMessageFactory() : msgFactory;
    }

    public static CSession Global()
    {
      return mInstance;
    }

    public override void Initialize()
    {
      base.Initialize();
    }

    public override void Update( GameTime gameTime )
    {
      base.Update( gameTime );

      // Only one branch runs per frame: a live session is pumped; otherwise a finished async
      // create is completed; failing that, a finished async join is completed.
      if ( mNetworkSession != null )
      {
        mMaxBytesPerSecondSent = CMathUtils.Max( mMaxBytesPerSecondSent, mNetworkSession.BytesPerSecondSent );
        mMaxBytesPerSecondReceived = CMathUtils.Max( mMaxBytesPerSecondReceived, mNetworkSession.BytesPerSecondReceived );

        // Pumping raises the gamer and game events handled below. If it throws, the session is
        // torn down; ReceiveMessages then finds no session and does nothing.
        SafeUpdateNetworkSession();

        ReceiveMessages();

        if ( mEventHandler != null )
        {
          mEventHandler.OnUpdate( new TTime( gameTime.ElapsedGameTime ) );
        }
      }
      else if ( mCreateSessionResult != null && mCreateSessionResult.IsCompleted )
      {
        try
        {
          Trace.WriteLine( "EndCreate" );
          // EndCreate throws if creation failed, and the catch leaves the component disconnected.
          // The pending result is cleared either way, so the next frame does not try to complete
          // it again.
          mNetworkSession = NetworkSession.EndCreate( mCreateSessionResult );
        }
        catch ( System.Exception error )
        {
          mNetworkSession = null;
          Trace.WriteLine( string.Format( "*** EndCreate: {0}", error.Message ) );
        }
        mCreateSessionResult = null;

        if ( mNetworkSession != null )
        {
          // Only created sessions receive the stored creation parameters. A joined session, below,
          // just has its events hooked and its bandwidth peaks reset.
          ConfigureSession( mCreateSessionParams );
          SubscribeToEvents();
        }
      }
      else if ( mJoinSessionResult != null && mJoinSessionResult.IsCompleted )
      {
        try
        {
          Trace.WriteLine( "EndJoin" );
          mNetworkSession = NetworkSession.EndJoin( mJoinSessionResult );
        }
        catch ( System.Exception error )
        {
          mNetworkSession = null;
          Trace.WriteLine( string.Format( "*** EndJoin: {0}", error.Message ) );
        }
        mJoinSessionResult = null;

        if ( mNetworkSession != null )
        {
          Trace.WriteLine( string.Format( "Joined {0}'s session", mNetworkSession.Host.Gamertag ) );
          SubscribeToEvents();

          mMaxBytesPerSecondSent = 0;
          mMaxBytesPerSecondReceived = 0;
        }
      }
    }

    /// <summary>
    /// After a failed pump the session is disconnected first and then OnSessionEnded is raised, so
    /// the handler gets the same notification as for a normal session end.
    /// </summary>
    private void SafeUpdateNetworkSession()
    {
      if ( mNetworkSession != null )
      {
        try
        {
          mNetworkSession.Update();
        }
        catch ( System.Exception error )
        {
          Trace.WriteLine( string.Format( "*** Update: {0}", error.Message ) );
          Disconnect();
          if ( mEventHandler != null )
          {
            mEventHandler.OnSessionEnded();
          }
        }
      }
    }

    public void SetEventHandler( ISessionEventHandler handler )
    {
      mEventHandler = handler;
    }

    public bool IsConnected()
    {
      return mNetworkSession != null;
    }

    public bool IsHost()
    {
      return mNetworkSession != null && mNetworkSession.IsHost;
    }

    public bool IsInLobby()
    {
      return mNetworkSession != null && mNetworkSession.SessionState == NetworkSessionState.Lobby;
    }

    public bool IsPlaying()
    {
      return mNetworkSession != null && mNetworkSession.SessionState == NetworkSessionState.Playing;
    }

    public void StartGame()
    {
      // Only the host can move the session from lobby to playing; calls in any other state are
      // ignored.
      if ( mNetworkSession != null && mNetworkSession.IsHost && mNetworkSession.SessionState == NetworkSessionState.Lobby )
      {
        mNetworkSession.StartGame();
        // Clearing LOBBY marks the session as no longer in its lobby for anyone reading its
        // properties.
        mNetworkSession.SessionProperties[(int) EPropertyIndex.LOBBY] = 0;

        Trace.WriteLine( "Lobby -> Game" );
      }
    }

    public void EndGame()
    {
      if ( mNetworkSession != null && mNetworkSession.IsHost && mNetworkSession.SessionState == NetworkSessionState.Playing )
      {
        mNetworkSession.EndGame();
        // Mirror of StartGame: only the host, and only while playing, returns the session to its
        // lobby and sets LOBBY back to 1.
        mNetworkSession.SessionProperties[(int) EPropertyIndex.LOBBY] = 1;

        Trace.WriteLine( "Game -> Lobby" );
      }
    }

    /// <summary>
    /// A pending create or join is waited on and ended first, so any session it produced is
    /// disposed here rather than kept open with no reference. This call can therefore block until
    /// that operation finishes.
    /// </summary>
    public void Disconnect()
    {
      if ( mCreateSessionResult != null )
      {
        if ( !mCreateSessionResult.IsCompleted )
        {
          mCreateSessionResult.AsyncWaitHandle.WaitOne();
        }
        try
        {
          Trace.WriteLine( "EndCreate" );
          mNetworkSession = NetworkSession.EndCreate( mCreateSessionResult );
        }
        catch ( System.Exception error )
        {
          mNetworkSession = null;
          Trace.WriteLine( string.Format( "*** EndCreate: {0}", error.Message ) );
        }
        mCreateSessionResult = null;
      }
      if ( mJoinSessionResult != null )
      {
        if ( !mJoinSessionResult.IsCompleted )
        {
          mJoinSessionResult.AsyncWaitHandle.WaitOne();
        }
        try
        {
          Trace.WriteLine( "EndJoin" );
          mNetworkSession = NetworkSession.EndJoin( mJoinSessionResult );
        }
        catch ( System.Exception error )
        {
          mNetworkSession = null;
          Trace.WriteLine( string.Format( "*** EndJoin: {0}", error.Message ) );
        }
        mJoinSessionResult = null;
      }

      if ( mNetworkSession != null )
      {
        mNetworkSession.Dispose();
        mNetworkSession = null;

        Trace.WriteLine( "Session disconnected" );
      }
    }

    public void SetCreationParams( TCreateParams param )
    {
      mCreateSessionParams = param;
    }

    public void SetJoinParams( TJoinParams param )
    {
      mJoinSessionParams = param;
    }

    public TCreateParams GetCreationParams()
    {
      return mCreateSessionParams;
    }

    public void Create()
    {
      // Xbox Live maps to PlayerMatch and anything else to SystemLink. The call allows one local
      // gamer, mMaxPlayers gamers in total and no private slots.
      NetworkSessionType sessionType = mCreateSessionParams.mXboxLive ? NetworkSessionType.PlayerMatch : NetworkSessionType.SystemLink;

      NetworkSessionProperties properties = new NetworkSessionProperties();
      // New sessions start flagged as in the lobby, with their purpose recorded.
      properties[(int) EPropertyIndex.LOBBY] = 1;
      properties[(int) EPropertyIndex.PURPOSE] = (int) mCreateSessionParams.mPurpose;
      
      try
      {
        Trace.WriteLine( string.Format( "Create, purpose {0}", mCreateSessionParams.mPurpose.ToString() ) );
        mNetworkSession = NetworkSession.Create( sessionType, 
                                                 1, 
                                                 mCreateSessionParams.mMaxPlayers, 
                                                 0, 
                                                 properties );
      }
      catch ( System.Exception error )
      {
        mNetworkSession = null;
        Trace.WriteLine( string.Format( "*** Create: {0}", error.Message ) );
      }

      Trace.WriteLine( "Session created" );

      // ConfigureSession and SubscribeToEvents both check for a null session, so when creation
      // fails they only reset the bandwidth peaks.
      ConfigureSession( mCreateSessionParams );
      SubscribeToEvents();
    }

    public void CreateAsync()
    {
      NetworkSessionType sessionType = mCreateSessionParams.mXboxLive ? NetworkSessionType.PlayerMatch : NetworkSessionType.SystemLink;

      NetworkSessionProperties properties = new NetworkSessionProperties();
      properties[(int) EPropertyIndex.LOBBY] = 1;
      properties[(int) EPropertyIndex.PURPOSE] = (int) mCreateSessionParams.mPurpose;

      // A second call while a create is still pending is ignored, and the properties built above
      // are discarded.
      if ( mCreateSessionResult == null )
      {
        try
        {
          Trace.WriteLine( string.Format( "BeginCreate, purpose {0}", mCreateSessionParams.mPurpose.ToString() ) );
          mCreateSessionResult = NetworkSession.BeginCreate( sessionType, 
                                                             1, 
                                                             mCreateSessionParams.mMaxPlayers, 
                                                             0, 
                                                             properties, null, null );
        }
        catch ( System.Exception error )
        {
          mCreateSessionResult = null;
          Trace.WriteLine( string.Format( "*** BeginCreate: {0}", error.Message ) );
        }
      }
    }

    public bool CreatingSession()
    {
      return mCreateSessionResult != null;
    }

    public bool JoiningSession()
    {
      return mJoinSessionResult != null;
    }

    /// <summary>
    /// Applies host migration, simulated latency and simulated packet loss from the parameters, and
    /// resets the bandwidth peaks even when no session exists.
    /// </summary>
    private void ConfigureSession( TCreateParams param )
    {
      if ( mNetworkSession != null )
      {
        mNetworkSession.AllowHostMigration  = param.mAllowHostMigration;
        // Join-in-progress is always enabled, whatever the parameters say.
        mNetworkSession.AllowJoinInProgress = true;
        mNetworkSession.SimulatedLatency    = param.mLatency.ToTimeSpan();
        // For example, a packet loss of 1.5 becomes 1 and -0.2 becomes 0.
        mNetworkSession.SimulatedPacketLoss = CMathUtils.Clamp( param.mPacketLoss, 0f, 1f );
      }
      mMaxBytesPerSecondSent = 0;
      mMaxBytesPerSecondReceived = 0;
    }

    private void SubscribeToEvents()
    {
      if ( mNetworkSession != null )
      {
        mNetworkSession.GamerJoined   += OnPlayerJoined;
        mNetworkSession.GamerLeft     += OnPlayerLeft;
        mNetworkSession.GameStarted   += OnGameStarted;
        mNetworkSession.GameEnded     += OnGameEnded;
        mNetworkSession.SessionEnded  += OnSessionEnded;
      }
    }

    public void BeginSessionSearch( bool xboxLive, EPurpose purpose )
    {
      // Any current or pending session is closed before searching. The search uses one local gamer
      // and passes the purpose on to the finder.
      Disconnect();
      mFinder.BeginSearch( xboxLive ? NetworkSessionType.PlayerMatch : NetworkSessionType.SystemLink, 1, purpose );
    }

    public bool SessionSearchCompleted()
    {
      return mFinder.SearchCompleted();
    }

    public CSessionFinder GetSessionFinder()
    {
      return mFinder;
    }

    public bool Join()
    {
      bool success = false;

      // For example, with 3 found sessions, indexes 0, 1 and 2 are accepted, while 3 or -1 returns
      // false without touching the network.
      if ( mNetworkSession == null && mJoinSessionParams.mSessionIndex >= 0 && mJoinSessionParams.mSessionIndex < mFinder.GetSessionCount() )
      {
        AvailableNetworkSession session = mFinder.GetSession( mJoinSessionParams.mSessionIndex );
        
        success = session != null;
        if ( success )
        {
          try
          {
            Trace.WriteLine( "Join" );
            mNetworkSession = NetworkSession.Join( session );
          }
          catch ( System.Exception error )
          {
            success = false;
            Trace.WriteLine( string.Format( "*** Join: {0}", error.Message ) );
            // Disconnect also settles any pending asynchronous create or join.
            Disconnect();
          }
        }
        if ( success )
        {
          Trace.WriteLine( string.Format( "Joined {0}'s session", session.HostGamertag ) );
          SubscribeToEvents();

          mMaxBytesPerSecondSent = 0;
          mMaxBytesPerSecondReceived = 0;
        }
      }

      return success;
    }

    public bool JoinAsync()
    {
      bool success = false;

      // The call is also refused while an async join is pending. It returns true only when
      // BeginJoin was issued; the actual outcome arrives later in Update.
      if ( mNetworkSession == null && mJoinSessionResult == null && mJoinSessionParams.mSessionIndex >= 0 && mJoinSessionParams.mSessionIndex < mFinder.GetSessionCount() )
      {
        AvailableNetworkSession session = mFinder.GetSession( mJoinSessionParams.mSessionIndex );
        
        if ( session != null )
        {
          try
          {
            Trace.WriteLine( "BeginJoin" );
            mJoinSessionResult = NetworkSession.BeginJoin( session, null, null );
          }
          catch ( System.Exception error )
          {
            mJoinSessionResult = null;
            Trace.WriteLine( string.Format( "*** BeginJoin: {0}", error.Message ) );
          }
        }

        success = mJoinSessionResult != null;
      }

      return success;
    }

    private void OnPlayerJoined( object sender, GamerJoinedEventArgs ev )
    {
      Trace.WriteLine( string.Format( "{0} joined the session", ev.Gamer.Gamertag ) );

      // A CPlayer is made for every gamer, local or remote, and kept in the gamer's Tag. Every
      // player lookup below reads it back from there.
      CPlayer player = new CPlayer( ev.Gamer.Id, ev.Gamer.IsLocal, ev.Gamer.Gamertag );
      ev.Gamer.Tag = player;

      if ( mEventHandler != null )
      {
        mEventHandler.OnPlayerJoined( player );
      }
    }

    private void OnPlayerLeft( object sender, GamerLeftEventArgs ev )
    {
      Trace.WriteLine( string.Format( "{0} left the session", ev.Gamer.Gamertag ) );

      // The Tag is read before it is cleared, so the handler still receives the departing player.
      CPlayer player = ev.Gamer.Tag as CPlayer;
      if ( ev.Gamer.Tag != null )
      {
        ev.Gamer.Tag = null;
      }

      if ( player != null && mEventHandler != null )
      {
        mEventHandler.OnPlayerLeft( player );
      }
    }

    private void OnGameStarted( object sender, GameStartedEventArgs ev )
    {
      Trace.WriteLine( "Game started" );

      if ( mEventHandler != null )
      {
        mEventHandler.OnGameStarted();
      }
    }

    private void OnGameEnded( object sender, GameEndedEventArgs ev )
    {
      Trace.WriteLine( "Game ended" );

      if ( mEventHandler != null )
      {
        mEventHandler.OnGameEnded();
      }
    }

    private void OnSessionEnded( object sender, NetworkSessionEndedEventArgs ev )
    {
      Trace.WriteLine( "Session ended" );

      if ( mEventHandler != null )
      {
        mEventHandler.OnSessionEnded();
      }
    }

    public int GetAllPlayersCount()
    {
      if ( mNetworkSession == null )
      {
        return 0;
      }
      return mNetworkSession.AllGamers.Count;
    }

    public string GetLocalPlayerName()
    {
      if ( mNetworkSession == null || mNetworkSession.LocalGamers.Count <= 0 )
      {
        return "";
      }
      return mNetworkSession.LocalGamers[0].Gamertag;
    }

    public bool IsLocalPlayerReady()
    {
      if ( mNetworkSession == null || mNetworkSession.LocalGamers.Count <= 0 )
      {
        return false;
      }
      return mNetworkSession.LocalGamers[0].IsReady;
    }

    public TTime GetHostLatency()
    {
      TTime latency = new TTime();
      if ( mNetworkSession != null )
      {
        NetworkGamer host = mNetworkSession.Host;
        if ( host != null )
        {
          // Half the round-trip time serves as a one-way estimate: a 120 ms round trip gives 60
          // ms. With no session or host, the default TTime is returned.
          latency = new TTime( host.RoundtripTime ) / 2f;
        }
      }
      return latency;
    }

    public int GetRemotePlayersCount()
    {
      if ( mNetworkSession == null )
      {
        return 0;
      }
      return mNetworkSession.RemoteGamers.Count;
    }

    public CPlayer GetRemotePlayer( int index )
    {
      // An out-of-range index returns null rather than throwing; the remote name and ready queries
      // use the same range check.
      if ( mNetworkSession == null || index < 0 || index >= mNetworkSession.RemoteGamers.Count )
      {
        return null;
      }
      // The Tag was set in OnPlayerJoined; the result is null if it does not hold a CPlayer.
      return mNetworkSession.RemoteGamers[index].Tag as CPlayer;
    }

    public string GetRemotePlayerName( int index )
    {
      if ( mNetworkSession == null || index < 0 || index >= mNetworkSession.RemoteGamers.Count )
      {
        return "";
      }
      return mNetworkSession.RemoteGamers[index].Gamertag;
    }

    public bool IsRemotePlayerReady( int index )
    {
      if ( mNetworkSession == null || index < 0 || index >= mNetworkSession.RemoteGamers.Count )
      {
        return false;
      }
      return mNetworkSession.RemoteGamers[index].IsReady;
    }

    public void NotifyLocalPlayerReady( bool ready )
    {
      // The ready flag only changes while in the lobby; calls during play are ignored.
      if ( mNetworkSession != null && mNetworkSession.LocalGamers.Count > 0 && mNetworkSession.SessionState == NetworkSessionState.Lobby )
      {
        mNetworkSession.LocalGamers[0].IsReady = ready;
      }
    }

    public bool AreAllPlayersReady()
    {
      if ( mNetworkSession == null )
      {
        return false;
      }
      return mNetworkSession.IsEveryoneReady;
    }

    public CPlayer GetLocalPlayer()
    {
      if ( mNetworkSession == null || mNetworkSession.LocalGamers.Count <= 0 )
      {
        return null;
      }

      return mNetworkSession.LocalGamers[0].Tag as CPlayer;
    }

    public CPlayer GetPlayer( int index )
    {
      if ( mNetworkSession == null || index < 0 || index >= mNetworkSession.AllGamers.Count )
      {
        return null;
      }

      return mNetworkSession.AllGamers[index].Tag as CPlayer;
    }

    internal NetworkGamer FindGamerById( byte id )
    {
      if ( mNetworkSession == null )
      {
        return null;
      }

      return mNetworkSession.FindGamerById( id );
    }

    public void SendMessageToAll( CMessage msg )
    {
      if ( msg != null && mNetworkSession != null && mNetworkSession.LocalGamers.Count > 0 )
      {
        // The message is packed first. SendData then sends the contents of the shared
        // mPacketWriter from the first local gamer, and any send exception is swallowed, so a
        // failed send is silent.
        msg.Pack();

        LocalNetworkGamer gamer = mNetworkSession.LocalGamers[0];
        try
        {
          gamer.SendData( mPacketWriter, msg.GetSendOptions() );
        }
        catch
        {
        }
      }
    }

    public void SendMessageToPlayer( CMessage msg, CPlayer player )
    {
      if ( msg != null && player != null && mNetworkSession != null && mNetworkSession.LocalGamers.Count > 0 )
      {
        msg.Pack();

        LocalNetworkGamer srcGamer = mNetworkSession.LocalGamers[0];
        // The destination is resolved from the player's id; if that player is no longer in the
        // session, the message is silently dropped.
        NetworkGamer dstGamer = FindGamerById( player.GetId() );
        if ( dstGamer != null )
        {
          try
          {
            srcGamer.SendData( mPacketWriter, msg.GetSendOptions(), dstGamer );
          }
          catch
          {
          }
        }
      }
    }

    public void SendMessageToHost( CMessage msg )
    {
      if ( msg != null && mNetworkSession != null && mNetworkSession.LocalGamers.Count > 0 )
      {
        msg.Pack();

        LocalNetworkGamer srcGamer = mNetworkSession.LocalGamers[0];
        // Host-directed sends go from the first local gamer to the session's current host; with no
        // host, nothing is sent.
        NetworkGamer dstGamer = mNetworkSession.Host;
        if ( dstGamer != null )
        {
          try
          {
            srcGamer.SendData( mPacketWriter, msg.GetSendOptions(), dstGamer );
          }
          catch
          {
          }
        }
      }
    }

    /// <summary>
    /// Drains every packet waiting for the first local gamer each frame. Each packet starts with an
    /// Int32 message type and a Boolean broadcast flag; the factory then builds the message, and
    /// Unpack is called with the reader positioned after that header.
    /// </summary>
    private void ReceiveMessages()
    {
      if ( mNetworkSession != null && mNetworkSession.LocalGamers.Count > 0 )
      {
        LocalNetworkGamer localGamer = mNetworkSession.LocalGamers[0];
        while ( localGamer.IsDataAvailable )
        {
          NetworkGamer gamer;
          localGamer.ReceiveData( mPacketReader, out gamer );

          // Packets sent by local gamers are skipped.
          if ( !gamer.IsLocal )
          {
            CMessage msg = null;
            bool broadcast = false;
            try
            {
              int classType = mPacketReader.ReadInt32();
              broadcast = mPacketReader.ReadBoolean();

              msg = mMessageFactory.CreateMessage( classType, false, false, false );
              if ( msg != null )
              {
                msg.Unpack();
              }
            }
            catch ( System.Exception error )
            {
              msg = null;
              Trace.WriteLine( string.Format( "*** ReceiveData: {0}", error.Message ) );
            }

            // An unknown type or a read error drops only this packet; the loop carries on with the
            // next one.
            if ( msg == null )
            {
              continue;
            }

            // Broadcast messages go to the sender's CPlayer, and targeted ones go to the local
            // player.
            CPlayer player = broadcast ? gamer.Tag as CPlayer : GetLocalPlayer();
            if ( player != null )
            {
              player.Dispatch( msg );
            }
          }
        }
      }
    }

    internal PacketReader GetPacketReader()
    {
      return mPacketReader;
    }

    internal PacketWriter GetPacketWriter()
    {
      return mPacketWriter;
    }

    internal IMessageFactory GetMessageFactory()
    {
      return mMessageFactory;
    }

    //--------------------------------------------------------------/
    // Invitations
    //--------------------------------------------------------------/
    public void EnableInvitations( ISessionEventHandler invitationEventHandler )
    {
      // The static InviteAccepted event is subscribed once. Later calls are ignored, including the
      // handler they pass.
      if ( !mInvitationsEnabled )
      {
        mInvitationsEnabled = true;
        mInvitationEventHandler = invitationEventHandler;

        NetworkSession.InviteAccepted += OnInvitationAccepted;
      }
    }

    private void OnInvitationAccepted( object sender, InviteAcceptedEventArgs ev )
    {
      // Invites to the session already joined are ignored.
      if ( !ev.IsCurrentSession )
      {
        Disconnect();
        // The handler is swapped before joining, so events from the new session reach the
        // invitation handler.
        SetEventHandler( mInvitationEventHandler );
        try
        {
          // The join allows one local gamer; on failure, Disconnect leaves the component
          // disconnected.
          mNetworkSession = NetworkSession.JoinInvited( 1 );
        }
        catch
        {
          Disconnect();
        }

        if ( mNetworkSession != null )
        {
          NetworkSessionProperties properties = mNetworkSession.SessionProperties;
          if ( properties != null )
          {
            int? type = properties[(int) EPropertyIndex.PURPOSE];
            // A session created with the SHARE purpose is left at once, without subscribing to its
            // events or notifying the handler.
            if ( type == (int) EPurpose.SHARE && type != null )
            {
              Disconnect();
              return;
            }
          }

          SubscribeToEvents();

          if ( mEventHandler != null )
          {
            // The handler is told only after events are hooked and the session's purpose has been
            // checked.
            mEventHandler.OnJoinInvited();
          }
        }
      }
    }
  }
}
