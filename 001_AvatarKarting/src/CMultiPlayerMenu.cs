///////////////////////////////////////////////////////////////////////////////////////
///CMultiPlayerMenu class that shows and manages the multi-player menu
///Creation date: 02/09/2008
///Last Updated: 02/09/2008
///////////////////////////////////////////////////////////////////////////////////////
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

using Framework;
using Framework.Gui;
using Framework.Gfx;
using Framework.Input;
using Framework.Online;

///////////////////////////////////////////////////////////////////////////////////////
/// MULTIPLAYER MENU IMPLEMENTATION
///////////////////////////////////////////////////////////////////////////////////////

public class CMultiPlayerMenu : CWindow
{
	///////////////////////////////////////////////////////////////////////////////////
	/// private variables
	///////////////////////////////////////////////////////////////////////////////////
	private bool mMustPurchaseToContinue;
	/// <summary>
	/// Trial state recorded when the menu opened. OnUpdate compares it with Guide.IsTrialMode every
	/// frame and rebuilds the menu when the two differ.
	/// </summary>
	private bool mTrialMode;

	///////////////////////////////////////////////////////////////////////////////////
	/// public static functions
	///////////////////////////////////////////////////////////////////////////////////
	public static CWindow Create(string name, Rectangle rect, int renderOrder)
	{
		return new CMultiPlayerMenu(name, rect, renderOrder);
	}

	/// <summary>
	/// The window is placed in the scene returned for CScene.ID_COMPOSE. Child buttons, callbacks
	/// and colours are not set up here; that happens in OnOpen each time the menu opens.
	/// </summary>
	public CMultiPlayerMenu(string name, Rectangle rect, int renderOrder) :
		base(name, rect, CEngine.GetScene(CScene.ID_COMPOSE), renderOrder, true)
	{
	}

	///////////////////////////////////////////////////////////////////////////////////
	/// public methods
	///////////////////////////////////////////////////////////////////////////////////
	protected override void OnOpen()
	{
		//Enable the sharing session
		CSharingSession.Global().Enabled = true;

		// All five help panels start hidden. Each gain-focus handler opens the panel for its
		// button, and the matching lose-focus handler closes it again.
		HideChild("SplitScreenHelp", true);
		HideChild("XboxLiveHelp", true);
		HideChild("SystemLinkHelp", true);
		HideChild("GlobalRankingsHelp", true);
		HideChild("LocalRankingsHelp", true);
		// The FullVersion child is visible at open only in trial mode. ShowFullVersionMessage then
		// hides or shows it as focus moves between buttons.
		HideChild("FullVersion", !Guide.IsTrialMode);

		SetAcceptCallback("SplitScreen", OnPlaySplitScreen);
		SetAcceptCallback("XboxLive", OnPlayXboxLive);
		SetAcceptCallback("SystemLink", OnPlaySystemLink);
		SetAcceptCallback("GlobalRankings", OnViewGlobalRankings);
		SetAcceptCallback("LocalRankings", OnViewLocalRankings);

		// Focus callbacks come in pairs. The XboxLive and SystemLink pairs also set and clear the
		// purchase flag through ShowFullVersionMessage, so focus order decides whether accepting a
		// play button is blocked.
		SetGainFocusCallback("SplitScreen", OnSplitScreenGainFocus);
		SetLoseFocusCallback("SplitScreen", OnSplitScreenLoseFocus);
		SetGainFocusCallback("XboxLive", OnXboxLiveGainFocus);
		SetLoseFocusCallback("XboxLive", OnXboxLiveLoseFocus);
		SetGainFocusCallback("SystemLink", OnSystemLinkGainFocus);
		SetLoseFocusCallback("SystemLink", OnSystemLinkLoseFocus);
		SetGainFocusCallback("GlobalRankings", OnGlobalRankingsGainFocus);
		SetLoseFocusCallback("GlobalRankings", OnGlobalRankingsLoseFocus);
		SetGainFocusCallback("LocalRankings", OnLocalRankingsGainFocus);
		SetLoseFocusCallback("LocalRankings", OnLocalRankingsLoseFocus);

		// The purchase flag starts false on every open. Nothing is blocked until a trial user
		// focuses one of the online buttons.
		mTrialMode = Guide.IsTrialMode;
		mMustPurchaseToContinue = false;

		//Disable multiplayer modes on trial mode.
		TColor color = GetButtonColor("SplitScreen");
		// In trial mode the SplitScreen colour is scaled by 0.7 and then given back its old alpha,
		// so the buttons darken without becoming more transparent. For example, an alpha of 1.0
		// stays 1.0 while the RGB values drop to 70%. Outside trial mode the colour is copied
		// unchanged.
		if(Guide.IsTrialMode)
		{
			//Check the alpha is preserved
			float alpha = color.GetAlpha();
			color *= 0.7f;
			color.SetAlpha(alpha);
		}

		// Only the two online buttons receive the colour taken from SplitScreen; SplitScreen
		// itself keeps its own colour.
		SetButtonColor("XboxLive", color);
		SetButtonColor("SystemLink", color);

		// The three play handlers open FeatureNotAvailableDialog while the purchase flag is set;
		// accepting that dialog leads to OnPurchase.
		CWindowManager.SetAcceptCallback("FeatureNotAvailableDialog", OnPurchase);

		// Presence is updated only when a profile can be fetched; without one this step is
		// skipped.
		if(CProfileManager.Global().CanGetProfile())
		{
			CProfileManager.Global().GetProfile().SetPresenceMode(GamerPresenceMode.Multiplayer);
		}
	}

