using System;
using Framework;
using Framework.Gfx;
using Framework.Input;
using Framework.Gui;
using Framework.Audio;
using Microsoft.Xna.Framework;
using CEngine = Framework.Gfx.CEngine;

public class CSinglePlayerMenu : CWindow
{
	public CSinglePlayerMenu(string name, Rectangle rect, int renderOrder)
		: base(name, rect, CEngine.GetScene(CScene.ID_COMPOSE), renderOrder, true)
	{
	}

	public static CWindow Create(string name, Rectangle rect, int renderOrder)
	{
		return new CSinglePlayerMenu(name, rect, renderOrder);
	}

	// ****************************** protected methods ******************************

	protected override void OnOpen()
	{
		CSharingSession.Global().Enabled = true;
		HideChild("TimeTrialHelp", true);
		HideChild("SingleRaceHelp", true);
		HideChild("ShortChampionshipHelp", true);
		HideChild("FullChampionshipHelp", true);
		HideChild("GlobalRankingsHelp", true);
		HideChild("LocalRankingsHelp", true);
		HideChild("FullVersion", !Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode);

		SetAcceptCallback("SingleRace", OnPlaySingleRace);
		SetAcceptCallback("TimeTrial", OnPlayTimeTrial);
		SetAcceptCallback("ShortChampionship", OnPlayShortChampionship);
		SetAcceptCallback("FullChampionship", OnPlayFullChampionship);
		SetAcceptCallback("GlobalRankings", OnViewGlobalRankings);
		SetAcceptCallback("LocalRankings", OnViewLocalRankings);
		SetGainFocusCallback("TimeTrial", OnTimeTrialGainFocus);
		SetLoseFocusCallback("TimeTrial", OnTimeTrialLoseFocus);
		SetGainFocusCallback("SingleRace", OnSingleRaceGainFocus);
		SetLoseFocusCallback("SingleRace", OnSingleRaceLoseFocus);
		SetGainFocusCallback("ShortChampionship", OnShortChampGainFocus);
		SetLoseFocusCallback("ShortChampionship", OnShortChampLoseFocus);
		SetGainFocusCallback("FullChampionship", OnFullChampGainFocus);
		SetLoseFocusCallback("FullChampionship", OnFullChampLoseFocus);
		SetGainFocusCallback("GlobalRankings", OnGlobalRankingsGainFocus);
		SetLoseFocusCallback("GlobalRankings", OnGlobalRankingsLoseFocus);
		SetGainFocusCallback("LocalRankings", OnLocalRankingsGainFocus);
		SetLoseFocusCallback("LocalRankings", OnLocalRankingsLoseFocus);
		
		// Keeps the trial state seen on opening so that OnUpdate can notice a change.
		mTrialMode = Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode;
		mMustPurchaseToContinue = false;
		TColor col = GetButtonColor("SingleRace");
		// In trial mode the championship buttons take the "SingleRace" colour darkened to 70%, for
		// example 1.0 becomes 0.7 per channel; the alpha is saved first and put back so the
		// buttons do not fade as well.
		if(Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode)
		{
			float alpha = col.GetAlpha();
			col = col *0.7f;
			col.SetAlpha(alpha);
		}
		SetButtonColor("ShortChampionship", col);
		SetButtonColor("FullChampionship", col);
		// The "Purchase" choice in the shared "FeatureNotAvailableDialog" is routed to this menu
		// each time it opens.
		CWindowManager.SetAcceptCallback("FeatureNotAvailableDialog", OnPurchase);
		
		if(CProfileManager.Global().CanGetProfile() == true)
		{
			CProfileManager.Global().GetProfile().SetPresenceMode(Microsoft.Xna.Framework.GamerServices.GamerPresenceMode.SinglePlayer);
		}    
	}

	protected override void OnClose()
	{
	}

    protected override void OnUpdate(TTime elapsed)
    {
        // IsTrialMode can change while the menu is open, after a purchase for example; reopening
        // reruns OnOpen so the greyed buttons, the "FullVersion" child and the purchase flag match
        // the new state.
        if (mTrialMode != Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode)
        {
            // if the app has just entered or exited trial mode,
            // close the this menu and re-open it to refresh the interface
            CloseThis();
            CWindowManager.OpenWindow("SinglePlayerMenu");
        }
    }

	public override void OnCancel()
	{
		base.OnCancel();
		CWindowManager.OpenWindow("MainMenu");
	}

