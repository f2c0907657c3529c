using System;
using Framework;
using Framework.Audio;
using Framework.Gui;
using Framework.Gfx;
using Framework.Input;
using Framework.Logic;
using Framework.Online;
using Framework.Phys;
using Xn = Microsoft.Xna.Framework;
using CEngine = Framework.Audio.CEngine;
using CGfxEngine = Framework.Gfx.CEngine;
using CPhysicsEngine = Framework.Phys.CEngine;

/// <summary>
/// Controls the race process, including the user interface.
/// </summary>
public class CRaceWindow: CWindow, IMessageReceiver
{
    public struct TResults
    {
        public bool mRaceCompleted;
        public string[] mDriverNames;
        public int[] mDriverPoints;
        public TTime[] mDriverTimes;
    }

    /// <summary>
    /// Factory function.
    /// </summary>
    /// <param name="name">
    /// Name of the window.
    /// </param>
    /// <param name="rect">
    /// Dimensions of the window in screen space coordinates.
    /// </param>
    /// <param name="renderOrder">
    /// Render order of the window.
    /// </param>
    /// <returns>
    /// A newly created window object.
    /// </returns>
    public static CWindow Create(string name, Xn.Rectangle rect, int renderOrder)
    {
        return new CRaceWindow(name, rect, renderOrder);
    }

    /// <summary>
    /// Returns whether the loading is taking place for the race window created with
    /// the specified name.
    /// </summary>
    /// <param name="windowName">
    /// Name of the window.
    /// </param>
    /// <returns>
    /// The loading state for the window.
    /// </returns>
    public static bool IsLoading(string windowName)
    {
        bool result = false;

        // Null when the named window is missing or not a race window; both count as not loading.
        CRaceWindow window = CWindowManager.GetWindow(windowName) as CRaceWindow;
        if (window != null)
        {
            result = (window.mRace != null) && (window.mRace.GetState() == CRace.EState.LOADING);
        }
        return result;
    }

    /// <summary>
    /// Removes the specified driver from the race.
    /// It is called when the player disconnects in the middle of the race.
    /// </summary>
    /// <param name="driver">
    /// Driver to be removed.
    /// </param>
    public static void RemoveRaceDriver(CDriver driver)
    {
        // Looks up only "RaceWindow", so in a split-screen race the removal has no effect here.
        CRaceWindow window = CWindowManager.GetWindow("RaceWindow") as CRaceWindow;
        if ((window != null) && (window.mRace != null))
        {
            window.mRace.RemoveDriver(driver);
        }
    }