	protected override void OnClose()
	{
	}

	protected override void OnUpdate(TTime elapsed)
	{
		// When trial mode changes while the menu is open, for example after the full version is
		// bought, the menu is closed and reopened. Reopening runs OnOpen again, which redoes the
		// dimming, the FullVersion visibility and the snapshot.
		if(mTrialMode != Guide.IsTrialMode)
		{
			CloseThis();
			CWindowManager.OpenWindow("MultiPlayerMenu");
		}
	}

	///////////////////////////////////////////////////////////////////////////////////
	/// protected methods
	///////////////////////////////////////////////////////////////////////////////////
	public override void OnCancel()
	{
		base.OnCancel();

		CWindowManager.OpenWindow("MainMenu");
	}

	private void OnPlaySplitScreen()
	{
		// The flag can only be set in trial mode while an online button has focus. Focusing
		// SplitScreen clears it, so this branch rarely fires here.
		if(mMustPurchaseToContinue)
		{
			CWindowManager.OpenWindow("FeatureNotAvailableDialog");
			return;
		}
		else
		{
			// The sharing session is switched off before leaving this menu, as the two online
			// handlers also do.
			CSharingSession.Global().Enabled = false;
			CloseThis();
			// After the race window closes, control returns to this menu through
			// OnSplitScreenRaceFinished, which also clears this callback.
			CWindowManager.SetCloseCallback("SplitScreenRaceWindow", OnSplitScreenRaceFinished);
			CWindowManager.SetCancelCallback("RacePreviewMenu", OnCancelRacePreview);
			// Split screen shows the lap count and lets the player change or reverse the track in
			// the race preview.
			CWindowManager.HideChildWindow("RacePreviewMenu", "NumLaps", false);
			CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ChangeTrack", true);
			CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ReverseTrack", true);

			//Set a default setup here and prefill the
			//database record.
			int categoryIndex = 0;
			// The shared global race parameters are overwritten with a fixed two-player setup:
			// both cars human-driven, the same car key and colour, one lap, 5 seconds before the
			// start and after the finish, and automatic gearboxes.
			CRaceParams param = CRaceParams.Global();
			param.mType = CRaceParams.EType.SPLITSCREEN;
			param.mTrackData = CDatabaseManager.GetTrackDB().GetRecord("11");
			param.mNumCars = 2;
			param.mNumHumanDrivers = 2;
			param.mSelectedCar = "00";
			param.mSelectedCar2 = "00";
			param.mSelectedColor = new TColor(1.0f, 0.0f, 1.0f);
			param.mSelectedColor2 = new TColor(1.0f, 0.0f, 1.0f);
			param.mSelectedFlag = null;
			param.mSelectedFlag2 = null;
			param.mSecondsToStart = 5;
			param.mSecondsAfterFinish = 5;
			param.mLaps = 1;
			param.mChampionship = null;
			param.mReverseTrack = false;
			param.mAutomaticGearbox = true;
			param.mAutomaticGearbox2 = true;
			param.mCarSetup = 0;
			param.mCarSetup2 = 0;
			param.mRemotePlayerNamesOn = false;
			// Autobrake settings are read back from each player's car setup window, so earlier
			// choices there carry over.
			param.mAutoBrakes = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
			param.mAutoBrakes2 = CCarSetupWindow.GetAutobrakes("CarSetupWindow2");

			// Category index 0 is passed as the string key "0". Both setup windows receive the
			// same list of cars.
			CArray<string> availableCars = CDatabaseManager.GetCategoryDB().GetAvailableCars(categoryIndex.ToString());

			CCarSetupWindow.SetAvailableCars("CarSetupWindow", availableCars);
			CCarSetupWindow.SetAvailableCars("CarSetupWindow2", availableCars);

			CWindowManager.OpenWindow("Player2StartWindow");
		}
	}

