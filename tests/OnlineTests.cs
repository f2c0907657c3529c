using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AvatarKarting;
using Framework.Gui;
using Framework.Online;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

public class OnlineTests
{
    // Runs the two named sides of this class at once, each a game in a child process of its own,
    // on a port range of this run's own so that parallel runs don't find each other's sessions.
    static string[] Pair(string host, string guest)
    {
        Environment.SetEnvironmentVariable("AVATARKARTING_NET_PORT", new Random().Next(20000, 60000).ToString());
        Task<string> h = Task.Run(() => Side(host));
        Task<string> g = Task.Run(() => Side(guest));
        return new[] { h.Result, g.Result };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static string Side(string method) { return GameProcess.Run(null, timeoutSeconds: 900, method: method); }

    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    // The guest plays on a screen of its own, as on a machine of its own: on one shared screen
    // only the window with the focus runs its menus.
    static void OnOwnDisplay(Action body)
    {
        using (Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -terminate -screen 0 1280x720x24") { RedirectStandardOutput = true }))
        {
            setenv("DISPLAY", ":" + xvfb.StandardOutput.ReadLine(), 1);
            try { body(); }
            finally { xvfb.Kill(); }
        }
    }

    static Func<bool> Until(Func<bool> condition) { return condition; }

    // The text a label shows (kept in its creation parameters).
    static string Label(string window, string child)
    {
        CWindow w = CWindowManager.GetChildWindow(window, child);
        object p = w.GetType().GetField("mParams", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);
        return p.GetType().GetField("mTextLabel").GetValue(p)?.ToString() ?? "";
    }

    // From the start screen to the System Link session list, paid (the trial locks System Link).
    static IEnumerable ToSessions(VirtualPad pad)
    {
        CScript.sWaitLimit = TimeSpan.FromMinutes(5);
        Guide.IsTrialMode = false;
        yield return GameSteps.StartToMainMenu(pad);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("MultiPlayerMenu");
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("SessionsWindow");
    }

    // The race from its loading, every frame drawn until it runs (as Program.Main draws): each side
    // drives its lap (the guest after a late start, so that it comes second), reaches the results,
    // and tells the finishing order.
    static IEnumerable RaceOnline(Game game, VirtualPad pad, int lateStart)
    {
        yield return GameSteps.Opened("RaceWindow");
        RaceSteps.DrawEveryFrame(game);
        yield return Until(() => RaceSteps.Race() != null && RaceSteps.Race().GetState() == CRace.EState.RUNNING);
        RaceSteps.DrawSeldom(game);
        yield return lateStart;
        yield return RaceSteps.Drive(pad, () => RaceSteps.Human().GetState() == CDriver.EState.FINISHED, 6000);
        RaceSteps.Release(pad);
        yield return GameSteps.Opened("RaceResultsWindow");
        CDriver[] results = RaceSteps.Race().GetResults().ToArray();
        Console.WriteLine("ORDER " + string.Join(",", Array.ConvertAll(results, d => d.GetName())));
    }

    [Fact]
    public void AGuestFindsAndJoinsTheHostsSessionAndTheyRaceOnline()
    {
        string[] sides = Pair(nameof(HostSide), nameof(GuestSide));
        Assert.Contains("ORDER Player1,Guest\n", sides[0]);
        Assert.Contains("ORDER Player1,Guest\n", sides[1]);
    }

    public void HostSide() => GameProcess.Run(() => { Game1 game = new Game1(); CScript.Play(game, HostSteps(game)); });

    static IEnumerable HostSteps(Game game)
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return HostLobby(pad);

        // Track 11, one lap, and start.
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_RIGHT);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_LEFT);
        yield return pad.Press(VirtualPad.DPAD_LEFT);
        yield return pad.Press(VirtualPad.DPAD_UP);
        yield return pad.Press(VirtualPad.DPAD_UP);
        yield return pad.Press(VirtualPad.A);
        yield return RaceOnline(game, pad, 0);

        // Once the guest has had time to see its results too: results, podium, and back to the
        // lobby, which shows the race's points (20 for the first of two, 10 for the second).
        yield return 900;
        yield return pad.Press(VirtualPad.A, 35);
        yield return Until(() => RaceSteps.Race().GetState() == CRace.EState.PODIUM);
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("LobbyWindow");
        yield return Until(() => Label("LobbyWindow", "RemotePlayer0").EndsWith(" 20") && Label("LobbyWindow", "RemotePlayer1").EndsWith(" 10"));