    /// <summary>
    /// Returns the results of the current race, if available.
    /// </summary>
    /// <returns>
    /// The race results.
    /// </returns>
    public TResults GetRaceResults()
    {
        return mResults;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    public CRaceWindow(string name, Xn.Rectangle rect, int renderOrder)
        : base(name, rect, CGfxEngine.GetScene(Framework.Gfx.CScene.ID_COMPOSE), renderOrder, true)
    {
        mRace = null;
        mPaused = false;
        mResultsWindowOpen = false;
        mResults = new TResults();
    }

    /// <summary>
    /// Enables or disables the inputs, depending on the flag passed.
    /// This method takes care of different configurations of local players.
    /// </summary>
    /// <param name="enable">
    /// If true then inputs are enabled, otherwise they are disabled.
    /// </param>
    private void EnableInputs(bool enable)
    {
        // The first reader's menu group stays enabled so the pause dialog can still be driven; on
        // split screen the second reader's menus follow the flag.
        CReader.First().EnableGroup(TAction.EGroup.DRIVER, enable);
        CReader.First().EnableMouseCentering(enable);

        if (CRaceParams.Global().SplitScreen())
        {
            CReader.Second().EnableGroup(TAction.EGroup.MENUS, enable);
            CReader.Second().EnableGroup(TAction.EGroup.DRIVER, enable);
        }
    }

    /// <summary>
    /// Returns the name of the race results window, which depends on the type of race.
    /// </summary>
    /// <returns>The name of the window.</returns>
    private string GetRaceResultsWindowName()
    {
        return (!CRaceParams.Global().Championship()) ? "RaceResultsWindow" : "ChampRaceResultsWindow";
    }

    /// <summary>
    /// Overriden opening handler.
    /// </summary>
    protected override void OnOpen()
    {
        mPauseAfterLoading = false;

        CPlayer local_player = CSession.Global().GetLocalPlayer();
        if (local_player != null)
        {
            local_player.AddMessageReceiver(this);
        }

        bool online_race = CRaceParams.Global().OnlineRace();
        HideChild("Message", !online_race);
        CSessionEventHandler.Global().EnableMessageDisplay(online_race);

        bool time_trial = CRaceParams.Global().TimeTrial();
        HideChild("TargetTime",    !time_trial);
        HideChild("Intermediate1", !time_trial);
        HideChild("Intermediate2", !time_trial);
        HideChild("Intermediate3", !time_trial);
        HideChild("Ranking",       !time_trial);

		// Turbo UI is hidden in time trials, the reverse of the time-trial widgets above.
		HideChild("TurboLabel"   ,  time_trial);
		HideChild("TurboBar"     ,  time_trial);
		
        // In an online race only the host may restart, since a restart is broadcast to all
        // players.
        CWindowManager.HideChildWindow("PauseDialog", "Restart", online_race && !CSession.Global().IsHost());
        CWindowManager.SetCancelCallback("PauseDialog"               , OnCancelPauseDialog);
        CWindowManager.SetAcceptCallback("PauseDialog", "Continue"   , OnCancelPauseDialog);
        CWindowManager.SetAcceptCallback("PauseDialog", "Options"    , OnOptions);
        CWindowManager.SetAcceptCallback("PauseDialog", "Restart"    , OnRestartRace);
        CWindowManager.SetAcceptCallback("PauseDialog", "Quit"       , OnQuitRace);
        CWindowManager.SetAcceptCallback("QuitRaceDialog"            , OnConfirmQuitRace);
        CWindowManager.SetCloseCallback(GetRaceResultsWindowName()   , OnResultsWindowClosed);

        // Sound is muted before creating the race so loading is silent; OnClose restores both.
        CWindowManager.EnableSounds(false);
        CEngine.SetMasterVolume(0.0f);
        mRace = (online_race)? new COnlineRace() : new CRace();
        mResults = new TResults();
        EnableInputs(true);
    }

    /// <summary>
    /// Overriden closing handler.
    /// </summary>
    protected override void OnClose()
    {
        CPlayer local_player = CSession.Global().GetLocalPlayer();
        if (local_player != null)
        {
            local_player.RemoveMessageReceiver(this);
        }
        CReader.First().StopVibration();

        mPaused = false;
        EnableInputs(false);
        CGfxEngine.DisableFrameRateCounter(2);
        CSessionEventHandler.Global().EnableMessageDisplay(false);
        if (mResultsWindowOpen) CWindowManager.CloseWindow(GetRaceResultsWindowName());
        if (mRace != null)
        {
            mRace.Release();
            mRace = null;
        }
        CWorld.RemoveAllEntities();
        CPhysicsEngine.Reset();
        CGfxEngine.GetScene(2).Clear();

        CMusicPlayer.Global().FadeOut(new TTime(1500));
        CMusicPlayer.Global().Play(0, true);

        CEngine.SetMasterVolume(1.0f);
        CWindowManager.EnableSounds(true);
    }

    /// <summary>
    /// Overriden updating handler.
    /// </summary>
    /// <param name="elapsed">
    /// Elapsed time since the last update.
    /// </param>
    protected override void OnUpdate(TTime elapsed)
    {
        if ((mRace != null) && !mPaused)
        {
            mRace.Update(elapsed);

            // Nothing is advanced while rewinding apart from the race itself.
            if (mRace.GetState() == CRace.EState.REWINDING)
            {
            }
            else if (mRace.GetState() == CRace.EState.FINISHED)
            {
                if (CRaceParams.Global().TimeTrial())
                {
                    CEngine.PauseAllSounds();
                    CloseThis();
                }
                else if (!mResultsWindowOpen)
                {
                    // mResultsWindowOpen prevents reopening the results window on each update
                    // while the race stays finished.
                    OnRaceFinished();
                }

                // The world keeps simulating after the finish so karts continue moving behind the
                // results.
                CPhysicsEngine.EndUpdate();
                CWorld.Update(elapsed);
                CPhysicsEngine.BeginUpdate();
                CReader.First().StopVibration();
            }
            else if (mRace.GetState() == CRace.EState.PODIUM)
            {
                UpdateSounds(elapsed);
				if (mRace.PodiumCompleted())
				{
					CloseThis();
				}
            }
            else if (mRace.GetState() == CRace.EState.LOADING)
            {
                // Only update sounds
                CEngine.UpdateSources(elapsed);
            }
            else
            {
                // A pad disconnected during loading only sets a flag; the pause happens on the
                // first update after loading.
                if (mPauseAfterLoading)
                {
                    mPauseAfterLoading = false;
                    OnPause();
                    return;
                }

                // Physics is paused around the world update so entities are not changed while the
                // simulation steps.
                CPhysicsEngine.EndUpdate();
                CWorld.Update(elapsed);
                CPhysicsEngine.BeginUpdate();

                UpdateSounds(elapsed);

                // The flag is cleared first so the quit is handled only once.
                if (CRaceParams.Global().mDisqualified)
                {
                    CRaceParams.Global().mDisqualified = false;
                    OnConfirmQuitRace();
                }
            }
        }
    }

    /// <summary>
    /// Updates the position and direction of the sound listeners, which is used in the distribution of
    /// sounds in a 3d space.
    /// </summary>
    /// <param name="elapsed">The elapsed time since the last update.</param>
    private void UpdateSounds(TTime elapsed)
    {
        CCamera camera = CGfxEngine.GetScene(2).GetFirstCamera();
        if ((camera != null)  &&  (camera.GetMode() != CCamera.EMode.SCRIPTED))
        {
            CEngine.UpdateListener(0, camera.GetPosition(), camera.GetDirection());
        }
        camera = CGfxEngine.GetScene(2).GetSecondCamera();
        if ((camera != null)  &&  (camera.GetMode() != CCamera.EMode.SCRIPTED))
        {
            CEngine.UpdateListener(1, camera.GetPosition(), camera.GetDirection());
        }

        CEngine.UpdateSources(elapsed);
    }

    /// <summary>
    /// Overriden accept handler.
    /// </summary>
    public override void OnAccept()
    {
        base.OnAccept();
        if (mRace != null)
        {
            switch (mRace.GetState())
            {
                case CRace.EState.INTRO: mRace.SupressIntro(); break;
                case CRace.EState.PODIUM: CloseThis(); break;
            }
        }
    }

    /// <summary>
    /// Overriden cancel handler.
    /// </summary>
    public override void OnCancel()
    {
        base.OnCancel();
        if (CPlatform.IsPC())
        {
            if (mRace != null)
            {
				if (mRace.GetState() == CRace.EState.PODIUM)
				{
                    CEngine.AllowResume(true);
                    CloseThis();
				}
				else
				{
					// mPaused is set from CanPause(), so a race that cannot pause keeps updating
					// behind the dialog.
					mPaused = mRace.CanPause();
					mRace.OnPause();
					EnableInputs(false);
					CEngine.AllowResume(false);
					CEngine.PauseAllSounds();
					CWindowManager.OpenWindow("PauseDialog");
				}
            }
        }
    }

    /// <summary>
    /// Overriden pause HANDLER.
    /// </summary>
    public override void OnPause()
    {
        if (CPlatform.IsXbox())
        {
            if (mRace != null)
            {
                CRace.EState race_state = mRace.GetState();
                // Pausing is ignored while finishing, finished, rewinding or loading.
                if ((race_state != CRace.EState.FINISHING) && (race_state != CRace.EState.FINISHED) && (race_state != CRace.EState.REWINDING) && (race_state != CRace.EState.LOADING))
                {
                    if (race_state == CRace.EState.PODIUM)
                    {
                        CEngine.AllowResume(true);
                        CloseThis();
                    }
                    else
                    {
                        mPaused = mRace.CanPause();
                        mRace.OnPause();
                        EnableInputs(false);
						CEngine.AllowResume(false);
						CEngine.PauseAllSounds();
                        CWindowManager.OpenWindow("PauseDialog");
                        CReader.First().StopVibration();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Overriden GamePad Disconnect handler.
    /// </summary>
    public override void OnGamepadDisconnected()
    {
        // mRace is used without a null check, so this handler assumes a race exists.
        if (mRace.GetState() == CRace.EState.LOADING)
        {
            mPauseAfterLoading = true;
        }
        else
        {
            OnPause();
        }
    }

    /// <summary>
    /// Handler for the Cancel action triggered from the Pause dialog.
    /// </summary>
    private void OnCancelPauseDialog()
    {
        CWindowManager.CloseWindow("PauseDialog");
        mPaused = false;
        EnableInputs(true);
		CEngine.AllowResume(true);
		CEngine.ResumeAllSounds();
        if (mRace != null) mRace.OnUnpause();
    }

    /// <summary>
    /// Handler for the Restart action triggered from the Pause dialog.
    /// </summary>
    private void OnRestartRace()
    {
        CWindowManager.OpenWindow("RestartingRaceWindow");
    }

    /// <summary>
    /// Static because it is started from the restarting window; it picks the split-screen or normal
    /// window by name.
    /// </summary>
    public static void RestartRace()
    {
        CWindowManager.CloseWindow("PauseDialog");

        string race_window_name = (CRaceParams.Global().SplitScreen())? "SplitScreenRaceWindow" : "RaceWindow";
        CRaceWindow window = CWindowManager.GetWindow(race_window_name) as CRaceWindow;
        if ((window != null) && (window.mRace != null))
        {
            if (window.mRace.GetState() == CRace.EState.INTRO) window.mRace.SupressIntro();
            // The restart message is sent before restarting so clients restart alongside the host;
            // only the host sends it.
            if (CRaceParams.Global().OnlineRace()) window.SendRestartRaceMsg();

            CPhysicsEngine.EndUpdate();

            CEngine.SetMasterVolume(0.0f);

			CEngine.AllowResume(true);
            window.mRace.Restart();
            // Forces a collection after the restart frees the previous race's objects, before play
            // resumes.
            System.GC.Collect();

            CPhysicsEngine.BeginUpdate();

            CEngine.SetMasterVolume(1.0f);
            
            window.mPaused = false;
            window.EnableInputs(true);           
        }
    }

    /// <summary>
    /// Handler for the Quit action triggered from the Pause dialog.
    /// </summary>
    private void OnQuitRace()
    {
        CWindowManager.OpenWindow("QuitRaceDialog");
    }

    /// <summary>
    /// Handler for the Quit action triggered from the Confirmation dialog.
    /// </summary>
    private void OnConfirmQuitRace()
    {
        CWindowManager.CloseWindow("PauseDialog");

		CEngine.AllowResume(true);

        // A host tells everyone the race is over; a client sends a separate code announcing it
        // left.
        if (CRaceParams.Global().OnlineRace()) SendQuitRaceMsg();
        CloseThis();
    }

    /// <summary>
    /// Called when the race is over.
    /// </summary>
    private void OnRaceFinished()
    {
        // Points by finishing position; a race with more than twelve results would overrun this
        // table.
        int[] points_table = { 10, 8, 7, 5, 4, 3, 2, 1, 0, 0, 0, 0 };

        // Fill the results window
        CArray<CDriver>  results = mRace.GetResults();
        CRaceResultsWindow window = CWindowManager.GetWindow(GetRaceResultsWindowName()) as CRaceResultsWindow;
        if (window != null)
        {
            if (CRaceParams.Global().Championship())
            {
                window.FillResults(results, points_table);
            }
            else
            {
                window.FillResults(results, null);
            }
        }

        // Fill the results struct, which can be accessed outside this window.
        mResults.mRaceCompleted = true;
        mResults.mDriverNames   = new string[results.Size()];
        mResults.mDriverPoints  = new int[results.Size()];
        mResults.mDriverTimes   = new TTime[results.Size()];
        for (int i = 0; i < mResults.mDriverNames.Length; i++)
        {
            mResults.mDriverNames [i]  = results.Get(i).GetName();
            // Points are stored even outside championships, although the window gets the table
            // only in championships.
            mResults.mDriverPoints[i] = points_table[i];
            mResults.mDriverTimes [i]  = results.Get(i).GetTotalRaceTime();
        }
        

        CEngine.PauseAllSounds();
        CWindowManager.OpenWindow(GetRaceResultsWindowName());
        mResultsWindowOpen = true;
    }
    
    /// <summary>
    /// Handler called by the results window after its closing sequence finishes.
    /// </summary>
    private void OnResultsWindowClosed()
    {
        mResultsWindowOpen = false;
        if (mRace != null) mRace.OnResultsWindowClosed();
    }

    private void OnOptions()
    {
        CWindowManager.OpenWindow("OptionsMenu");
    }

    private void SendRestartRaceMsg()
    {
        if (CSession.Global().IsHost())
        {
            CSession.Global().SendMessageToAll(new CMessage((int)EMessage.RESTART_RACE, true, true, false));
        }
    }

    private void SendQuitRaceMsg()
    {
        if (CSession.Global().IsHost())
        {
            CSession.Global().SendMessageToAll(new CMessage((int)EMessage.QUIT_RACE, true, true, false));
        }
        else
        {
            CSession.Global().SendMessageToAll(new CMessage((int)EMessage.PLAYER_LEFT_RACE, true, true, true));
        }
    }

    /// <summary>
    /// Code 6 restarts the race and 7 ends it; code 8 is not handled here.
    /// </summary>
    public void OnMessage(CMessage msg, CPlayer player)
    {
        switch (msg.GetCode())
        {
            // A client receiving the host's restart opens the restarting window, which in turn
            // calls RestartRace.
            case (int)EMessage.RESTART_RACE: OnRestartRace();            break;
            case (int)EMessage.QUIT_RACE:
                CWindowManager.CloseWindow("PauseDialog");
                CWindowManager.CloseWindow(GetRaceResultsWindowName());
                CloseThis();
                break;
        }
    }

    private CRace      mRace;
    private bool       mPaused;
    private bool       mResultsWindowOpen;
    private TResults   mResults;
    private bool       mPauseAfterLoading;
}
