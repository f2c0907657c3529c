using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Framework;
using Framework.Gui;
using System.Globalization;
using Framework.Audio;
using Framework.Online;
using System.Reflection;
using Framework.Input;
using Framework.Gfx;
using Framework.Phys;
using Framework.Logic;

namespace AvatarKarting
{
    /// <summary>
    /// This is the main type for your game.
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager mGraphics;
        bool mWasActive = false;

        // Setting mFullFrameRate to true gives a more consistent framerate, false is a little choppy
        private const bool mFullFrameRate = true;

        public Game1()
        {
            mGraphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";

            // add gamer services (signed in player list, etc)
            Components.Add(new Microsoft.Xna.Framework.GamerServices.GamerServicesComponent(this));

            // add profile manager
            Components.Add(new CProfileManager(this));

            // add music player
            Components.Add(new CMusicPlayer(this, Content));

            // add game session
            Components.Add(new CSession(this, new CMessageFactory()));

            // add sharing session
            Components.Add(new CSharingSession(this));

            // The Xbox build runs with a variable time step, so each Update receives the real
            // elapsed frame time. The PC build below locks to fixed 60 Hz ticks instead.
            if (CPlatform.IsXbox())
            {
                IsFixedTimeStep = false;
            }
            else
            {
                // The PC window opens at 1280x720, the same virtual resolution that
                // CWindowManager.Init is given, so GUI layout coordinates match the back buffer.
                mGraphics.PreferredBackBufferWidth = 1280;
                mGraphics.PreferredBackBufferHeight = 720;
                mGraphics.IsFullScreen = false;

                // 1.0 / 60.0 is about 16.67 ms per fixed tick, and it only takes effect because
                // IsFixedTimeStep is set just after.
                TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 60.0);
                this.IsFixedTimeStep = true;

                // add screen recorder
                Components.Add(new CScreenRecorder(this));
            }

