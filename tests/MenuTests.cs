/*
 * Tests the menus of the whole game: each test runs Game1 with a script in a child process and
 * drives it through a virtual pad. Helper methods read an option spinner, the volume of the sound
 * group through the audio engine's private sample table, and whether the main menu shows Unlock.
 * The options test starts two children on one data folder, so the second run loads what the first
 * run saved. The trial tests depend on the main menu order: Unlock sits at index 3 only in the
 * trial, which shifts Credits and Exit.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using AvatarKarting;
using Framework;
using Framework.Audio;
using Framework.Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// The spinner is the child named after its button plus "Spinner", for example "SoundVolume" →
    /// "SoundVolumeSpinner", inside that button of OptionsMenu.
    /// </summary>
    static int Spinner(string button) => ((CSpinner)CWindowManager.GetChildWindow("OptionsMenu", button).GetChild(button + "Spinner")).GetValue();

    // The sound group's volume: "go" plays at full volume within it.
    static float FxVolume() => ((CSampleDictionary)typeof(Framework.Audio.CEngine).GetField("mSamples", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).GetSample("go").GetVolume();

    static bool UnlockShown() => CWindowManager.GetChildWindow("MainMenu", "Unlock").GetState() == CWindow.EState.OPEN;

    [Fact]
    public void OptionsChangedInTheMenuAreSavedAndBackAfterARestart()
    {
        string data = GameProcess.NewDataFolder();
        // The body is null because the parent never runs it. The method name tells the child to
        // invoke ChangeOptionsRun, which calls Run again and runs the script there.
        GameProcess.Run(null, data, method: nameof(ChangeOptionsRun));
        // The first run has to leave its preferences under the shared XDG_DATA_HOME for the second
        // run to find.
        Assert.True(File.Exists(Path.Combine(data, "AvatarKarting", "Player1_Preferences.sav")));
        GameProcess.Run(null, data, method: nameof(OptionsAreBackRun));
    }

    /// <summary>
    /// Public instance methods, so the child's Main can find them by name and create the class to
    /// call them.
    /// </summary>
    public void ChangeOptionsRun() => GameProcess.Run(() => CScript.Play(new Game1(), ChangeOptions()));
    public void OptionsAreBackRun() => GameProcess.Run(() => CScript.Play(new Game1(), OptionsAreBack()));

    static IEnumerable ChangeOptions()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        // CScript pushes a nested IEnumerable and plays it out before going on.
        yield return GameSteps.StartToMainMenu(pad);
        // No preferences file yet: the defaults apply (music 6 of 10).
        Assert.Equal(0.6f, CMusicPlayer.Global().GetVolume(), 3);
        // Two presses down reach the third entry, Options.
        yield return GameSteps.Choose(pad, "MainMenu", 2);
        yield return GameSteps.Opened("OptionsMenu");
        yield return pad.Press(VirtualPad.DPAD_LEFT);                                   // sound 10 -> 9
        Assert.Equal(0.9f, FxVolume(), 3);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_LEFT);                                   // music 6 -> 5
        Assert.Equal(0.5f, CMusicPlayer.Global().GetVolume(), 3);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_RIGHT);                                  // MPH -> KM/H
        Assert.False(COptionsMenu.GetSpeedIsMPH());
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_LEFT);                                   // vibration Off -> On
        Assert.True(COptionsMenu.GetVibrationEnabled());
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        // The fifth row of the options menu opens the controls window.
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("ControlsWindow");
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("ControlsWindow");
        Assert.True(GameSteps.IsOpen("OptionsMenu"));
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("OptionsMenu");
        Assert.True(GameSteps.IsOpen("MainMenu"));
    }

    static IEnumerable OptionsAreBack()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.StartToMainMenu(pad);
        Assert.Equal(0.9f, FxVolume(), 3);
        Assert.Equal(0.5f, CMusicPlayer.Global().GetVolume(), 3);
        // The spinners as the first run left them: sound 9, music 5, speed at index 1 (KM/H) and
        // vibration at index 0 (On).
        Assert.Equal(new[] { 9, 5, 1, 0 }, new[] { Spinner("SoundVolume"), Spinner("MusicVolume"), Spinner("Speed"), Spinner("Vibration") });
        Assert.False(COptionsMenu.GetSpeedIsMPH());
        Assert.True(COptionsMenu.GetVibrationEnabled());

        // A preferences file that can't be read gives the defaults again.
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "AvatarKarting", "Player1_Preferences.sav"), "<TPreferences>");
        // The damaged file is reloaded directly, without a restart.
        CProfileManager.Global().GetProfile().LoadPreferences();
        // 10 is the default sound volume, the value the first run lowered to 9.
        Assert.Equal(10, CProfileManager.Global().GetProfile().GetPreferences().mSoundVolume);
    }

    [Fact]
    public void TheTrialStaysInForceThroughUnlockLockedEntriesAndExit() => GameProcess.Run(() => CScript.Play(new Game1(), Trial()));

    static IEnumerable Trial()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.Opened("StartWindow");
        // Back on the start screen offers the buy window, which goes back to the start screen.
        yield return pad.Press(VirtualPad.BACK);
        yield return GameSteps.Opened("BuyWindow");
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.StartToMainMenu(pad);

        // Unlock: the local profile may not buy, so it is offered the sign-in, which changes nothing.
        Assert.True(UnlockShown());
        // Three presses down reach Unlock, which the trial shows as the fourth entry.
        yield return GameSteps.Choose(pad, "MainMenu", 3);
        yield return GameSteps.Opened("ProfileCannotPurchaseDialog");
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Closed("ProfileCannotPurchaseDialog");
        // Ten frames pass before the check that the trial mode and the menu haven't changed.
        yield return 10;
        Assert.True(Guide.IsTrialMode);
        Assert.True(GameSteps.IsOpen("MainMenu") && UnlockShown());

        // The championships and System Link need the full version.
        yield return pad.Press(VirtualPad.DPAD_UP);
        yield return pad.Press(VirtualPad.DPAD_UP);
        yield return pad.Press(VirtualPad.DPAD_UP);
        yield return GameSteps.Choose(pad, "MainMenu", 0);
        // The third entry of the single-player menu is the championship.
        yield return GameSteps.Choose(pad, "SinglePlayerMenu", 2);
        yield return GameSteps.Opened("FeatureNotAvailableDialog");
        // Accepting the notice leads on to the purchase dialog, which the local profile can only
        // refuse.
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("ProfileCannotPurchaseDialog");
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("ProfileCannotPurchaseDialog");
        Assert.False(GameSteps.IsOpen("ChampionshipWindow"));
        yield return pad.Press(VirtualPad.B);
        // Back on the main menu, focus is on single player again, so one press down reaches
        // multiplayer; its third entry is System Link.
        yield return GameSteps.Choose(pad, "MainMenu", 1);
        yield return GameSteps.Choose(pad, "MultiPlayerMenu", 2);
        yield return GameSteps.Opened("FeatureNotAvailableDialog");
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("FeatureNotAvailableDialog");
        Assert.False(GameSteps.IsOpen("SessionsWindow"));
        yield return pad.Press(VirtualPad.B);

        // Exit in the trial goes through the buy window back to the start screen.
        yield return GameSteps.Choose(pad, "MainMenu", 5);
        yield return GameSteps.Opened("BuyWindow");
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Opened("StartWindow");
        Assert.True(Guide.IsTrialMode);
    }

    [Fact]
    public void CreditsOpenMoreGamesOnAcceptAndBackReturns() => GameProcess.Run(() => CScript.Play(new Game1(), Credits()));

    static IEnumerable Credits()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.StartToMainMenu(pad);
        yield return GameSteps.Choose(pad, "MainMenu", 4);
        yield return GameSteps.Opened("CreditsWindow");
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("MoreGamesWindow");
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("MoreGamesWindow");
        Assert.True(GameSteps.IsOpen("CreditsWindow"));
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("CreditsWindow");
        Assert.True(GameSteps.IsOpen("MainMenu"));
    }

    [Fact]
    public void ExitInTheFullVersionAsksAndQuits() => GameProcess.Run(() =>
    {
        // Set before the game starts, so Game1 comes up as the full version.
        Guide.IsTrialMode = false;
        CScript.Play(new Game1(), FullExit());
        // Runs after Play returns, that is once the game has exited by itself.
        Assert.False(GameSteps.IsOpen("MainMenu"));
    });

    static IEnumerable FullExit()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.StartToMainMenu(pad);
        Assert.False(UnlockShown());
        // Without Unlock, Exit moves up to index 4, the slot that Credits holds in the trial.
        yield return GameSteps.Choose(pad, "MainMenu", 4);
        yield return GameSteps.Opened("QuitGameDialog");
        yield return pad.Press(VirtualPad.A);
        // The game ends by itself once no window is open.
        yield return (Func<bool>)(() => false);
    }

    [Fact]
    public void WithNoStorageDeviceThePlayerIsAskedToGoOnWithoutSaving() =>
        // A data folder that can't be made: the storage selector has no device to give.
        GameProcess.Run(() => CScript.Play(new Game1(), NoDevice()), "/dev/null/data");

    static IEnumerable NoDevice()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.Opened("StartWindow");
        yield return pad.Press(VirtualPad.START);
        yield return GameSteps.Opened("ProceedWithoutSavingDialog");
        // Waits for the guide's message box that belongs to the dialog.
        yield return () => Guide.OpenMessageBox != null;
        // No: the device selector runs again, and asks again.
        object first = Guide.OpenMessageBox;
        yield return pad.Press(VirtualPad.B);
        // A new box, a different object from the first, shows that the selector ran again.
        yield return () => Guide.OpenMessageBox != null && Guide.OpenMessageBox != first;
        // Yes: on to the main menu, with saving off.
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("MainMenu");
        // After going on without a device, the profile must have saving turned off.
        Assert.False(CProfileManager.Global().GetProfile().IsSavingEnabled());
    }

    [Fact]
    public void StartOnAPadWithNoProfileSaysSoAndGoesOnToTheMenuForThatPad() => GameProcess.Run(() => CScript.Play(new Game1(), NoProfile()));

    static IEnumerable NoProfile()
    {
        yield return 1;
        // The first pad is made and left idle, so Start comes from the second one.
        new VirtualPad();
        VirtualPad pad2 = new VirtualPad();
        yield return GameSteps.Opened("StartWindow");
        yield return pad2.Press(VirtualPad.START);
        yield return GameSteps.Opened("MainMenu");
        // The menu opens for the second pad even though no profile can be had for it.
        Assert.False(CProfileManager.Global().CanGetProfile());
        // B answers the box that says no profile is signed in, and the menu then works for that
        // pad.
        yield return () => Guide.OpenMessageBox != null;
        yield return pad2.Press(VirtualPad.B);
        yield return GameSteps.Closed("ProfileNotSignedInDialog");
        yield return GameSteps.Choose(pad2, "MainMenu", 2);
        yield return GameSteps.Opened("OptionsMenu");
    }

    [Fact]
    public void TheProfileSigningOutOnThePlayersPadBringsBackTheStartScreen() => GameProcess.Run(() => CScript.Play(new Game1(), SignOut()));

    static IEnumerable SignOut()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.StartToMainMenu(pad);
        yield return GameSteps.Choose(pad, "MainMenu", 2);
        yield return GameSteps.Opened("OptionsMenu");
        // The window manager's private list of open windows, read to count the windows open right
        // after each sign-out.
        CArray<CWindow> open = (CArray<CWindow>)typeof(CWindowManager).GetField("mOpenWindows", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // The console's own screens sign a profile in and out on another pad: nothing changes.
        SignedInGamer.SignIn(PlayerIndex.Two);
        SignedInGamer.SignOut(PlayerIndex.Two);
        // Still the main menu and the options menu.
        Assert.Equal(2, open.Size());
        SignedInGamer.SignOut(PlayerIndex.One);
        // Signing out on the player's pad closes both menus within that call, before any frame
        // passes, and leaves only the start screen.
        Assert.Equal(1, open.Size());
        Assert.Same(CWindowManager.GetWindow("StartWindow"), open.Get(0));
        yield return GameSteps.Opened("StartWindow");
        Assert.False(GameSteps.IsOpen("MainMenu") || GameSteps.IsOpen("OptionsMenu"));
    }
}