	private void OnPlayXboxLive()
	{ 
		if(mMustPurchaseToContinue)
		{
			CWindowManager.OpenWindow("FeatureNotAvailableDialog");
			return;
		}

		// If there is no profile, or the profile may not play online, a dialog is shown whose
		// accept button opens sign-in. The menu stays open in that case.
		if(!CProfileManager.Global().CanGetProfile() ||
			!CProfileManager.Global().GetProfile().OnlineAllowed())
		{
			CWindowManager.SetAcceptCallback("ProfileCannotPlayOnlineDialog", OnConfirmSignIn);
			CWindowManager.OpenWindow("ProfileCannotPlayOnlineDialog");
			return;
		}

		CSharingSession.Global().Enabled = false;

        CloseThis(); //Close current menu
        // true selects Live sessions in SessionsWindow; OnPlaySystemLink passes false for the same
        // window.
        CSessionsWindow.SetLiveSession(true);
        CWindowManager.OpenWindow("SessionsWindow"); //Enter the game
    }

    private void OnPlaySystemLink()
    {
		if(mMustPurchaseToContinue)
		{
			CWindowManager.OpenWindow("FeatureNotAvailableDialog");
			return;
		}

		CSharingSession.Global().Enabled = false;

        CloseThis(); //Close current menu
        CSessionsWindow.SetLiveSession(false);
        CWindowManager.OpenWindow("SessionsWindow"); //Enter the game
    }

    private void OnViewGlobalRankings()
    {
        // The rankings mode is set before the window is opened, so the same window serves both
        // global and local rankings.
        CMultiPlayerRankingsWindow.SetLocal(false);
        CWindowManager.OpenWindow("MultiPlayerRankingsWindow");
    }

    private void OnViewLocalRankings()
    {
        CMultiPlayerRankingsWindow.SetLocal(true);
        CWindowManager.OpenWindow("MultiPlayerRankingsWindow");
    }

    private void OnSplitScreenRaceFinished()
    {
        // One-shot: the callback OnPlaySplitScreen set is cleared.
        CWindowManager.SetCloseCallback("SplitScreenRaceWindow", null);
       	CWindowManager.OpenWindow("MultiPlayerMenu");
    }

    private void OnCancelRacePreview()
    {
        // The cancel callback set by OnPlaySplitScreen is cleared here, so it does not stay
        // attached to the preview menu after returning.
        CWindowManager.CloseWindow("RacePreviewMenu");
		CWindowManager.SetCancelCallback("RacePreviewMenu", null);
        CWindowManager.OpenWindow("MultiPlayerMenu");
    }

    private void OnSplitScreenGainFocus()
    {
		// Focusing a non-online button clears the purchase flag and hides FullVersion, so split
		// screen and the rankings are never blocked.
		ShowFullVersionMessage(false);
        CWindowManager.OpenChildWindow("MultiPlayerMenu", "SplitScreenHelp");
    }

