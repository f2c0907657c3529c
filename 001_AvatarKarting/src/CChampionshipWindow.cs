/*
 * Runs a single-player championship as a loop over other windows. OnOpen creates the championship
 * from the mode and length set beforehand, wires callbacks into the race, results, preview and
 * dialog windows, and opens the race preview. Each completed race feeds its results into the
 * championship and shows the standings. Closing the standings then ends the championship, offers
 * to save, or goes straight to the next race preview. Race settings are written into the shared
 * CRaceParams object before every preview.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

using Framework.Gui;

public class CChampionshipWindow : CWindow
{
    private CChampionship mChamp;
    /// <summary>
    /// Set when MoveToNextEvent reports no further event; it decides whether closing the standings
    /// ends the championship.
    /// </summary>
    private bool mFinished;

    private CChampionship.EMode mMode;
    private CChampionship.ELength mLength;

    /// <summary>
    /// True while the standings are shown only because a saved championship was continued; closing
    /// them then opens no further window, and the next completed race clears it.
    /// </summary>
    private bool mJustLoaded;

    public CChampionshipWindow(string name, int renderOrder)
        : base(name, new Rectangle(), Framework.Gfx.CEngine.GetScene(Framework.Gfx.CScene.ID_COMPOSE), renderOrder, true)
    {
        mChamp = null;
        mFinished = false;

        mMode = CChampionship.EMode.SINGLE_PLAYER;
        mLength = CChampionship.ELength.SHORT;

        mJustLoaded = false;
    }

    /// <summary>
    /// Overwrites the global race parameters for the championship's current event: one human driver
    /// in car "00" with an automatic gearbox, one lap, and the track and direction taken from the
    /// championship. It must run again after every event change.
    /// </summary>
    private void SetupRaceParams()
    {
        string trackName = mChamp.GetCurrentTrackName();

        CRaceParams raceParams = CRaceParams.Global();

        raceParams.mType = CRaceParams.EType.CHAMPIONSHIP;

        raceParams.mTrackData = CDatabaseManager.GetTrackDB().GetRecord(trackName);        
        raceParams.mNumCars = mChamp.GetNumDrivers();
        raceParams.mNumHumanDrivers = 1;
        raceParams.mSelectedCar = "00";
        raceParams.mSelectedCar2 = "00";
        raceParams.mSelectedColor = new Framework.TColor(1.0f, 0.0f, 1.0f);
        raceParams.mSelectedColor2 = new Framework.TColor(1.0f, 0.0f, 1.0f);
        raceParams.mSelectedFlag = null;
        raceParams.mSelectedFlag2 = null;
        raceParams.mSecondsToStart = 5;
        raceParams.mSecondsAfterFinish = 5;
        raceParams.mLaps = 1;
        raceParams.mChampionship = mChamp;
        raceParams.mReverseTrack = mChamp.GetCurrentTrackReverse();
        raceParams.mAutomaticGearbox = true;
        raceParams.mAutomaticGearbox2 = true;
        raceParams.mCarSetup = 0;
        raceParams.mCarSetup2 = 0;
        raceParams.mRemotePlayerNamesOn = false;

        raceParams.mAutoBrakes = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
        raceParams.mAutoBrakes2 = CCarSetupWindow.GetAutobrakes("CarSetupWindow2");
    }

    protected override void OnOpen()
    {
        // Only category 0 is used; it seeds the championship and picks the cars offered in the car
        // setup window.
        int categoryIndex = 0;

        mChamp = CChampionship.Create(mMode, mLength, categoryIndex);
        mFinished = false;

        // These callbacks live on other named windows and stay in place until OnClose replaces
        // them with null.
        CWindowManager.SetCloseCallback("RaceWindow", OnRaceWindowClosed);
        CWindowManager.SetCloseCallback("ChampionshipResultsWindow", OnResultsWindowClosed);
		CWindowManager.SetCloseCallback("RallyResultsWindow", OnResultsWindowClosed);
        CWindowManager.SetCancelCallback("RacePreviewMenu", OnCancelRacePreviewMenu);
        CWindowManager.SetAcceptCallback("QuitChampionshipDialog", OnConfirmQuitChampionship);
        CWindowManager.SetAcceptCallback("SaveProgressDialog", OnConfirmSaveProgress);
        CWindowManager.SetCancelCallback("SaveProgressDialog", OnCancelSaveProgress);
        CWindowManager.SetAcceptCallback("ContinueSavedGameDialog", OnContinueSavedGame);
        CWindowManager.SetCancelCallback("ContinueSavedGameDialog", OnDiscardSavedGame);
        CWindowManager.SetCloseCallback("ChampionshipOverWindow", OnOverWindowClosed);

        // The lap count is hidden and track change and reversing are disabled, since
        // SetupRaceParams takes the track and direction from the championship.
        CWindowManager.HideChildWindow("RacePreviewMenu", "NumLaps", false);
        CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ChangeTrack", false);
        CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ReverseTrack", false);
        CRacePreviewMenu.SetCurrentTrack(mChamp.GetCurrentTrackName());
        CRacePreviewMenu.SetReverseTrack(mChamp.GetCurrentTrackReverse());

        this.SetupRaceParams();
        Framework.CArray<string> availCars = CDatabaseManager.GetCategoryDB().GetAvailableCars(categoryIndex.ToString());
        CCarSetupWindow.SetAvailableCars("CarSetupWindow", availCars);

        CRacePreviewMenu.SetSplitScreen(false);
        CWindowManager.OpenWindow("RacePreviewMenu");
        CWindowManager.OpenWindow("CarSetupWindow");

        // A current event above zero means the new championship already holds progress, so the
        // player is asked to continue it or discard it.
        if (mChamp.GetCurrentEvent() > 0)
        {
            CWindowManager.OpenWindow("ContinueSavedGameDialog");
        }
    }

    protected override void OnClose()
    {
        mChamp = null;

        CWindowManager.SetCloseCallback("RaceWindow", null);
        CWindowManager.SetCloseCallback("ChampionshipResultsWindow", null);
		CWindowManager.SetCloseCallback("RallyResultsWindow", null);
        CWindowManager.SetCancelCallback("RacePreviewMenu", null);
        CWindowManager.SetAcceptCallback("QuitChampionshipDialog", null);
        CWindowManager.SetDialogCallback("QuitRallyDialog", null);
        CWindowManager.SetCloseCallback("ChampionshipOverWindow", null);
    }

    protected override void OnUpdate(Framework.TTime elapsed)
    {
    }

    /// <summary>
    /// Detaches the results-closed callbacks while closing the standings, so the close does not
    /// re-enter OnResultsWindowClosed and open the save dialog again, then attaches them back.
    /// </summary>
    private void CloseClassificationWindowWithoutCallback()
    {
        CWindowManager.SetCloseCallback("ChampionshipResultsWindow", null);
		CWindowManager.SetCloseCallback("RallyResultsWindow", null);

        CWindowManager.CloseWindow("ChampionshipResultsWindow");

        CWindowManager.SetCloseCallback("ChampionshipResultsWindow", OnResultsWindowClosed);
		CWindowManager.SetCloseCallback("RallyResultsWindow", OnResultsWindowClosed);
    }

    /// <summary>
    /// An unfinished race sends the player back to the preview of the same event, because the
    /// championship is not advanced.
    /// </summary>
    private void OnRaceWindowClosed()
    {
        CRaceWindow raceWindow = CWindowManager.GetWindow("RaceWindow") as CRaceWindow;

        if (raceWindow != null)
        {
            CRaceWindow.TResults results = raceWindow.GetRaceResults();

            if (results.mRaceCompleted)
            {
                mJustLoaded = false;

                // Points are applied and drivers sorted before the standings are filled, so the
                // standings window shows the updated order.
                mChamp.UpdateDriverResults(results.mDriverNames, results.mDriverPoints, results.mDriverTimes);
                mChamp.SortByPoints();
                CChampionshipResultsWindow.FillResults(mChamp);
                CWindowManager.OpenWindow("ChampionshipResultsWindow");

                // Advancing comes after the standings are filled, so they still show the event
                // just run; a false return marks the championship finished.
                mFinished = !mChamp.MoveToNextEvent();
            }
            else
            {
                this.ContinueToNextRace();
            }
        }
    }

    /// <summary>
    /// Runs when either results window closes. A finished championship goes to the final screen.
    /// Otherwise the player is offered a save if a profile exists with saving enabled, and without
    /// one the next preview opens directly.
    /// </summary>
    private void OnResultsWindowClosed()
    {
        if (mFinished)
        {
            CChampionshipOverWindow window = CWindowManager.GetWindow("ChampionshipOverWindow") as CChampionshipOverWindow;

            if (window != null)
            {
                // The final screen needs the championship before OpenWindow, because its OnOpen
                // reads the driver's position.
                window.SetChampionship(mChamp);
            }

            CWindowManager.OpenWindow("ChampionshipOverWindow");
        }
        else if (!mJustLoaded)
        {
            if (CProfileManager.Global().CanGetProfile() &&
                CProfileManager.Global().GetProfile().IsSavingEnabled())
            {
                // The standings are reopened to sit behind the save dialog; both answers to the
                // dialog later close them through CloseClassificationWindowWithoutCallback.
                CWindowManager.OpenWindow("ChampionshipResultsWindow");
                CWindowManager.OpenWindow("SaveProgressDialog");
            }
            else
            {
                this.ContinueToNextRace();
            }
        }
    }

    /// <summary>
    /// Points the preview menu at the championship's current event and opens it in single-screen
    /// mode.
    /// </summary>
    private void ContinueToNextRace()
    {
        this.SetupRaceParams();
        CRacePreviewMenu.SetCurrentTrack(mChamp.GetCurrentTrackName());
        CRacePreviewMenu.SetReverseTrack(mChamp.GetCurrentTrackReverse());
        CRacePreviewMenu.SetSplitScreen(false);
        CWindowManager.OpenWindow("RacePreviewMenu");
    }

    private void OnOverWindowClosed()
    {
        this.CloseThis();
        CWindowManager.OpenWindow("SinglePlayerMenu");
    }

    private void OnCancelRacePreviewMenu()
    {
        CWindowManager.OpenWindow("QuitChampionshipDialog");
    }

    private void OnConfirmQuitChampionship()
    {
        CWindowManager.CloseWindow("RacePreviewMenu");
        this.CloseThis();
        CWindowManager.OpenWindow("SinglePlayerMenu");
    }

    /// <summary>
    /// Stores the mode on the registered window instance, where it takes effect at the next OnOpen;
    /// it is ignored if no window named ChampionshipWindow exists.
    /// </summary>
    public static void SetChampionshipMode(CChampionship.EMode mode)
    {
        CChampionshipWindow theWindow = CWindowManager.GetWindow("ChampionshipWindow") as CChampionshipWindow;

        if (theWindow != null)
        {
            theWindow.mMode = mode;
        }
    }

    public static void SetChampionshipLength(CChampionship.ELength length)
    {
        CChampionshipWindow theWindow = CWindowManager.GetWindow("ChampionshipWindow") as CChampionshipWindow;

        if (theWindow != null)
        {
            theWindow.mLength = length;
        }
    }

    private void OnConfirmSaveProgress()
    {
        // The next preview opens first, so a DeviceDisconnectedDialog opened below comes over it
        // and takes the input until it is accepted.
        this.CloseClassificationWindowWithoutCallback();
        this.ContinueToNextRace();

        if (CProfileManager.Global().CanGetProfile())
        {
            if (CProfileManager.Global().GetProfile().StorageDeviceConnected())
            {
                mChamp.SaveProgress();
            }
            else
            {
                CWindowManager.OpenWindow("DeviceDisconnectedDialog");

                // With no connected device, saving is disabled, so later standings skip the save
                // dialog and go straight to the next race.
                CProfileManager.Global().GetProfile().EnableSaving(false);
            }
        }
    }

    private void OnCancelSaveProgress()
    {
        this.CloseClassificationWindowWithoutCallback();
        this.ContinueToNextRace();
    }

    private void OnContinueSavedGame()
    {
        // Shows the saved standings; the flag makes closing them open no save dialog or preview.
        mJustLoaded = true;

        CChampionshipResultsWindow.FillResults(mChamp);
        CWindowManager.OpenWindow("ChampionshipResultsWindow");
    }

    private void OnDiscardSavedGame()
    {
        // Clears the saved progress, then closes and reopens the preview so it shows the track of
        // the reset championship's current event.
        mChamp.Reset();

        CWindowManager.CloseWindow("CarSetupWindow");
        CWindowManager.CloseWindow("RacePreviewMenu");
        this.ContinueToNextRace();
    }
}
