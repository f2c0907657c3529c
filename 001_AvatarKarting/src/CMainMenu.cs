//-----------------------------------------------------------------------------
// CMainMenu.cs
//-----------------------------------------------------------------------------
using System;

using Framework;
using Framework.Audio;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Main menu window. On open it links button names to handlers; while open it reopens itself if the
/// trial state changes.
/// </summary>
public class CMainMenu : CWindow
{
  public CMainMenu(string name, Rectangle rect, int renderOrder) : base(name, rect, Framework.Gfx.CEngine.GetScene(CGame.EScene.eGUI), renderOrder, true)
  {
  }
  /// <summary>
  /// A static factory taking the constructor's parameters and returning the menu as a CWindow.
  /// </summary>
  public static CWindow Create(string name, Rectangle rect, int renderOrder)
  {
    return new CMainMenu(name, rect, renderOrder);
  }

  protected override void OnOpen()
  {
    // The sharing session is turned on whenever this menu opens and off only in OnConfirmQuitGame.
    CSharingSession.Global().Enabled = true;
    SetAcceptCallback("SinglePlayer", OnSinglePlayerGame);
    SetAcceptCallback("MultiPlayer", OnMultiPlayerGame);
    SetAcceptCallback("Options", OnOptionsMenu);
    SetAcceptCallback("Unlock", OnUnlockGame);
    SetAcceptCallback("Credits", OnCreditsWindow);
    SetAcceptCallback("Exit", OnExitGame);

    // The accept action of the credits window is set here through the window manager; it opens the
    // more-games window.
    CWindowManager.SetAcceptCallback("CreditsWindow", OnMoreGames);

    // This snapshot is what OnUpdate compares against to detect a change in trial state.
    mTrialMode = Guide.IsTrialMode;

    HideChild("Unlock", !Guide.IsTrialMode); // Could be "Buy" instead, depends on localization

    // Ensure we set the presence back to the menu if we re-activate
    if (CProfileManager.Global().CanGetProfile())
    {
      CProfileManager.Global().GetProfile().SetPresenceMode(GamerPresenceMode.AtMenu);
    }
  }
  protected override void OnClose()
  {
  }

  protected override void OnUpdate(TTime elapsed)
  {
    // Reopening runs OnOpen again, which hides the Unlock button and takes a new snapshot.
    if (mTrialMode != Guide.IsTrialMode)
    {
      // Transition from trial to retail requires us to re-open this window
      CloseThis();
      CWindowManager.OpenWindow("MainMenu");
    }
  }

  void OnSinglePlayerGame()
  {
    CloseThis();
    CWindowManager.OpenWindow("SinglePlayerMenu");
  }
  void OnMultiPlayerGame()
  {
    CloseThis();
    CWindowManager.OpenWindow("MultiPlayerMenu");
  }
  void OnOptionsMenu()
  {
    // Options opens over the menu without closing it, unlike the single- and multi-player choices.
    CWindowManager.OpenWindow("OptionsMenu");
  }
  void OnUnlockGame()
  {
    if (Guide.IsTrialMode)
    {
      // A purchase needs a profile that may buy. Otherwise a dialog opens whose accept action
      // shows the sign-in prompt.
      if (CProfileManager.Global().CanGetProfile() && CProfileManager.Global().GetProfile().PurchaseAllowed())
      {
        try
        {
          // Any exception from showing the marketplace is swallowed, so the menu simply stays
          // open.
          Guide.ShowMarketplace(CReader.First().GetCurrentPlayerIndex());
        }
        catch { } // Not allowed ?
      }
      else
      {
        CWindowManager.SetAcceptCallback("ProfileCannotPurchaseDialog", OnConfirmSignIn);
        CWindowManager.OpenWindow("ProfileCannotPurchaseDialog");
      }
    }
  }

  void OnConfirmSignIn()
  {
    // As with the marketplace call, a failure to show the sign-in prompt is swallowed.
    try { Guide.ShowSignIn(1, true); } // Double check user did not sign in
    catch { } // Not allowed ?
  }

  void OnCreditsWindow()
  {
    CWindowManager.OpenWindow("CreditsWindow");
  }

  void OnMoreGames()
  {
    CWindowManager.OpenWindow("MoreGamesWindow");
  }

  void OnExitGame()
  {
    // On Xbox outside trial mode, quitting goes through a confirmation dialog; on other platforms,
    // or in trial, it quits at once.
    if (CPlatform.IsXbox() && !Guide.IsTrialMode)
    {
      // Confirm exit on the Xbox platform (if not trial)
      CWindowManager.SetAcceptCallback("QuitGameDialog", OnConfirmQuitGame);
      CWindowManager.OpenWindow("QuitGameDialog");
    }
    else
    {
      OnConfirmQuitGame();
    }
  }

  void OnConfirmQuitGame()
  {
    // Sharing is turned off, the menu closes and the music fades out over 1000. In trial mode the
    // buy window then opens.
    CSharingSession.Global().Enabled = false;
    CloseThis();
    CMusicPlayer.Global().FadeOut(new TTime(1000));
    if (Guide.IsTrialMode)
    {
      CWindowManager.OpenWindow("BuyWindow");
    }
  }

  bool mTrialMode;
}