            // The handler is attached in the constructor, before the device is created, so it can
            // change presentation parameters before the first device exists.
            mGraphics.PreparingDeviceSettings += new EventHandler<PreparingDeviceSettingsEventArgs>(DeviceHandler);
        }

        /// <summary>
        /// Called by GraphicsDeviceManager just before the device is created or reset. On Xbox the
        /// back buffer format is fixed here; on PC the choice is left to CEngine.SelectVideoMode.
        /// </summary>
        void DeviceHandler(object sender, PreparingDeviceSettingsEventArgs e)
        {
            if (CPlatform.IsXbox())
            {
                PresentationParameters pp = e.GraphicsDeviceInformation.PresentationParameters;
                pp.BackBufferWidth = 1280;
                pp.BackBufferHeight = 720;
                // Multisampling is requested together with a depth-stencil buffer. The scene
                // render targets below note that antialiasing needs a depth buffer.
                pp.MultiSampleType = MultiSampleType.FourSamples;
                pp.MultiSampleQuality = 0;
                pp.SwapEffect = SwapEffect.Discard;
                pp.PresentationInterval = PresentInterval.One;
                pp.EnableAutoDepthStencil = true;
                pp.AutoDepthStencilFormat = DepthFormat.Depth24Stencil8;
            }
            else
            {
                Framework.Gfx.CEngine.SelectVideoMode(e.GraphicsDeviceInformation.PresentationParameters, e.GraphicsDeviceInformation.Adapter);
            }
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
			// base.Initialize runs first so the registered components, such as the profile manager
			// and session, are initialized before Global() is called on them below.
			base.Initialize();

            CProfileManager.Global().SetTitleName(Assembly.GetExecutingAssembly().GetName().Name);

            // Three scenes are created here. InitScenes later configures scenes 0, 1 and 2, so
            // this count must stay at least 3.
            Framework.Gfx.CEngine.Init(GraphicsDevice, Content, 3);

            CReader.Init();
            // Only the first reader gets its groups enabled here. The second reader is still
            // polled every frame in ActiveUpdate.
            CReader.First().EnableGroup(TAction.EGroup.GENERAL, true);
            CReader.First().EnableGroup(TAction.EGroup.RACE, true);

            // The GUI works in a 1280x720 virtual space, the same size as the back buffers set
            // above.
            CWindowManager.Init(1280, 720, "menu_select", "menu_enter");

            Framework.Phys.CEngine.Init(new TTime(8), 2);
            CWorld.Init();

            Framework.Audio.CEngine.Init(Content, 2, 2.0f);
            Framework.Audio.CEngine.LoadSampleDictionary("Content\\sounds\\sounds.xml");

            // The event handler is set before any window exists that could open or join a session.
            CSession.Global().SetEventHandler(new CSessionEventHandler());

            // Scenes must be set up before InitWindows, because the windows bind to scenes, for
            // example COnlineChampionshipWindow renders into scene 2.
            InitScenes();

            // The databases load before the windows, because window creation and CRaceParams read
            // track and category records from them.
            CDatabaseManager.Init(Content);

            InitWindows();

            CRaceParams.Init();

            // Screen recorder disabled on Xbox and in windowed mode on PC
            if (CPlatform.IsPC() && !Framework.Gfx.CEngine.GetFullScreen())
            {
                // CScreenRecorder is only added as a component on PC, so Global() here is only
                // reached on the path where it exists.
                CScreenRecorder.Global().Enabled = false;
            }
        }

		/// <summary>
		/// The physics engine is shut down before base.EndRun, while the game object is still
		/// running.
		/// </summary>
		protected override void EndRun()
		{
			Framework.Phys.CEngine.End();
			base.EndRun();
		}

        private void InitScenes()
        {
            // Init scene 0 render target (player1 view)
            CScene.TRenderTargetParams params1;
            params1.mWidth = 450;
            params1.mHeight = 540;
            params1.mClearColor = new TColor(0.0f, 0.0f, 0.0f, 1f);
            params1.mType = CScene.ERenderTargetType.FLOAT;
            params1.mUseDepthBuffer = true;
            // Antialiasing is enabled only on Xbox, so the PC render target is never multisampled.
            params1.mAntiAlias = CPlatform.IsXbox();  // Does not work without depth buffer on PC
            Framework.Gfx.CEngine.GetScene(0).SetRenderTarget(params1);

            // Init scene 1 render target (player2 view)
            CScene.TRenderTargetParams params2;
            params2.mWidth = 1024;   // This is larger than the displayed area, to force wider viewing angle
            // Worked from the comment's own numbers: 720/2 = 360, then 360/450*256 is about 204.8.
            // That does not give 103, so the stated 128 comes from a sum this line does not
            // reproduce.
            params2.mHeight = 128;  // 720/2/450*256 = 103, round up to next power of 2
            // The PC clear color is opaque magenta instead of transparent black, so the two
            // platforms start this target with different contents.
            params2.mClearColor = CPlatform.IsXbox() ? new TColor(0f, 0f, 0f, 0f) : new TColor(1f, 0f, 1f, 1f);  // Hack for PC to fix alpha bug
            params2.mType = CScene.ERenderTargetType.FLOAT;
            params2.mUseDepthBuffer = true;
            params2.mAntiAlias = CPlatform.IsXbox();  // Does not work without depth buffer on PC
            Framework.Gfx.CEngine.GetScene(1).SetRenderTarget(params2);

            // Enable scene 2 rendering
            CScene scene2 = Framework.Gfx.CEngine.GetScene(2);
            // Scene 2 gets no render target, only enabled. It is the scene the championship
            // windows draw into.
            scene2.Enable(true);
        }

        private void InitWindows()
        {
            // Get preferred language (not fully implemnented yet)
            string language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // The detected UI language is discarded, so baseGuiPath always resolves to
            // Content\gui\en\.
            language = "en"; // force langauge to english
            string baseGuiPath = "Content\\gui\\" + language + "\\";

            // Register custom window creators
            CWindowManager.RegisterWindowCreatorCallback("BuyWindow", new CWindowCreator.CreationCallback(CBuyWindow.Create));
            // Each name must match a window type named in the GUI XML, so that LoadWindow builds
            // the custom class instead of a generic window.
            CWindowManager.RegisterWindowCreatorCallback("CarPreviewWindow", new CWindowCreator.CreationCallback(CCarPreviewWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("CarSetupWindow", new CWindowCreator.CreationCallback(CCarSetupWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("ChampionshipOverWindow", new CWindowCreator.CreationCallback(CChampionshipOverWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("ChampionshipResultsWindow", new CWindowCreator.CreationCallback(CChampionshipResultsWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("ChampRaceResultsWindow", new CWindowCreator.CreationCallback(CRaceResultsWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("CreatingSessionWindow", new CWindowCreator.CreationCallback(CCreatingSessionWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("JoiningSessionWindow", new CWindowCreator.CreationCallback(CJoiningSessionWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("LoadingWindow", new CWindowCreator.CreationCallback(CLoadingWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("LobbyWindow", new CWindowCreator.CreationCallback(CLobbyWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("MainMenu", new CWindowCreator.CreationCallback(CMainMenu.Create));
            CWindowManager.RegisterWindowCreatorCallback("MultiPlayerMenu", new CWindowCreator.CreationCallback(CMultiPlayerMenu.Create));
            CWindowManager.RegisterWindowCreatorCallback("MultiPlayerRankingsWindow", new CWindowCreator.CreationCallback(CMultiPlayerRankingsWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("OptionsMenu", new CWindowCreator.CreationCallback(COptionsMenu.Create));
            CWindowManager.RegisterWindowCreatorCallback("Player2StartWindow", new CWindowCreator.CreationCallback(CPlayer2StartWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("RacePreviewMenu", new CWindowCreator.CreationCallback(CRacePreviewMenu.Create));
            CWindowManager.RegisterWindowCreatorCallback("RaceResultsWindow", new CWindowCreator.CreationCallback(CRaceResultsWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("RaceWindow", new CWindowCreator.CreationCallback(CRaceWindow.Create));
            // RallyResultsWindow reuses the championship results class, and ChampRaceResultsWindow
            // likewise reuses CRaceResultsWindow.
            CWindowManager.RegisterWindowCreatorCallback("RallyResultsWindow", new CWindowCreator.CreationCallback(CChampionshipResultsWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("RestartingRaceWindow", new CWindowCreator.CreationCallback(CRestartingRaceWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("SessionsWindow", new CWindowCreator.CreationCallback(CSessionsWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("SinglePlayerMenu", new CWindowCreator.CreationCallback(CSinglePlayerMenu.Create));
            CWindowManager.RegisterWindowCreatorCallback("SinglePlayerRankingsWindow", new CWindowCreator.CreationCallback(CSinglePlayerRankingsWindow.Create));
            CWindowManager.RegisterWindowCreatorCallback("StartWindow", new CWindowCreator.CreationCallback(CStartWindow.Create));

            // Preload all possible used windows
            int renderOrder = 2;
            // Every window loads up front at render order 2, so opening a window later needs no
            // file access. The custom windows added after this use order 100.
            CWindowManager.LoadWindow(baseGuiPath + "BuyWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "CarSetupWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "CarSetupWindow2.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "ChampionshipOverWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "ChampionshipResultsWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "ChampRaceResultsWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "ContinueSavedGameDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "ControlsWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "CreatingSessionWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "CreditsWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "DeviceDisconnectedDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "DiscardChangesDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "DisqualifiedDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "FeatureNotAvailableDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "GameExpiredDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "JoiningSessionWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "LoadingWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "LobbyWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "MainMenu.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "MoreGamesWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "MultiPlayerMenu.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "MultiPlayerRankingsWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "NoPlayersInSessionDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "OptionsMenu.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "PauseDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "Player2StartWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "PlayersNotReadyDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "ProceedWithoutSavingDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "ProfileNotSignedInDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "ProfileCannotPlayOnlineDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "ProfileCannotPurchaseDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "QuitChampionshipDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "QuitGameDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "QuitLobbyDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "QuitRaceDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "QuitRallyDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "RacePreviewMenu.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "RaceResultsWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "RaceWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "RestartingRaceWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "RallyResultsWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "SavePreferencesDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "SaveProgressDialog.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "SessionsWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "SinglePlayerMenu.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "SinglePlayerRankingsWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "SplitScreenRaceWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "StartWindow.xml", renderOrder);
            CWindowManager.LoadWindow(baseGuiPath + "WarningWrongWayDialog.xml", renderOrder);

            // Build custom windows
            CWindowManager.AddWindow(new CChampionshipWindow("ChampionshipWindow", 100));
            CWindowManager.AddWindow(new COnlineChampionshipWindow("OnlineChampionshipWindow", 100));

            // Preload music
            Framework.Audio.CMusicPlayer.Global().LoadSong(0, "music\\menu");
            Framework.Audio.CMusicPlayer.Global().LoadSong(1, "music\\race1");
            Framework.Audio.CMusicPlayer.Global().LoadSong(2, "music\\race2");
            Framework.Audio.CMusicPlayer.Global().LoadSong(3, "music\\race3");

            // Load initial window
            CWindowManager.OpenWindow("StartWindow");
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            TTime elapsedTime = new TTime(gameTime.ElapsedGameTime);

            // While the window is inactive, sound and music are paused once, on the change from
            // active to inactive, and resumed once on the change back.
            if (IsActive)  // normal mode
            {
                // Un-pause engine sound effect
                if (mWasActive == false)
                {
                    Framework.Audio.CEngine.ResumeAllSounds();
                    CMusicPlayer.Global().Resume();
                }

                ActiveUpdate(elapsedTime);
            }
            else // paused mode
            {
                // Pause engine sound effect
                if (mWasActive == true)
                {
                    Framework.Audio.CEngine.PauseAllSounds();
                    CMusicPlayer.Global().Pause();
                    // Vibration is stopped only on the first reader.
                    CReader.First().StopVibration();
                }

                InactiveUpdate(elapsedTime);
            }

            // Save paused state to detect transition
            mWasActive = IsActive;
        }

        /// <summary>
        /// Update called when game window is active
        /// </summary>
        private void ActiveUpdate(TTime elapsed)
        {
            // With one update per frame, the division leaves elapsed unchanged. Raising this value
            // would split each frame's time into equal sub-steps.
            const int numSimulateUpdates = 1;
            elapsed /= numSimulateUpdates;

            // Update physics several times per rendered frame to get higher simulation accuracy

            // Note: simulation accuracy increases by using a smaller simulation step size
            // while using more simulation iterations in each step increase simulation stability,
            // allowing you to define a larger target simulation step size without the simulation
            // falling apart

            for (int i = 0; i < numSimulateUpdates; i++)
            {
                CReader.First().Poll();
                CReader.First().Dispatch();
                CReader.Second().Poll();
                CReader.Second().Dispatch();

                // A false return from CWindowManager.Update ends the game.
                if (!CWindowManager.Update(elapsed))
                {
                    Exit();
                }
            }
        }

        /// <summary>
        /// Update called when game window is not active
        /// </summary>
        private void InactiveUpdate(TTime elapsed)
        {
            // Only do anything interesting if playing online
            if (CSession.Global().IsConnected())
            {
                ActiveUpdate(elapsed);
            }
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            // On PC nothing is rendered while the window is unfocused. On Xbox the game always
            // renders.
            if (IsActive || CPlatform.IsXbox())
            {
                Framework.Gfx.CEngine.Render(new TTime(gameTime.ElapsedGameTime));

		        base.Draw(gameTime);
            }
        }
    }

    // Online championship manager window
    public class COnlineChampionshipWindow : CWindow
    {
        private CChampionship mChamp;
        private bool mFinished;
        private CChampionship.ELength mLength;

        // Constructor
        public COnlineChampionshipWindow(string name, int renderOrder)
            : base(name, new Rectangle(), Framework.Gfx.CEngine.GetScene(Framework.Gfx.CScene.ID_COMPOSE), renderOrder, true)
        {
            mChamp = null;
            mFinished = false;
            mLength = CChampionship.ELength.SHORT;
        }

        // Initialize race parameters for the next race, using the championship progress
        private void SetupRaceParams()
        {
            string trackName = mChamp.GetCurrentTrackName();
            CRaceParams raceParams = CRaceParams.Global();
            raceParams.mTrackData = CDatabaseManager.GetTrackDB().GetRecord(trackName);
            raceParams.mNumCars = mChamp.GetNumDrivers();
            // Exactly one local human is set per machine, and the other drivers come from the
            // championship's driver count.
            raceParams.mNumHumanDrivers = 1;
            raceParams.mChampionship = mChamp;
            raceParams.mReverseTrack = mChamp.GetCurrentTrackReverse();
        }

        // Setup championship and open first qualifier window
        protected override void OnOpen()
        {
            // Category 0 selects both the championship's tracks and the cars offered in
            // CarSetupWindow.
            int category = 0;

            // Initialize new online championship with defaults and specified race count
            mChamp = CChampionship.Create(CChampionship.EMode.ONLINE, mLength, category);
            mFinished = false;

            // Register callback for race and results windows to cascade championship progress
            CWindowManager.SetCloseCallback("RaceWindow", new CWindow.Callback(OnRaceWindowClosed));
            CWindowManager.SetCloseCallback("ChampionshipResultsWindow", new CWindow.Callback(OnResultsWindowClosed));
            // Register callback for quit championship dialog closed
            CWindowManager.SetAcceptCallback("QuitChampionshipDialog", new CWindow.Callback(OnConfirmQuitChampionship));
            // Register callback for championship over window closed
            CWindowManager.SetCloseCallback("ChampionshipOverWindow", new CWindow.Callback(OnOverWindowClosed));

            SetupRaceParams();

            // Set up car list (ALL of them)
            CArray<string> cars = CDatabaseManager.GetCategoryDB().GetAvailableCars(category.ToString());
            CCarSetupWindow.SetAvailableCars("CarSetupWindow", cars);

            // Open loading window (will transition to first autoskip screen afterwards)
            CWindowManager.OpenWindow("LoadingWindow");
        }

        // Destroy championship and close results window
        protected override void OnClose()
        {
            mChamp = null;
            // Closing this window always ends the online game session, whether the championship
            // finished or was quit.
            CSession.Global().EndGame();

            // Unregister callbacks
            CWindowManager.SetCloseCallback("RaceWindow", null);
            CWindowManager.SetCloseCallback("ChampionshipResultsWindow", null);
            CWindowManager.SetAcceptCallback("QuitChampionshipDialog", null);
            CWindowManager.SetCloseCallback("ChampionshipOverWindow", null);
        }

        // Update called each frame
        protected override void OnUpdate(TTime elapsed)
        {
        }

        // Callback for race finished
        private void OnRaceWindowClosed()
        {
            CRaceWindow raceWindow = CWindowManager.GetWindow("RaceWindow") as CRaceWindow;
            if (raceWindow != null)
            {
                // Check for completed race, then show results
                CRaceWindow.TResults results = raceWindow.GetRaceResults();
                // Results are recorded and the championship advances only for a completed race, so
                // an aborted race neither scores nor skips a track.
                if (results.mRaceCompleted)
                {
                    mChamp.UpdateDriverResults(results.mDriverNames, results.mDriverPoints, results.mDriverTimes);
                    mChamp.SortByPoints();
                    CChampionshipResultsWindow.FillResults(mChamp);
                    CWindowManager.OpenWindow("ChampionshipResultsWindow");
                    // MoveToNextEvent returns false after the last event. The flag is then read
                    // when the results window closes, to choose between the final standings and
                    // the next race.
                    mFinished = !mChamp.MoveToNextEvent();
                }
                else // race was shutdown via scene change, not actually finished
                {
                    // A race that was shut down without finishing ends the whole championship and
                    // returns to the lobby.
                    OnOverWindowClosed();
                }
            }
        }

        // Continue to next race (or overall results)
        private void OnResultsWindowClosed()
        {
            if (mFinished)
            {
                CChampionshipOverWindow results = CWindowManager.GetWindow("ChampionshipOverWindow") as CChampionshipOverWindow;
                if (results != null)
                {
                    results.SetChampionship(mChamp);
                }
                CWindowManager.OpenWindow("ChampionshipOverWindow");
            }
            else
            {
                ContinueToNextRace();
            }
        }

        // Skip drivers screen and open race loading screen
        private void ContinueToNextRace()
        {
            // Reconfigure race parameters for next race
            SetupRaceParams();

            // Open loading window (will transition to first autoskip screen afterwards)
            CWindowManager.OpenWindow("LoadingWindow");
        }

        // Send selected track to all clients
        private void SendRaceSetupMsg()
        {
            string trackName = mChamp.GetCurrentTrackName();
            // Only the host broadcasts, and only when there is a current track.
            if (CSession.Global().IsHost() && !string.IsNullOrEmpty(trackName))
            {
                CRaceSetupMessage msg = new CRaceSetupMessage(trackName, mChamp.GetCurrentTrackReverse(), CRaceParams.Global().mLaps, CLobbyWindow.GetGameModeSelection());
                CSession.Global().SendMessageToAll(msg);
            }
        }

        // Send start to all clients
        private void SendStartRaceMsg()
        {
            if (CSession.Global().IsHost())
            {
                // Message type 3 is the start signal. The boolean flags are passed straight to
                // CMessage.
                CSession.Global().SendMessageToAll(new CMessage((int)EMessage.START_RACE, true, true, false));
            }
        }

        // After championship results are closed, start new championship in online lobby
        private void OnOverWindowClosed()
        {
            CloseThis();
            CWindowManager.OpenWindow("LobbyWindow");
        }

        // If user selects "back" from race selection, open confirm quit dialog
        private void OnCancelRacePreviewMenu()
        {
            CWindowManager.OpenWindow("QuitChampionshipDialog");
        }

        // If user confirms quit championship dialog, go back to the lobby
        private void OnConfirmQuitChampionship()
        {
            // The race preview menu is closed before this window, because OnClose clears the
            // championship.
            CWindowManager.CloseWindow("RacePreviewMenu");
            CloseThis();
            CWindowManager.OpenWindow("LobbyWindow");
        }

        // Set championship length
        public static void SetChampionshipLength(CChampionship.ELength length)
        {
            COnlineChampionshipWindow win = CWindowManager.GetWindow("OnlineChampionshipWindow") as COnlineChampionshipWindow;
            if (win != null)
            {
                win.mLength = length;
            }
        }
    }
}
