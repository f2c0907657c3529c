/*
 * Runs the online lobby screen. The host picks track, laps, direction and game mode with spinners,
 * and each change is broadcast as a race-setup message; clients receive it through OnMessage and
 * mirror it with the Force methods, which set spinners without sending anything. OnOpen registers
 * the window as a message receiver for the local player, marks that player ready and wires the
 * button and spinner callbacks; OnClose unregisters it. The player list is rebuilt from the
 * session every 31 updates. Starting a race fills the global race parameters, opens the loading or
 * championship window and starts the session game. When the race window closes, the lobby reopens.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Framework;
using Framework.Gui;
using Framework.Gfx;
using Framework.Input;
using Framework.Online;


namespace AvatarKarting
{
    public class CLobbyWindow : CWindow, IMessageReceiver
    {
        //---------------------
        // Public Interface
        //---------------------

        public CLobbyWindow( string name, Rectangle rect, int renderOrder ) : base( name, rect, CEngine.GetScene( CEngine.EScene.WINDOWS ), renderOrder, true )
        {
            mAvailableTracks = CDatabaseManager.GetTrackDB().GetTrackNames( true );
            mSelectedTrack = null;
            // Default lap count, used until the host changes the NumLaps spinner or a race-setup
            // message arrives.
            mSelectedLaps = 2;
            mSelectedReverse = false;
            mSelectedGameMode = 0;
        }

        public static CWindow Create( string name, Rectangle rect, int renderOrder )
        {
            return new CLobbyWindow( name, rect, renderOrder );
        }

        //---------------------
        // Private Methods
        //---------------------

        protected override void OnOpen()
        {
            CPlayer player = CSession.Global().GetLocalPlayer();
            if ( player != null )
            {
                // Registering with the local player routes incoming session messages to OnMessage;
                // OnClose removes the registration again.
                player.AddMessageReceiver( this );
            }

            // Entering the lobby marks the local player as ready for the host's all-ready check in
            // OnStartRace.
            CSession.Global().NotifyLocalPlayerReady( true );

            CWindowManager.SetAcceptCallback( "QuitLobbyDialog", new CWindow.Callback( OnConfirmQuitLobby ) );
            SetAcceptCallback( "CarSetup", new CWindow.Callback( OnCarSetup ) );
            SetAcceptCallback( "Options", new CWindow.Callback( OnOptions ) );
            SetAcceptCallback( "GlobalRankings", new CWindow.Callback( OnViewGlobalRankings ) );
            SetAcceptCallback( "LocalRankings", new CWindow.Callback( OnViewLocalRankings ) );

            // Cleared so SendRaceSetupMsg sends nothing until a track is picked, since it skips
            // null or empty track names.
            mSelectedTrack = null;

            // A zero count makes the next OnUpdate refresh the RaceInProgress label, whatever the
            // playing state is.
            mUpdateCount = 0;
            mRaceInProgress = CSession.Global().IsPlaying();

            // Only the host gets the StartRace button and focusable setup spinners. Clients see
            // the settings but take them from race-setup messages.
            if ( CSession.Global().IsHost() )
            {
                HideChild( "StartRace", false );
                SetAcceptCallback( "StartRace", new CWindow.Callback( OnStartRace ) );

                CWindowManager.EnableChildWindowFocus( "LobbyWindow", "ChangeTrack", true );
                CWindowManager.EnableChildWindowFocus( "LobbyWindow", "ReverseTrack", true );
                CWindowManager.EnableChildWindowFocus( "LobbyWindow", "NumLaps", true );
                CWindowManager.EnableChildWindowFocus( "LobbyWindow", "GameMode", true );
            }
            else
            {
                HideChild( "StartRace", true );

                CWindowManager.EnableChildWindowFocus( "LobbyWindow", "ChangeTrack", false );
                CWindowManager.EnableChildWindowFocus( "LobbyWindow", "ReverseTrack", false );
                CWindowManager.EnableChildWindowFocus( "LobbyWindow", "NumLaps", false );
                CWindowManager.EnableChildWindowFocus( "LobbyWindow", "GameMode", false );
            }

            // When the race window closes, OnRaceFinished reopens this lobby.
            CWindowManager.SetCloseCallback( "RaceWindow", new CWindow.Callback( OnRaceFinished ) );

            CSpinner spinner = GetSpinner( "ChangeTrack", "ChangeTrackSpinner" );
            if ( spinner != null )
            {
                spinner.SetChangeValueCallback( new CSpinner.ChangeValueCallback( OnTrackSelection ) );
                // Spinner values index straight into mAvailableTracks, so with three tracks the
                // range is 0 to 2.
                spinner.SetMaxValue( mAvailableTracks.Size() - 1 );
            }

            spinner = GetSpinner( "NumLaps", "NumLapsSpinner" );
            if ( spinner != null )
            {
                spinner.SetChangeValueCallback( new CSpinner.ChangeValueCallback( OnNumLapsSelection ) );
            }

            spinner = GetSpinner( "ReverseTrack", "ReverseTrackSpinner" );
            if ( spinner != null )
            {
                spinner.SetChangeValueCallback( new CSpinner.ChangeValueCallback( OnReverseSelection ) );
            }

            spinner = GetSpinner( "GameMode", "GameModeSpinner" );
            if ( spinner != null )
            {
                spinner.SetChangeValueCallback( new CSpinner.ChangeValueCallback( OnGameModeSelection ) );
            }

            // The score is read once per opening and broadcast, so the other players' lists can
            // show it.
            mLocalPlayerScore = GetLocalPlayerScore();

            SendPlayerScoreMsg();

        }

        protected override void OnClose()
        {
            CPlayer player = CSession.Global().GetLocalPlayer();
            if ( player != null )
            {
                player.RemoveMessageReceiver( this );
            }
        }

        protected override void OnUpdate( TTime elapsed )
        {
            bool playing = CSession.Global().IsPlaying();
            // Refreshes the label on the first update after a reset and whenever the session's
            // playing state flips, hiding it while no race runs.
            if ( mUpdateCount == 0 || playing != mRaceInProgress )
            {
                mRaceInProgress = playing;
                HideChild( "RaceInProgress", !mRaceInProgress );
            }
            mUpdateCount++;

            // Rebuilds the player list on every 31st update. Resetting to zero also triggers the
            // label check above on the next update.
            if ( mUpdateCount > 30 )
            {
                mUpdateCount = 0;
                FillPlayerNamesList();
            }
        }

        public override void OnAccept()
        {
            base.OnAccept();
        }

        public override void OnCancel()
        {
            base.OnCancel();
            // Quitting needs confirmation; accepting the dialog runs OnConfirmQuitLobby.
            CWindowManager.OpenWindow( "QuitLobbyDialog" );
        }

        private void OnConfirmQuitLobby()
        {
            CSession.Global().Disconnect();
            CloseThis();
            CWindowManager.OpenWindow( "MultiPlayerMenu" );
        }

        private void OnTrackSelection( int value )
        {
            CSpinner spinner = GetSpinner( "ChangeTrack", "ChangeTrackSpinner" );
            // Out-of-range values are ignored, so the previous track stays selected.
            if ( spinner != null && mAvailableTracks != null && value >= 0 && value < mAvailableTracks.Size() )
            {
                mSelectedTrack = mAvailableTracks.Get( value );

                // Set preview background.
                CWindow preview = GetChild( "TrackPreviewWindow" );
                if ( preview != null )
                {
                    preview.SetBackground( CDatabaseManager.GetTrackDB().GetRecord( mSelectedTrack ).mPreviewImage );
                }

                // Has an effect only on the host; elsewhere SendRaceSetupMsg returns without
                // sending.
                SendRaceSetupMsg();
            }
        }

        /// <summary>
        /// Applies a track chosen by the host without broadcasting it. A name not found in
        /// mAvailableTracks leaves both the spinner and the selection unchanged.
        /// </summary>
        private void ForceTrackSelection( string trackName )
        {
            CSpinner spinner = GetSpinner( "ChangeTrack", "ChangeTrackSpinner" );
            if ( spinner != null && mAvailableTracks != null )
            {
                int index = mAvailableTracks.GetIndex( trackName );
                if ( index >= 0 )
                {
                    spinner.SetValue( index );
                    mSelectedTrack = trackName;

                    // Set preview background.
                    CWindow preview = GetChild( "TrackPreviewWindow" );
                    if ( preview != null )
                    {
                        preview.SetBackground( CDatabaseManager.GetTrackDB().GetRecord( mSelectedTrack ).mPreviewImage );
                    }
                }
            }
        }

        private void OnNumLapsSelection( int value )
        {
            CSpinner spinner = GetSpinner( "NumLaps", "NumLapsSpinner" );
            if ( spinner != null )
            {
                // Laps are read from the spinner's shown label, not its index. The label must be
                // an integer string, or XmlConvert throws a FormatException.
                mSelectedLaps = XmlConvert.ToInt32( spinner.GetValueLabel() );

                SendRaceSetupMsg();
            }
        }

        private void ForceNumLapsSelection( int value )
        {
            CSpinner spinner = GetSpinner( "NumLaps", "NumLapsSpinner" );
            if ( spinner != null )
            {
                // Sets the spinner by label text, matching how OnNumLapsSelection reads it.
                spinner.SetValue( value.ToString() );
                mSelectedLaps = value;
            }
        }

        private void OnReverseSelection( int value )
        {
            CSpinner spinner = GetSpinner( "ReverseTrack", "ReverseTrackSpinner" );
            if ( spinner != null )
            {
                // Spinner value 1 means reversed; any other value means the normal direction.
                mSelectedReverse = ( spinner.GetValue() == 1 );

                SendRaceSetupMsg();
            }
        }

        private void ForceReverseSelection( bool value )
        {
            CSpinner spinner = GetSpinner( "ReverseTrack", "ReverseTrackSpinner" );
            if ( spinner != null )
            {
                spinner.SetValue( value ? 1 : 0 );
                mSelectedReverse = value;
            }
        }

        private void OnGameModeSelection( int value )
        {
            CSpinner spinner = GetSpinner( "GameMode", "GameModeSpinner" );
            if ( spinner != null )
            {
                // Mode 0 is a single race, 1 a short championship and any other value a full
                // championship, as OnConfirmStartRace uses it.
                mSelectedGameMode = spinner.GetValue();

                SendRaceSetupMsg();
            }
        }

        private void ForceGameModeSelection( int value )
        {
            CSpinner spinner = GetSpinner( "GameMode", "GameModeSpinner" );
            if ( spinner != null )
            {
                spinner.SetValue( value );
                mSelectedGameMode = value;
            }
        }

        /// <summary>
        /// Lets other code read the lobby's mode. Returns 0 when no window named LobbyWindow is
        /// found or it is not a CLobbyWindow.
        /// </summary>
        public static int GetGameModeSelection()
        {
            CLobbyWindow window = CWindowManager.GetWindow( "LobbyWindow" ) as CLobbyWindow;
            if ( window == null ) return 0;

            return window.mSelectedGameMode;
        }

        private bool GetRemotePlayerNamesOn()
        {
            CSpinner spinner = GetSpinner( "PlayerNames", "PlayerNamesSpinner" );
            if ( spinner == null ) return false;

            // Spinner value 0 means remote names are shown; without the spinner they are off.
            return spinner.GetValue() == 0;
        }

        /// <summary>
        /// Also runs on clients when a START_RACE message arrives. There both host checks are
        /// skipped, so the race starts only if the local player is ready.
        /// </summary>
        private void OnStartRace()
        {
            // Check if all players are ready before starting.
            if ( CSession.Global().IsHost() && !CSession.Global().AreAllPlayersReady() )
            {
                CWindowManager.OpenWindow( "PlayersNotReadyDialog" );
            }
            else if ( CSession.Global().IsHost() && CSession.Global().GetRemotePlayersCount() < 1 )
            {
                // With no remote players the host must confirm in a dialog. Its accept calls
                // OnConfirmStartRace directly, skipping the local-ready check below.
                CWindowManager.SetAcceptCallback( "NoPlayersInSessionDialog", new CWindow.Callback( OnConfirmStartRace ) );
                CWindowManager.OpenWindow( "NoPlayersInSessionDialog" );
            }
            else
            {
                CPlayer local_player = CSession.Global().GetLocalPlayer();
                if ( local_player != null && local_player.IsReady() )
                {
                    OnConfirmStartRace();
                }
            }
        }

        private void OnConfirmStartRace()
        {
            CWindowManager.CloseWindow( "CarSetupWindow" );
            CWindowManager.CloseWindow( "OptionsMenu" );
            CWindowManager.CloseWindow( "MultiPlayerRankingsWindow" );

            CloseThis();

            CLoadingWindow.SetSplitScreen( false );

            // The global race parameters are filled before the next window opens and before
            // StartGame runs.
            FillRaceParams();

            if ( mSelectedGameMode == 0 )
            {
                CWindowManager.OpenWindow( "LoadingWindow" );
            }
            else
            {
                COnlineChampionshipWindow.SetChampionshipLength( mSelectedGameMode == 1 ? CChampionship.ELength.SHORT : CChampionship.ELength.FULL );
                CWindowManager.OpenWindow( "OnlineChampionshipWindow" );
            }

            // Only the host actually sends the start message; clients reach this point from a
            // received one.
            SendStartRaceMsg();

            CSession.Global().StartGame();
        }

        private void FillRaceParams()
        {
            // Writes into the shared global CRaceParams instance. Car, colour, flag, auto-brakes
            // and steering bias come from the window named CarSetupWindow; the rest comes from
            // this lobby.
            CRaceParams param = CRaceParams.Global();
            param.mType = CRaceParams.EType.ONLINE;
            // Each player in the session counts as a car, while one human drives on this machine.
            param.mNumCars = CSession.Global().GetAllPlayersCount();
            param.mNumHumanDrivers = 1;
            param.mSelectedCar = CCarSetupWindow.GetSelectedCar( "CarSetupWindow" );
            param.mSelectedColor = CCarSetupWindow.GetSelectedColor( "CarSetupWindow" );
            param.mSelectedFlag = CCarSetupWindow.GetSelectedFlag( "CarSetupWindow" );
            // Without a selected track, mTrackData keeps whatever value it held before.
            if ( mSelectedTrack != null )
            {
                param.mTrackData = CDatabaseManager.GetTrackDB().GetRecord( mSelectedTrack );
            }
            param.mSecondsToStart = 5;
            param.mSecondsAfterFinish = 5;
            param.mChampionship = null;
            param.mAutomaticGearbox = true;
            param.mLaps = mSelectedLaps;
            param.mCarSetup = 0;
            param.mReverseTrack = mSelectedReverse;
            param.mRemotePlayerNamesOn = GetRemotePlayerNamesOn();
            param.mAutoBrakes = CCarSetupWindow.GetAutobrakes( "CarSetupWindow" );
            param.mSteeringBias = CCarSetupWindow.GetSteeringBias( "CarSetupWindow" );

        }

        private void OnCarSetup()
        {
            CWindowManager.OpenWindow( "CarSetupWindow" );
        }

        private void OnOptions()
        {
            CWindowManager.OpenWindow( "OptionsMenu" );
        }

        private void OnViewGlobalRankings()
        {
            CMultiPlayerRankingsWindow.SetLocal( false );
            CWindowManager.OpenWindow( "MultiPlayerRankingsWindow" );
        }

        private void OnViewLocalRankings()
        {
            CMultiPlayerRankingsWindow.SetLocal( true );
            CWindowManager.OpenWindow( "MultiPlayerRankingsWindow" );
        }

        private void OnRaceFinished()
        {
            // Clearing the callback makes it fire once per race; OnOpen registers it again.
            CWindowManager.SetCloseCallback( "RaceWindow", null ); 
            CWindowManager.OpenWindow( "LobbyWindow" );
        }

        //---------------------
        // Player Names List
        //---------------------

        private void ChangePlayerNameLabel( int line, string text )
        {
            // Labels are named RemotePlayer0 to RemotePlayer7, and row 0 holds the local player.
            // Missing or non-label children are skipped.
            CWindow window = GetChild( "RemotePlayer" + line.ToString() );
            if ( window != null )
            {
                CLabel label = window as CLabel;
                if ( label != null )
                {
                    label.ChangeText( text );
                }
            }
        }

        private void FillPlayerNamesList()
        {
            // Columns are the name left-aligned in 20 characters, the ready flag right-aligned in
            // 3 and the score right-aligned in 5. For example, a ready player scoring 42 shows the
            // padded name, then "Yes", then "   42".
            string text = String.Format("{0,-20}  {1,3}     {2,5:D}", CSession.Global().GetLocalPlayerName(), CSession.Global().IsLocalPlayerReady() ? "Yes" : "No", mLocalPlayerScore);
            ChangePlayerNameLabel( 0, text );

            // Rows 1 to 7 cover up to seven remote players. Rows past the remote count, or whose
            // player has no CPlayerProperties receiver, are cleared to an empty string.
            for(int i=0; i<7; i++)
            {
                text = "";

                if(i < CSession.Global().GetRemotePlayersCount())
                {
                    CPlayer player = CSession.Global().GetRemotePlayer( i );
                    if ( player != null )
                    {
                        CPlayerProperties props = player.FindMessageReceiver<CPlayerProperties>();
                        if ( props != null )
                        {
                            text = String.Format( "{0,-20}  {1,3}     {2,5:D}", CSession.Global().GetRemotePlayerName(i), CSession.Global().IsRemotePlayerReady(i) ? "Yes" : "No", props.GetScore() );
                        }
                    }
                }

                ChangePlayerNameLabel( i + 1, text );
            }
        }

        // Get the local player's score from the rankings.

        private int GetLocalPlayerScore()
        {
            // Stays 0 when the local online scoreboard is missing or has no entry under the local
            // player's name.
            int score = 0;

            CScoreBoard board = CRankings.Global().GetScoreBoard( (int)CRankings.EScoreBoardId.LOCAL_ONLINE );
            if ( board != null )
            {
                int entryIndex = 0;
                if ( board.FindEntry( CSession.Global().GetLocalPlayerName(), ref entryIndex ) )
                {
                    score = board.GetEntry( entryIndex ).mScore;
                }
            }

            return score;
        }

        //---------------------
        // Network Message
        //---------------------

        public void OnMessage( CMessage msg, CPlayer player )
        {
            // Codes other than these two are ignored.
            switch ( msg.GetCode() )
            {
                case (int)EMessage.RACE_SETUP:
                    OnRaceSetupMsg( msg as CRaceSetupMessage );
                    break;
                case (int)EMessage.START_RACE:
                    OnStartRace();
                    break;
            }
        }

        private void OnRaceSetupMsg( CRaceSetupMessage msg )
        {
            // A RACE_SETUP code carried by another message type casts to null and is dropped here.
            if ( msg != null )
            {
                ForceTrackSelection( msg.GetTrackName() );
                ForceNumLapsSelection( msg.GetNumLaps() );
                ForceReverseSelection( msg.GetReverse() );
                ForceGameModeSelection( msg.GetGameMode() );
            }
        }

        /// <summary>
        /// Broadcasts only from the host and only once a track is selected. The window is looked up
        /// by name, so the method can be called statically.
        /// </summary>
        public static void SendRaceSetupMsg()
        {
            CLobbyWindow window = CWindowManager.GetWindow("LobbyWindow") as CLobbyWindow;
            if ( window != null && CSession.Global().IsHost() )
            {
                if ( !String.IsNullOrEmpty( window.mSelectedTrack ) )
                {
                    CRaceSetupMessage msg = new CRaceSetupMessage( window.mSelectedTrack, window.mSelectedReverse, window.mSelectedLaps, window.mSelectedGameMode );
                    CSession.Global().SendMessageToAll( msg );
                }
            }
        }

        public static void SendPlayerScoreMsg()
        {
            CLobbyWindow window = CWindowManager.GetWindow( "LobbyWindow" ) as CLobbyWindow;
            if ( window != null )
            {
                CPlayerScoreMessage msg = new CPlayerScoreMessage( window.mLocalPlayerScore );
                CSession.Global().SendMessageToAll( msg );
            }
        }

        /// <summary>
        /// Only the host broadcasts this message; its code is passed as a plain integer.
        /// </summary>
        private void SendStartRaceMsg()
        {
            if ( CSession.Global().IsHost() )
            {
                CMessage msg = new CMessage( 3, true, true, false );
                CSession.Global().SendMessageToAll( msg );
            }
        }

        //---------------------
        // Private Members
        //---------------------

        private CArray<string> mAvailableTracks;
        /// <summary>
        /// Null until a track is picked or received.
        /// </summary>
        private string mSelectedTrack;
        private int mSelectedLaps;
        private bool mSelectedReverse;
        /// <summary>
        /// 0 means single race, 1 short championship, anything else full championship.
        /// </summary>
        private int mSelectedGameMode;

        /// <summary>
        /// Updates counted since the last player list refresh; see OnUpdate.
        /// </summary>
        private int mUpdateCount;
        /// <summary>
        /// Last seen session playing state, used to detect changes.
        /// </summary>
        bool mRaceInProgress;
        /// <summary>
        /// Local player's score from the rankings, captured in OnOpen.
        /// </summary>
        int mLocalPlayerScore;
    }

} // namespace AvatarKarting