	// ****************************** private methods ******************************

	// called when player selects the "Time Trial" button
	private void OnPlayTimeTrial()
	{
		// Set only while a championship button has focus in trial mode, so selecting that button
		// opens the purchase dialog instead of a race.
		if (mMustPurchaseToContinue)
		{
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
		}
		else
		{
			// Sharing is turned off before the menu closes and the race setup starts; OnOpen turns
			// it back on when this menu reopens.
			CSharingSession.Global().Enabled = false;
			
			CloseThis();

			// set callback when race finishes
			CWindowManager.SetCloseCallback("RaceWindow", OnSingleRaceFinished);
			CWindowManager.SetCancelCallback("RacePreviewMenu", OnCancelSingleRacePreview);

			// get race parameters
			int driverClass = 0;
			CRaceParams raceParams = CRaceParams.Global();
			raceParams.mType = CRaceParams.EType.TIMETRIAL;
			raceParams.mTrackData = CDatabaseManager.GetTrackDB().GetRecord("11");
			// Time trial puts only the player's car on the track for one lap, so the lap count
			// child is hidden in the preview.
			raceParams.mNumCars = 1;	// just the player's car
			raceParams.mNumHumanDrivers = 1;
			raceParams.mSelectedCar = "00";
			raceParams.mSelectedCar2 = "00";
			raceParams.mSelectedColor = new TColor(1.0f, 0.0f, 1.0f);
			raceParams.mSelectedColor2 = new TColor(1.0f, 0.0f, 1.0f);
			raceParams.mSelectedFlag = null;
			raceParams.mSelectedFlag2 = null;
			raceParams.mSecondsToStart = 5;
			raceParams.mSecondsAfterFinish = 5;
			raceParams.mLaps = 1;
			raceParams.mChampionship = null;
			raceParams.mReverseTrack = false;
			raceParams.mAutomaticGearbox = true;
			raceParams.mAutomaticGearbox2 = true;
			raceParams.mCarSetup = 0;
			raceParams.mCarSetup2 = 0;
			raceParams.mRemotePlayerNamesOn = false;
			raceParams.mAutoBrakes = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
			raceParams.mAutoBrakes2 = CCarSetupWindow.GetAutobrakes("CarSetupWindow2");
			
			// enable/disable buttons
			CWindowManager.HideChildWindow("RacePreviewMenu", "NumLaps", true);
			CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ChangeTrack", true);
			CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ReverseTrack", true);

			// make available cars
			CArray<string> availableCars = CDatabaseManager.GetCategoryDB().GetAvailableCars(driverClass.ToString());
			CCarSetupWindow.SetAvailableCars("CarSetupWindow", availableCars);

			// open pre-race menus in single screen mode
			CRacePreviewMenu.SetSplitScreen(false);
			CWindowManager.OpenWindow("RacePreviewMenu");
			CWindowManager.OpenWindow("CarSetupWindow");
		}
	}

	// called when player selects the "Single Race" button
	private void OnPlaySingleRace()
	{
		if (mMustPurchaseToContinue)
		{
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
		}
		else
		{
			CSharingSession.Global().Enabled = false;

			CloseThis();

			// set callback when race finishes
			CWindowManager.SetCloseCallback("RaceWindow", OnSingleRaceFinished);
			CWindowManager.SetCancelCallback("RacePreviewMenu", OnCancelSingleRacePreview);

			// get race parameters
			int driverClass = 0;
			CRaceParams raceParams = CRaceParams.Global();
			raceParams.mType = CRaceParams.EType.SINGLE;
			raceParams.mTrackData = CDatabaseManager.GetTrackDB().GetRecord("11");
			// The player's car plus every driver of class 0 in the driver database.
			raceParams.mNumCars = 1 + CDatabaseManager.GetDriverDB().GetDriverCount(driverClass);
			raceParams.mNumHumanDrivers = 1;
			raceParams.mSelectedCar = "00";
			raceParams.mSelectedCar2 = "00";
			raceParams.mSelectedColor = new TColor(1.0f, 0.0f, 1.0f);
			raceParams.mSelectedColor2 = new TColor(1.0f, 0.0f, 1.0f);
			raceParams.mSelectedFlag = null;
			raceParams.mSelectedFlag2 = null;
			raceParams.mSecondsToStart = 5;
			raceParams.mSecondsAfterFinish = 5;
			raceParams.mLaps = 4;
			raceParams.mChampionship = null;
			raceParams.mReverseTrack = false;
			raceParams.mAutomaticGearbox = true;
			raceParams.mAutomaticGearbox2 = true;
			raceParams.mCarSetup = 0;
			raceParams.mCarSetup2 = 0;
			raceParams.mRemotePlayerNamesOn = false;
			raceParams.mAutoBrakes = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
			raceParams.mAutoBrakes2 = CCarSetupWindow.GetAutobrakes("CarSetupWindow2");
			
			// enable/disable buttons
			CWindowManager.HideChildWindow("RacePreviewMenu", "NumLaps", false);
			CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ChangeTrack", true);
			CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ReverseTrack", true);

			// make available cars
			CArray<string> availableCars = CDatabaseManager.GetCategoryDB().GetAvailableCars(driverClass.ToString());
			CCarSetupWindow.SetAvailableCars("CarSetupWindow", availableCars);

			// open pre-race menus in single screen mode
			CRacePreviewMenu.SetSplitScreen(false);
			CWindowManager.OpenWindow("RacePreviewMenu");
			CWindowManager.OpenWindow("CarSetupWindow");
		}
	}