	private void OnSplitScreenLoseFocus()
	{
        CWindowManager.CloseChildWindow("MultiPlayerMenu", "SplitScreenHelp");
	}

    private void OnXboxLiveGainFocus()
    {
        CWindowManager.OpenChildWindow("MultiPlayerMenu", "XboxLiveHelp");
		// In trial mode, focusing an online button shows FullVersion and sets the purchase flag,
		// so accepting the button opens the dialog instead of a session.
		ShowFullVersionMessage(true);
    }

	private void OnXboxLiveLoseFocus()
	{
        CWindowManager.CloseChildWindow("MultiPlayerMenu", "XboxLiveHelp");
		ShowFullVersionMessage(false);
	}

    private void OnSystemLinkGainFocus()
    {
        CWindowManager.OpenChildWindow("MultiPlayerMenu", "SystemLinkHelp");
		ShowFullVersionMessage(true);
    }

	private void OnSystemLinkLoseFocus()
	{
        CWindowManager.CloseChildWindow("MultiPlayerMenu", "SystemLinkHelp");
		ShowFullVersionMessage(false);
	}

    private void OnGlobalRankingsGainFocus()
    {
		ShowFullVersionMessage(false);
        CWindowManager.OpenChildWindow("MultiPlayerMenu", "GlobalRankingsHelp");
    }

	private void OnGlobalRankingsLoseFocus()
	{
        CWindowManager.CloseChildWindow("MultiPlayerMenu", "GlobalRankingsHelp");
	}

    private void OnLocalRankingsGainFocus()
    {
		ShowFullVersionMessage(false);
        CWindowManager.OpenChildWindow("MultiPlayerMenu", "LocalRankingsHelp");
    }

	private void OnLocalRankingsLoseFocus()
	{
        CWindowManager.CloseChildWindow("MultiPlayerMenu", "LocalRankingsHelp");
	}

	/// <summary>
	/// Returns a default TColor when the child is missing or is not a CButton.
	/// </summary>
	private TColor GetButtonColor(string buttonName)
	{
		TColor color = new TColor();
		CWindow window = GetChild(buttonName);
		if (window != null)
		{
			CButton b = window as CButton;
			if (b != null)
			{
				color = b.GetColor();
			}
		}
		return color;
	}

	private void SetButtonColor(string buttonName, TColor col)
	{
		CWindow window = GetChild(buttonName);
		if (window != null)
		{
			CButton b = window as CButton;
			if (b != null)
			{
				b.ChangeColor(col);
			}
		}
	}

	/// <summary>
	/// Outside trial mode nothing changes here, so the purchase flag stays false and no play
	/// handler is blocked.
	/// </summary>
	private void ShowFullVersionMessage(bool show)
	{
		if(Guide.IsTrialMode)
		{
			HideChild("FullVersion", !show);
			mMustPurchaseToContinue = show;
		}
	}

	private void OnPurchase()
	{
		// The marketplace opens only for a profile that may make purchases. Exceptions from Guide
		// are caught and ignored, so a failed call leaves the menu running.
		if(CProfileManager.Global().CanGetProfile() &&
			CProfileManager.Global().GetProfile().PurchaseAllowed())
		{
			try
			{
				Guide.ShowMarketplace(CReader.First().GetCurrentPlayerIndex());
			}
			catch(Exception)
			{
			}
		}
		else
		{
			// Without a profile that can purchase, a dialog is shown whose accept button opens
			// sign-in.
			CWindowManager.SetAcceptCallback("ProfileCannotPurchaseDialog", OnConfirmSignIn);
			CWindowManager.OpenWindow("ProfileCannotPurchaseDialog");
		}
	}

	private void OnConfirmSignIn()
	{
		try
		{
			// Asks Guide for one sign-in pane limited to online profiles; any exception is
			// ignored.
			Guide.ShowSignIn(1, true);
		}
		catch(Exception)
		{
		}
	}
}

///////////////////////////////////////////////////////////////////////////////////////
/// END Of FILE
///////////////////////////////////////////////////////////////////////////////////////
