/*
 * Shares score boards with other players over a network session. When enabled, it starts a session
 * search, then joins a joinable session or creates its own. While connected, it sends each
 * non-null score board to every remote player who joins, and merges boards it receives into the
 * rankings. It starts disabled, and setting Enabled drives the whole lifecycle through
 * OnEnabledChanged. Disabling disconnects and hands session events back to CSessionEventHandler,
 * with all connection state held by the CSession singleton.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Framework;
using Framework.Online;

public class CSharingSession : GameComponent, ISessionEventHandler, IMessageReceiver
{
    static private CSharingSession	mInstance = null;
    private bool					mLiveSession;

    public CSharingSession(Game game) : base(game)
    {
        mInstance       = this;
        mLiveSession    = true;
        // Nothing runs until a caller sets Enabled to true, which starts the search in
        // OnEnabledChanged.
        Enabled         = false;
    }

    static public CSharingSession Global()
    {
        return mInstance;
    }

    public override void Initialize()
    {
        base.Initialize();
    }

    override public void Update(GameTime gameTime)
    {
        base.Update(gameTime);

        // Polls the search only while idle; once connected, or while a create or join is pending,
        // the search is not advanced.
        if (CSession.Global().IsConnected())
        {
            return;
        }

        if (CSession.Global().CreatingSession())
        {
            return;
        }

        if (CSession.Global().JoiningSession())
        {
            return;
        }

        UpdateSessionSearch();
    }

    private void UpdateSessionSearch()
    {
        if (CSession.Global().SessionSearchCompleted())
        {
            // Registered before joining or creating, so OnPlayerJoined fires for the local player
            // and attaches this object as a message receiver.
            CSession.Global().SetEventHandler(this);

            if (CSession.Global().GetSessionFinder().GetSessionCount() > 0)
            {
                CSession.TJoinParams join_params = new CSession.TJoinParams();
                // A negative index means the sessions found contain none that can be joined, so a
                // new session is created instead.
                join_params.mSessionIndex = CSession.Global().GetSessionFinder().GetJoinableSessionIndex();
                if (join_params.mSessionIndex >= 0)
                {
                    CSession.Global().SetJoinParams(join_params);

                    CSession.Global().JoinAsync();
                }
                else
                {
                    CreateSession();
                }
            }
            else
            {
                CreateSession();
            }
        }
    }

    private void CreateSession()
    {
        CSession.TCreateParams create_params = new CSession.TCreateParams();
        create_params.mXboxLive						= mLiveSession;
        create_params.mMaxPlayers					= 30;
        create_params.mLatency						= new TTime(0);
        create_params.mPacketLoss					= 0.0f;
        create_params.mAllowHostMigration			= true;
        create_params.mPurpose						= CSession.EPurpose.SHARE;
        CSession.Global().SetCreationParams(create_params);

        CSession.Global().CreateAsync();
    }

    protected override void OnEnabledChanged(Object sender, EventArgs args)
    {
        base.OnEnabledChanged(sender, args);

        // Rankings are written to file on every change of Enabled, both on and off.
        CRankings.Global().SaveToFile();

        if (Enabled)
        {
            // Non-Live sessions skip the profile check. For Live, if no profile allows online
            // play, setting Enabled false re-enters this method. Nothing is connected at that
            // point, so that pass only saves the rankings again.
            if ((!mLiveSession) || ((CProfileManager.Global().CanGetProfile()) && (CProfileManager.Global().GetProfile().OnlineAllowed())))
            {
                CSession.Global().BeginSessionSearch(mLiveSession, CSession.EPurpose.SHARE);
            }
            else
            {
                Enabled = false;
            }
        }
        else
        {
            // Tears down only when a session exists or is still being created or joined.
            if (CSession.Global().IsConnected() || CSession.Global().CreatingSession() || CSession.Global().JoiningSession())
            {
                CPlayer player = CSession.Global().GetLocalPlayer();
                if (player != null)
                {
                    player.RemoveMessageReceiver(this);
                }

                CSession.Global().Disconnect();
                CSession.Global().SetEventHandler(CSessionEventHandler.Global());
            }
        }
    }

    #region ISessionEventHandler Members

    public void OnPlayerJoined(CPlayer player)
    {
        if (player.IsLocal())
        {
            player.AddMessageReceiver(this);
        }
        else
        {
            // The bound is inclusive, so board ids 0 through GLOBAL_ONLINE are each offered to the
            // newcomer.
            for (int board_id = 0; board_id <= (int)CRankings.EScoreBoardId.GLOBAL_ONLINE;  ++board_id)
            {
                CScoreBoard board = CRankings.Global().GetScoreBoard(board_id);
                if (board != null)
                {
                    CScoreBoardMessage msg = new CScoreBoardMessage(board);
                    CSession.Global().SendMessageToPlayer(msg, player);
                }
            }
        }
    }

    public void OnPlayerLeft(CPlayer player)
    {
    }

    public void OnGameStarted()
    {
    }

    public void OnGameEnded()
    {
    }

    public void OnSessionEnded()
    {
        // Detaches from the local player so it no longer gets messages once the session is over.
        CPlayer player = CSession.Global().GetLocalPlayer();
        if (player != null)
        {
            player.RemoveMessageReceiver(this);
        }
    }

    public void OnUpdate(TTime elapsed)
    {
    }

    public void OnJoinInvited()
    {
    }

    #endregion
    #region IMessageReceiver Members

    public void OnMessage(CMessage msg, CPlayer player)
    {
        switch (msg.GetCode())
        {
            case CMessageEngine.EType.eType_ScoreBoard:
                {
                    // The cast is checked, so a message with the scoreboard code but a different
                    // type is ignored.
                    CScoreBoardMessage scoreboard_msg = msg as CScoreBoardMessage;
                    if (scoreboard_msg != null)
                    {
                        CScoreBoard board = scoreboard_msg.GetScoreBoard();
                        CRankings.Global().Merge(board);
                        // Marks the rankings as changed after the incoming board has been merged.
                        CRankings.Global().SetGlobalChanged(true);
                    }
                }
                break;
            default:
                {
                }
                break;
        }
    }

    #endregion
}