        // The host leaves: the session ends for the guest too.
        yield return pad.Press(VirtualPad.B, 35);
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("MultiPlayerMenu");
    }

    // The host creates a session; the guest joins, picks its colour and is ready, as the host is.
    static IEnumerable HostLobby(VirtualPad pad)
    {
        yield return ToSessions(pad);
        yield return Until(CSession.Global().SessionSearchCompleted);
        yield return pad.Press(VirtualPad.X);
        yield return GameSteps.Opened("LobbyWindow");
        yield return Until(() => Label("LobbyWindow", "RemotePlayer1").StartsWith("Guest "));
        Assert.StartsWith("Player1 ", Label("LobbyWindow", "RemotePlayer0"));

        // The guest picks the second colour in its car setup.
        CPlayerProperties guest = CSession.Global().GetRemotePlayer(0).FindMessageReceiver<CPlayerProperties>();
        yield return Until(() => guest.GetColor().Equals(CDatabaseManager.GetColorDB().GetColor("1")));

        // Car setup done (ready).
        yield return pad.Press(VirtualPad.B);
        yield return Until(CSession.Global().AreAllPlayersReady);
    }

    public void GuestSide() => GameProcess.Run(() => OnOwnDisplay(() => { Game1 game = new Game1(); CScript.Play(game, GuestSteps(game)); }));

    static IEnumerable GuestSteps(Game game)
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GuestLobby(pad);

        // The host's start opens the race here too, on the host's track and laps.
        yield return GameSteps.Opened("RaceWindow");
        Assert.Equal(1, CRaceParams.Global().mLaps);
        Assert.EndsWith("11.svg", CRaceParams.Global().mTrackData.mSplineFileName);
        yield return RaceOnline(game, pad, 180);

        // The host's race ends the game, which brings the guest back to the lobby.
        yield return GameSteps.Opened("LobbyWindow");
        yield return Until(() => Label("LobbyWindow", "RemotePlayer0").EndsWith(" 10"));
        yield return GameSteps.Opened("MultiPlayerMenu");
        Assert.False(GameSteps.IsOpen("LobbyWindow"));
    }

    static IEnumerable GuestLobby(VirtualPad pad)
    {
        yield return ToSessions(pad);
        // The profile of the guest's machine.
        Gamer.SignedInGamers[PlayerIndex.One].Gamertag = "Guest";
        // The host's game may get there later: search again until its session shows.
        while (true)
        {
            yield return Until(CSession.Global().SessionSearchCompleted);
            if (Label("SessionsWindow", "Line0").Contains("Player1")) break;
            yield return pad.Press(VirtualPad.Y);
        }
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("LobbyWindow");
        yield return Until(() => Label("LobbyWindow", "RemotePlayer1").StartsWith("Player1 "));
        Assert.StartsWith("Guest ", Label("LobbyWindow", "RemotePlayer0"));

        // Second colour, then car setup done (ready).
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_RIGHT);
        yield return pad.Press(VirtualPad.B);
    }

    [Fact]
    public void AnOnlineShortChampionshipRunsItsEventsInTurnForBothPlayers()
    {
        string[] sides = Pair(nameof(ChampHostSide), nameof(ChampGuestSide));
        // Each event in the same order on both sides; the points add up from the two races.
        foreach (string side in sides)
        {
            Assert.Equal(2, side.Split("ORDER Player1,Guest\n").Length - 1);
            Assert.Contains("STANDINGS Player1 20,Guest 16\n", side);
        }
    }

    public void ChampHostSide() => GameProcess.Run(() => { Game1 game = new Game1(); CScript.Play(game, ChampHostSteps(game)); });

    static IEnumerable ChampHostSteps(Game game)
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return HostLobby(pad);
        // One lap, the short championship, and start.
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_LEFT);
        yield return pad.Press(VirtualPad.DPAD_LEFT);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_RIGHT);
        for (int i = 0; i < 4; i++) yield return pad.Press(VirtualPad.DPAD_UP);
        yield return pad.Press(VirtualPad.A);
        yield return ChampEvents(game, pad, 0);
    }

    public void ChampGuestSide() => GameProcess.Run(() => OnOwnDisplay(() => { Game1 game = new Game1(); CScript.Play(game, ChampGuestSteps(game)); }));

    static IEnumerable ChampGuestSteps(Game game)
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GuestLobby(pad);
        yield return ChampEvents(game, pad, 180);
    }

    // Both events of the short championship, each raced by both players, with the standings after
    // each (an online race shows the plain results window).
    static IEnumerable ChampEvents(Game game, VirtualPad pad, int lateStart)
    {
        foreach (string track in new[] { "11", "00" })
        {
            yield return GameSteps.Opened("RaceWindow");
            CChampionship champ = CRaceParams.Global().mChampionship;
            Assert.Equal(track, champ.GetCurrentTrackName());
            yield return RaceOnline(game, pad, lateStart);
            // The host lets the guest see its results first: the host's last race ends the game.
            if (lateStart == 0) yield return 900;
            yield return pad.Press(VirtualPad.A, 35);
            yield return GameSteps.Closed("RaceResultsWindow");
            yield return pad.Press(VirtualPad.A, 35);
            yield return GameSteps.Opened("ChampionshipResultsWindow");
            Console.WriteLine("STANDINGS " + string.Join(",", Enumerable.Range(0, champ.GetNumDrivers()).Select(i => champ.GetDriverName(i) + " " + champ.GetDriverPoints(i))));
            yield return pad.Press(VirtualPad.A, 35);
        }
        yield return GameSteps.Opened("ChampionshipOverWindow");
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("LobbyWindow");
    }

    [Fact]
    public void XboxLiveIsLockedInTheTrialAndRefusedToAProfileNotOnLive() => GameProcess.Run(() => CScript.Play(new Game1(), LiveSteps()));

    static IEnumerable LiveSteps()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.StartToMainMenu(pad);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("MultiPlayerMenu");
        // Background score sharing needs a profile on LIVE: it turns itself off.
        Assert.False(CSharingSession.Global().Enabled);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("FeatureNotAvailableDialog");
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("FeatureNotAvailableDialog");

        // Paid, the menu opens again with the focus on its first entry.
        Guide.IsTrialMode = false;
        yield return 2;
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("ProfileCannotPlayOnlineDialog");
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Closed("ProfileCannotPlayOnlineDialog");
        Assert.False(GameSteps.IsOpen("SessionsWindow"));
        Assert.False(CSession.Global().IsConnected());
    }
}
