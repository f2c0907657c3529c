using System;
using System.Collections;
using System.IO;
using System.Linq;
using AvatarKarting;
using Framework;
using Framework.Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

public class ChampionshipTests
{
    // Main menu, Single player, Short championship.
    static IEnumerable ToShortChampionship(VirtualPad pad)
    {
        yield return GameSteps.Choose(pad, "MainMenu", 0);
        yield return GameSteps.Choose(pad, "SinglePlayerMenu", 2);
    }

    // The car setup over the preview, left as it is.
    static IEnumerable LeaveCarSetup(VirtualPad pad)
    {
        yield return GameSteps.Opened("CarSetupWindow");
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("CarSetupWindow");
    }

    static CChampionship Short() => CChampionship.Create(CChampionship.EMode.SINGLE_PLAYER, CChampionship.ELength.SHORT, 0);

    static TTime[] Times(params int[] ms) => Array.ConvertAll(ms, t => new TTime(t));

    [Fact]
    public void PointsAddUpTheStandingsSortTheLastEventStaysAndProgressIsSavedAndLoaded() => GameProcess.Run(() =>
    {
        // The profile and its storage device as the start screen selects them, and the data files.
        Guide.ShowSignIn(1, false);
        CProfileManager profiles = new CProfileManager(null);
        profiles.SetTitleName("AvatarKarting");
        profiles.SelectProfile(PlayerIndex.One);
        while (!CProfileManager.Global().GetProfile().StorageDeviceSelectionCompleted()) { }
        CDatabaseManager.Init(null);

        CChampionship champ = Short();
        // The human first, then the five drivers of category 0.
        Assert.Equal(6, champ.GetNumDrivers());
        Assert.True(champ.IsDriverHuman(0));
        string me = champ.GetDriverName(0);
        Assert.Equal(new[] { "Alex", "Bea", "Carl", "Dana", "Emil" }, new[] { 1, 2, 3, 4, 5 }.Select(champ.GetDriverName));
        Assert.Equal("11", champ.GetCurrentTrackName());

        // Points and times add up over the events; a name not in the championship is skipped.
        champ.UpdateDriverResults(new[] { "Carl", me, "Alex", "Nobody" }, new[] { 10, 8, 7, 5 }, Times(60000, 61000, 60500, 59000));
        champ.UpdateDriverResults(new[] { "Alex", "Carl", me }, new[] { 10, 8, 7 }, Times(50000, 52000, 53000));
        champ.SortByPoints();
        Assert.Equal(new[] { "Carl", "Alex", me }, new[] { 0, 1, 2 }.Select(champ.GetDriverName));
        Assert.Equal(new[] { 18, 17, 15, 0 }, new[] { 0, 1, 2, 3 }.Select(champ.GetDriverPoints));
        Assert.Equal(3, champ.GetHumanDriverPos());
        // By total time the fastest comes first (the drivers with no time yet before all).
        champ.SortByTime();
        Assert.Equal(new[] { "Alex", "Carl", me }, new[] { 3, 4, 5 }.Select(champ.GetDriverName));
        Assert.Equal(110500, champ.GetDriverTime(3).ToMilliseconds());

        // The second event is the last: there is no move past it.
        Assert.True(champ.MoveToNextEvent());
        Assert.Equal("00", champ.GetCurrentTrackName());
        Assert.False(champ.CanMoveToNextEvent());
        Assert.False(champ.MoveToNextEvent());
        Assert.Equal(1, champ.GetCurrentEvent());

        // Saved, the same championship goes on at that event with the same standings; the other one starts afresh.
        champ.SortByPoints();
        Assert.True(champ.SaveProgress());
        Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "AvatarKarting", me + "_ShortChampionship.sav")));
        CChampionship loaded = Short();
        Assert.Equal(1, loaded.GetCurrentEvent());
        Assert.Equal(new[] { "Carl", "Alex", me }, new[] { 0, 1, 2 }.Select(loaded.GetDriverName));
        Assert.Equal(new[] { 18, 17, 15 }, new[] { 0, 1, 2 }.Select(loaded.GetDriverPoints));
        Assert.Equal(114000, loaded.GetDriverTime(2).ToMilliseconds());
        Assert.True(loaded.IsDriverHuman(2) && !loaded.IsDriverHuman(0));
        CChampionship full = CChampionship.Create(CChampionship.EMode.SINGLE_PLAYER, CChampionship.ELength.FULL, 0);
        Assert.Equal(0, full.GetCurrentEvent());
        Assert.Equal(0, full.GetDriverPoints(0));
        // A championship of another category keeps a save of its own.
        Assert.Equal(0, CChampionship.Create(CChampionship.EMode.SINGLE_PLAYER, CChampionship.ELength.SHORT, 1).GetCurrentEvent());
    });

    [Fact]
    public void ASavedChampionshipCanBeDiscardedAndQuittingFromThePreviewAsksFirst() => GameProcess.Run(() =>
    {
        Guide.IsTrialMode = false;
        CScript.Play(new Game1(), DiscardAndQuit());
    });

    static IEnumerable DiscardAndQuit()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.StartToMainMenu(pad);
        CChampionship saved = Short();
        saved.UpdateDriverResults(new[] { "Alex" }, new[] { 10 }, Times(60000));
        saved.MoveToNextEvent();
        saved.SaveProgress();

        yield return ToShortChampionship(pad);
        yield return GameSteps.Opened("ContinueSavedGameDialog");
        // B starts the championship again at its first event.
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("ContinueSavedGameDialog");
        Assert.True(GameSteps.IsOpen("RacePreviewMenu"));
        CChampionship champ = CRaceParams.Global().mChampionship;
        Assert.Equal(0, champ.GetCurrentEvent());
        Assert.Equal("Content\\tracks\\11.svg", CRaceParams.Global().mTrackData.mSplineFileName);
        Assert.Equal(0, champ.GetDriverPoints(1));
        // B in the preview asks; B stays, A quits to the single player menu.
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Opened("QuitChampionshipDialog");
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("QuitChampionshipDialog");
        Assert.True(GameSteps.IsOpen("RacePreviewMenu") && GameSteps.IsOpen("ChampionshipWindow"));
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Opened("QuitChampionshipDialog");
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("SinglePlayerMenu");
        Assert.False(GameSteps.IsOpen("RacePreviewMenu") || GameSteps.IsOpen("ChampionshipWindow"));
    }

    [Fact]
    public void WithTheStorageDeviceGoneSavingSaysSoOverTheNextPreviewAndStopsAsking() => GameProcess.Run(() =>
    {
        Guide.IsTrialMode = false;
        CScript.Play(new Game1(), DeviceGone());
    });

    static IEnumerable DeviceGone()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.StartToMainMenu(pad);
        yield return ToShortChampionship(pad);
        yield return LeaveCarSetup(pad);
        // As after a completed race (the preview closed by its start): the standings, then the save dialog.
        CWindowManager.CloseWindow("RacePreviewMenu");
        CWindowManager.OpenWindow("ChampionshipResultsWindow");
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("SaveProgressDialog");
        Directory.Delete(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), true);
        yield return pad.Press(VirtualPad.A);
        // The dialog comes over the next preview and A closes it there; saving is off from then on.
        yield return GameSteps.Opened("DeviceDisconnectedDialog");
        Assert.True(GameSteps.IsOpen("RacePreviewMenu"));
        Assert.False(CProfileManager.Global().GetProfile().IsSavingEnabled());
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Closed("DeviceDisconnectedDialog");
        Assert.True(GameSteps.IsOpen("RacePreviewMenu"));
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Opened("QuitChampionshipDialog");
    }

    [Fact]
    public void AShortChampionshipIsSavedAfterItsFirstRaceAndContinuedToTheCupAfterARestart()
    {
        string data = GameProcess.NewDataFolder();
        GameProcess.Run(null, data, 300, nameof(FirstEventRun));
        GameProcess.Run(null, data, 300, nameof(LastEventRun));
    }

    public void FirstEventRun() => GameProcess.Run(() => { Guide.IsTrialMode = false; RaceSteps.Play(FirstEvent()); });
    public void LastEventRun() => GameProcess.Run(() => { Guide.IsTrialMode = false; RaceSteps.Play(LastEvent()); });

    static CChampionship Champ() => CRaceParams.Global().mChampionship;

    /// <summary>
    /// Races the previewed event and checks the standings that follow against the race's results. From
    /// the race on a press is held for 35 updates (see RaceSteps.Begin).
    /// </summary>
    static IEnumerable RaceAnEvent(VirtualPad pad)
    {
        CChampionship champ = Champ();
        string[] names = Enumerable.Range(0, champ.GetNumDrivers()).Select(champ.GetDriverName).ToArray();
        int[] before = Enumerable.Range(0, champ.GetNumDrivers()).Select(champ.GetDriverPoints).ToArray();
        yield return RaceSteps.Begin(pad);
        yield return RaceSteps.Drive(pad, () => RaceSteps.Race().GetState() != CRace.EState.RUNNING, 60 * 120);
        RaceSteps.Release(pad);
        yield return GameSteps.Opened("ChampRaceResultsWindow");
        CRaceWindow.TResults race = ((CRaceWindow)CWindowManager.GetWindow("RaceWindow")).GetRaceResults();
        Assert.Equal(new[] { 10, 8, 7, 5, 4, 3 }, race.mDriverPoints);
        Assert.Equal(names.Order(), race.mDriverNames.Order());
        Assert.Matches("^1 +" + race.mDriverNames[0] + " .* 10$", RaceSteps.Label("ChampRaceResultsWindow", "Slot01"));
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Closed("ChampRaceResultsWindow");
        yield return pad.Press(VirtualPad.A, 35);                               // ends the podium
        yield return GameSteps.Opened("ChampionshipResultsWindow");

        // The standings: each driver's points so far plus the race's, most points first.
        int[] expected = names.Select((n, i) => before[i] + race.mDriverPoints[Array.IndexOf(race.mDriverNames, n)]).ToArray();
        Assert.Equal(expected.OrderDescending(), Enumerable.Range(0, champ.GetNumDrivers()).Select(champ.GetDriverPoints));
        for (int i = 0; i < champ.GetNumDrivers(); i++)
        {
            Assert.Equal(expected[Array.IndexOf(names, champ.GetDriverName(i))], champ.GetDriverPoints(i));
            Assert.Matches("^" + (i + 1) + " +" + champ.GetDriverName(i) + " +" + champ.GetDriverPoints(i) + "$", RaceSteps.Label("ChampionshipResultsWindow", "Slot0" + (i + 1)));
        }
    }

    static IEnumerable FirstEvent()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.StartToMainMenu(pad);
        yield return ToShortChampionship(pad);
        yield return LeaveCarSetup(pad);
        Assert.Equal(6, Champ().GetNumDrivers());
        yield return RaceAnEvent(pad);
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("SaveProgressDialog");
        yield return pad.Press(VirtualPad.A, 35);
        // On to the preview of the second event, on the other track.
        yield return GameSteps.Opened("RacePreviewMenu");
        Assert.Equal(1, Champ().GetCurrentEvent());
        Assert.Equal("Content\\tracks\\00.svg", CRaceParams.Global().mTrackData.mSplineFileName);
    }

    static IEnumerable LastEvent()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.StartToMainMenu(pad);
        yield return ToShortChampionship(pad);
        // The saved championship goes on: the standings so far, then the second event.
        yield return GameSteps.Opened("ContinueSavedGameDialog");
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("ChampionshipResultsWindow");
        Assert.Equal(1, Champ().GetCurrentEvent());
        Assert.Equal(10, Champ().GetDriverPoints(0));
        yield return pad.Press(VirtualPad.A);
        yield return LeaveCarSetup(pad);
        Assert.Equal("Content\\tracks\\00.svg", CRaceParams.Global().mTrackData.mSplineFileName);
        CChampionship champ = Champ();
        yield return RaceAnEvent(pad);

        // The last event: the championship is over, with the cup for the player's place.
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("ChampionshipOverWindow");
        int place = champ.GetHumanDriverPos();
        string cup = place > 3 ? "BlackCup" : new[] { "GoldCup", "SilverCup", "BronzeCup" }[place - 1];
        foreach (string label in new[] { "GoldCup", "SilverCup", "BronzeCup", "BlackCup", "1", "2", "3", "4", "5", "6" })
            Assert.Equal(label == cup || label == place.ToString(), CWindowManager.GetChildWindow("ChampionshipOverWindow", label).GetState() == CWindow.EState.OPEN);
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("SinglePlayerMenu");
        Assert.False(GameSteps.IsOpen("ChampionshipWindow"));
    }
}