	// called when player selects the "Short Championship" button
	private void OnPlayShortChampionship()
	{
		if (mMustPurchaseToContinue)
		{
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
		}
		else
		{
			CSharingSession.Global().Enabled = false;
			
			CloseThis();

			// set championship mode
			CChampionshipWindow.SetChampionshipMode(CChampionship.EMode.SINGLE_PLAYER);

			// set championship length
			CChampionshipWindow.SetChampionshipLength(CChampionship.ELength.SHORT);
			
			CWindowManager.OpenWindow("ChampionshipWindow");
		}
	}

	// called when player selects the "Full Championship" button
	private void OnPlayFullChampionship()
	{
		if (mMustPurchaseToContinue)
		{
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
		}
		else
		{
			CSharingSession.Global().Enabled = false;
			
			CloseThis();

			// set championship mode
			CChampionshipWindow.SetChampionshipMode(CChampionship.EMode.SINGLE_PLAYER);

			// set championship length
			CChampionshipWindow.SetChampionshipLength(CChampionship.ELength.FULL);
			
			CWindowManager.OpenWindow("ChampionshipWindow");
		}
	}

    private void OnViewGlobalRankings()
    {
		CSinglePlayerRankingsWindow.SetLocal(false);
		CWindowManager.OpenWindow("SinglePlayerRankingsWindow");
    }

    private void OnViewLocalRankings()
    {
		CSinglePlayerRankingsWindow.SetLocal(true);
        CWindowManager.OpenWindow("SinglePlayerRankingsWindow");
    }

	// called when a single race has finished
	private void OnSingleRaceFinished()
	{
		// Cleared so that a race window opened from another menu does not return here.
		CWindowManager.SetCloseCallback("RaceWindow", null);
		CWindowManager.OpenWindow("SinglePlayerMenu");
	}
	
	// called when a single race has been cancelled in preview mode
	private void OnCancelSingleRacePreview()
	{
		CWindowManager.CloseWindow("RacePreviewMenu");
		// The cancel callback is removed once used, for the same reason as the close callback
		// after a race.
		CWindowManager.SetCancelCallback("RacePreviewMenu", null);
		CWindowManager.OpenWindow("SinglePlayerMenu");
	}

	// called when the TimeTrial button gains focus
	private void OnTimeTrialGainFocus()
	{
		// Clears any message and purchase flag left behind by a championship button before a mode
		// that is open in trial.
		ShowFullVersionMessage(false);
		CWindowManager.OpenChildWindow("SinglePlayerMenu", "TimeTrialHelp");
	}

	// called when the TimeTrial button loses focus
	private void OnTimeTrialLoseFocus()
	{
		CWindowManager.CloseChildWindow("SinglePlayerMenu", "TimeTrialHelp");
	}

	// called when the SingleRace button gains focus
	private void OnSingleRaceGainFocus()
	{
		ShowFullVersionMessage(false);
		CWindowManager.OpenChildWindow("SinglePlayerMenu", "SingleRaceHelp");
	}

	// called when the SingleRace button loses focus
	private void OnSingleRaceLoseFocus()
	{
		CWindowManager.CloseChildWindow("SinglePlayerMenu", "SingleRaceHelp");
	}

