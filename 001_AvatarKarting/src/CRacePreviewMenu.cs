/*
 * Runs the menu where the player picks a track, lap count, gearbox, setup and reverse option
 * before a race, then copies those choices and the car setup windows' choices into
 * CRaceParams.Global() and opens the loading screen. Spinner callbacks keep the selected track and
 * laps in fields as the player changes them, and static setters let other code move this window's
 * spinners. In trial mode, a car or track not available in the demo locks the start button, which
 * opens a purchase dialog instead. The window remembers the trial state when it opens and reopens
 * itself if that state later changes.
 */
using System.Linq;
using Framework;
using Framework.Gfx;
using Framework.Online;
using Framework.Gui;
using System.Xml;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

using Framework.Input;
public class CRacePreviewMenu : CWindow
{
    private CArray<string> mAvailableTracks;
    private string mSelectedTrackName;
    /// <summary>
    /// Index into mAvailableTracks; it also becomes the race's track index when the race starts.
    /// </summary>
    private int mSelectedTrackIndex;
    private int mSelectedLaps;
    private bool mCarIsLocked;
    private bool mTrackIsLocked;
    private bool mTrialMode;
    private bool mSplitScreen;

    /// <summary>
    /// Constructor.
    /// </summary>
    public CRacePreviewMenu(string name, Rectangle rect, int renderOrder) : base(name, rect, CEngine.GetScene(CScene.ID_COMPOSE), renderOrder, true)
    {
        mSelectedTrackName = null;
        mSelectedTrackIndex = 0;
        mSelectedLaps = 2;

        // Collect list of track names
        mAvailableTracks = CDatabaseManager.GetTrackDB().GetTrackNames(true);
        
        mCarIsLocked = false;
        mTrackIsLocked = false;

        mSplitScreen = false;
    }

    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CRacePreviewMenu(name, rect, renderOrder);
    }

    protected override void OnOpen()
    {
        // Reset last selected track name
        mSelectedTrackName = null;
        mSelectedTrackIndex = 0;
        mCarIsLocked = false;
        mTrackIsLocked = false;
 
        // A snapshot of the trial state, compared with the live value in OnUpdate.
        mTrialMode = Guide.IsTrialMode;

        // Link callbacks
        SetAcceptCallback("StartRace", OnStartRace);
        SetAcceptCallback("CarSetup", OnCarSetup);

        // The car setup button is hidden for split-screen races.
        HideChild("CarSetup", CRaceParams.Global().SplitScreen());


        HideChild("FullVersion", !Guide.IsTrialMode);
        HideChild("TrackPreviewFullVersion", !Guide.IsTrialMode);

        // Hide Reverse track spinner for time trials
        HideChild("ReverseTrack", CRaceParams.Global().TimeTrial());

        CWindowManager.SetAcceptCallback("FeatureNotAvailableDialog", OnPurchase);

        // Initialize track selection spinner
        CSpinner spinner = GetSpinner("ChangeTrack", "ChangeTrackSpinner");
        if (spinner != null)
        {
            spinner.SetChangeValueCallback(OnTrackSelection);
            // The spinner covers every index of the track list, e.g. 6 tracks give values 0 to 5.
            spinner.SetMaxValue(mAvailableTracks.Size() - 1);
        }

        spinner = GetSpinner("ReverseTrack", "ReverseTrackSpinner");
        if (spinner != null && CRaceParams.Global().TimeTrial())
        {
            spinner.SetValue(0);
        }


        spinner = GetSpinner("NumLaps", "NumLapsSpinner");
        if (spinner != null)
        {
            spinner.SetChangeValueCallback(OnNumLapsSelection);
            bool championship = CRaceParams.Global().Championship();
            // Championships require at least the spinner's value 2; other race types allow value
            // 0.
            spinner.SetMinValue(championship ? 2 : 0);
        }


    }

    protected override void OnClose()
    {
    }

    protected override void OnUpdate(TTime elapsed)
    {
        if (mTrialMode != Guide.IsTrialMode)
        {
            // When the trial state changes, for example after a purchase, the menu closes and
            // reopens so OnOpen rebuilds every trial-dependent element.
            CloseThis();
            CWindowManager.OpenWindow("RacePreviewMenu");
        }
    }

    private void OnStartRace()
    {
		// A locked car or track blocks the start and opens the purchase dialog instead.
		if(mCarIsLocked || mTrackIsLocked)
		{
		    CWindowManager.OpenWindow("FeatureNotAvailableDialog");
			return;
		}

        CRaceParams data = CRaceParams.Global();

        // CAR
        data.mSelectedCar = CCarSetupWindow.GetSelectedCar("CarSetupWindow");
        data.mSelectedCar2 = CCarSetupWindow.GetSelectedCar("CarSetupWindow2");

        // COLOR
        data.mSelectedColor = CCarSetupWindow.GetSelectedColor("CarSetupWindow");
        data.mSelectedColor2 = CCarSetupWindow.GetSelectedColor("CarSetupWindow2");

        // FLAG
        data.mSelectedFlag = CCarSetupWindow.GetSelectedFlag("CarSetupWindow");
        data.mSelectedFlag2 = CCarSetupWindow.GetSelectedFlag("CarSetupWindow2");
        
        // TRACK
        if (mSelectedTrackName != null)
        {
            // If no track was ever picked, the track record from the previous race is left in
            // place.
            data.mTrackData = CDatabaseManager.GetTrackDB().GetRecord(mSelectedTrackName);
        }
        data.mTrackIndex = mSelectedTrackIndex;

        // GEARBOX
        data.mAutomaticGearbox = GetGearboxIsAutomatic();

        // SETUP
        data.mCarSetup = GetCarSetupIndex();

        // LAPS
        data.mLaps = data.TimeTrial() ? 99 : mSelectedLaps;

        // REVERSED
        CWindow reverseTrackWindow = GetChild("ReverseTrack");
        // The reverse flag is only read when that child can take focus; otherwise mReverseTrack
        // keeps its previous value.
        if(reverseTrackWindow != null && reverseTrackWindow.CanGetFocus())
        { 
            CSpinner reverseSpinner = reverseTrackWindow.GetChild("ReverseTrackSpinner") as CSpinner;
            if (reverseSpinner != null)
            {
                data.mReverseTrack = (reverseSpinner.GetValue() == 1);
            }
        }

        // TECH
        data.mAutoBrakes = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
        data.mAutoBrakes2 = CCarSetupWindow.GetAutobrakes("CarSetupWindow2");
        data.mSteeringBias = CCarSetupWindow.GetSteeringBias("CarSetupWindow");
        data.mSteeringBias2 = CCarSetupWindow.GetSteeringBias("CarSetupWindow2");

        // The menu closes before the loading window opens, and that window is told whether the
        // race is split-screen.
        CloseThis();

        // Go to loading screen
        CLoadingWindow.SetSplitScreen(data.SplitScreen());
        CWindowManager.OpenWindow("LoadingWindow");
    }

    private void OnCarSetup()
    {
        CWindowManager.OpenWindow("CarSetupWindow");
    }

    /// <param name="value"></param>
    private void OnTrackSelection(int value)
    {
        CSpinner spinner = GetSpinner("ChangeTrack", "ChangeTrackSpinner");
        if (spinner != null)
        {
            // Values outside the track list are ignored, leaving the previous selection in place.
            if (mAvailableTracks != null && value >= 0 && value < mAvailableTracks.Size())
            {
                mSelectedTrackIndex = value;
                mSelectedTrackName = mAvailableTracks.Get(value);

                CTrackDatabase.TRecord trackRecord = CDatabaseManager.GetTrackDB().GetRecord(mSelectedTrackName);
                
                CWindow previewWindow = GetChild("TrackPreviewWindow");
                if(previewWindow != null)
                {
                    previewWindow.SetBackground(trackRecord.mPreviewImage);
                }
                
                if(Guide.IsTrialMode)
                {
                    // In trial mode a track not available in the demo sets the lock, and the
                    // full-version message shows if either the car or the track is locked.
                    mTrackIsLocked = !trackRecord.mAvailableInDemo;
                    ShowFullVersionMessage(mCarIsLocked || mTrackIsLocked);
                    HideChild("TrackPreviewFullVersion", trackRecord.mAvailableInDemo);
                }
            }

        }
    }

    /// <param name="value"></param>
    private void OnNumLapsSelection(int value)
    {
        CSpinner spinner = GetSpinner("NumLaps", "NumLapsSpinner");
        if (spinner != null)
        {
            // Laps are parsed from the spinner's text label, not its index, so the label must be
            // plain integer text or XmlConvert throws.
            mSelectedLaps = XmlConvert.ToInt32(spinner.GetValueLabel());
        }
    }

    /// <param name="trackName"></param>
    public static void SetCurrentTrack(string trackName)
    {
        CRacePreviewMenu window = CWindowManager.GetWindow("RacePreviewMenu") as CRacePreviewMenu;
        if (window != null)
        {
            CSpinner spinner = window.GetSpinner("ChangeTrack", "ChangeTrackSpinner");
            if (spinner != null)
            {
                if (window.mAvailableTracks != null)
                {
                    // A name that is not in the list gives a negative index and leaves the spinner
                    // unchanged.
                    int index = window.mAvailableTracks.GetIndex(trackName);
                    if (index >= 0)
                    {
                        spinner.SetValue(index);
                    }
                }
            }
        }
    }

    /// <param name="reverse"></param>
    public static void SetReverseTrack(bool reverse)
    {
        CRacePreviewMenu window = CWindowManager.GetWindow("RacePreviewMenu") as CRacePreviewMenu;
        if (window != null)
        {
            CSpinner spinner = window.GetSpinner("ReverseTrack", "ReverseTrackSpinner");
            if (spinner != null)
            {
                // Spinner value 1 means reversed, matching how OnStartRace reads it back.
                spinner.SetValue(reverse ? 1 : 0);
            }
        }
    }

    /// <param name="split"></param>
    public static void SetSplitScreen(bool split)
    {
        CRacePreviewMenu window = CWindowManager.GetWindow("RacePreviewMenu") as CRacePreviewMenu;
        if (window != null)
        {
            window.mSplitScreen = split;
        }
    }

    private bool GetGearboxIsAutomatic()
    {
        bool returnVal = true;
        CSpinner spinner = GetSpinner("Gearbox", "GearboxSpinner");
        if (spinner != null)
        {
            // Spinner value 0 means automatic; if the spinner cannot be found, automatic is
            // assumed.
            returnVal = (spinner.GetValue() == 0);
        }
        return returnVal;
    }

    private int GetCarSetupIndex()
    {
        int returnVal = 0;
        CSpinner spinner = GetSpinner("Setup", "SetupSpinner");
        if (spinner != null)
        {
            // Falls back to setup 0 if the spinner cannot be found.
            returnVal = spinner.GetValue();
        }
        return returnVal;
    }
    
    private void ShowFullVersionMessage(bool show)
    {
        // Outside trial mode the full-version message is never changed here.
        if(Guide.IsTrialMode)
            HideChild("FullVersion", !show);
    }
	
	private void OnPurchase()
    {
        // If signed in and not an NXE silver user, then we can trigger marketplace
        // Otherwise, we need to ask them to sign in
        if (CProfileManager.Global().CanGetProfile() && CProfileManager.Global().GetProfile().PurchaseAllowed())
        {
            // Any exception from opening the marketplace is swallowed, so the menu stays where it
            // was.
            try { Guide.ShowMarketplace(CReader.First().GetCurrentPlayerIndex()); } catch { }
        }
        else
        {
            // Players who cannot buy are asked to sign in, and accepting that dialog runs
            // OnConfirmSignIn.
            CWindowManager.SetAcceptCallback("ProfileCannotPurchaseDialog", OnConfirmSignIn);
            CWindowManager.OpenWindow("ProfileCannotPurchaseDialog");
        }
    }
    
    private void OnConfirmSignIn()
    {
        // Opens the sign-in guide with one pane for online profiles only; exceptions are swallowed
        // as above.
        try { Guide.ShowSignIn(1, true); } catch { }
    }	
}