	// called when the ShortChamp button gains focus
	private void OnShortChampGainFocus()
	{
		// The championship buttons are the only ones that show the purchase message, so in trial
		// mode focusing them arms mMustPurchaseToContinue.
		CWindowManager.OpenChildWindow("SinglePlayerMenu", "ShortChampionshipHelp");
		ShowFullVersionMessage(true);
	}

	// called when the ShortChamp button loses focus
	private void OnShortChampLoseFocus()
	{
		CWindowManager.CloseChildWindow("SinglePlayerMenu", "ShortChampionshipHelp");
		ShowFullVersionMessage(false);
	}

	// called when the FullChamp button gains focus
	private void OnFullChampGainFocus()
	{
		CWindowManager.OpenChildWindow("SinglePlayerMenu", "FullChampionshipHelp");
		ShowFullVersionMessage(true);
	}

	// called when the FullChamp button loses focus
	private void OnFullChampLoseFocus()
	{
		CWindowManager.CloseChildWindow("SinglePlayerMenu", "FullChampionshipHelp");
		ShowFullVersionMessage(false);
	}

	// called when the GlobalRankings button gains focus
	private void OnGlobalRankingsGainFocus()
	{
		ShowFullVersionMessage(false);
		CWindowManager.OpenChildWindow("SinglePlayerMenu", "GlobalRankingsHelp");
	}

	// called when the GlobalRankings button loses focus
	private void OnGlobalRankingsLoseFocus()
	{
		CWindowManager.CloseChildWindow("SinglePlayerMenu", "GlobalRankingsHelp");
	}

	// called when the LocalRankings button gains focus
	private void OnLocalRankingsGainFocus()
	{
		ShowFullVersionMessage(false);
		CWindowManager.OpenChildWindow("SinglePlayerMenu", "LocalRankingsHelp");
	}

	// called when the LocalRankings button loses focus
	private void OnLocalRankingsLoseFocus()
	{
		CWindowManager.CloseChildWindow("SinglePlayerMenu", "LocalRankingsHelp");
	}

	// gets the colour of the button with the given name
	private TColor GetButtonColor(string buttonName)
	{
		TColor col = new TColor();
		
		CWindow window = GetChild(buttonName);
		if(window != null)
		{
			CButton button = window as CButton;
			if(button != null)
			{
				col = button.GetColor();
			}
		}
		
		return col;
	}
	
	// sets the colour of the button with the given name
	private void SetButtonColor(string buttonName, TColor col)
	{
		CWindow window = GetChild(buttonName);
		if(window != null)
		{
			CButton button = window as CButton;
			if(button != null)
			{
				button.ChangeColor(col);
			}
		}		
	}
	
	// shows a "Full Version required" message
	private void ShowFullVersionMessage(bool show)
	{
		// Has no effect outside trial mode, so the full version can never be blocked by this flag.
		if(Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode)
		{
			HideChild("FullVersion", !show);
			mMustPurchaseToContinue = show;
		}
	}

    // called when player selects the Purchase button from the FeatureNotAvailableDialog window
    private void OnPurchase()
    {
        // ShowMarketplace is called only for a profile allowed to buy; otherwise the player is
        // offered the sign-in dialog.
        if (CProfileManager.Global().CanGetProfile() && CProfileManager.Global().GetProfile().PurchaseAllowed())
        {
            try
            {
                Microsoft.Xna.Framework.GamerServices.Guide.ShowMarketplace(CReader.First().GetCurrentPlayerIndex());
            }
            catch
            {
                // attemping to show the marketplace screen fails if the user is not signed-in
            }
        }
        else
        {
			CWindowManager.SetAcceptCallback("ProfileCannotPurchaseDialog", OnConfirmSignIn);
			CWindowManager.OpenWindow("ProfileCannotPurchaseDialog");
        }
    }

    // called when player accepts the ProfileCannotPurchaseDialog window
    private void OnConfirmSignIn()
    {
        try
        {
            // Asks for one pane, online profiles only; any error from the guide is ignored and the
            // menu carries on.
            Microsoft.Xna.Framework.GamerServices.Guide.ShowSignIn(1, true);
        }
        catch
        {
        }
    }

	// ****************************** private attributes ******************************
	
	private bool mMustPurchaseToContinue;
	
	private bool mTrialMode;
	
} // end of class CSinglePlayerMenu
