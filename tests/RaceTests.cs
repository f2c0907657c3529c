using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AvatarKarting;
using Framework;
using Framework.Gui;
using Microsoft.Xna.Framework;
using Xunit;

/// <summary>
/// Races driven by the pad (single race, pause, time trial and rankings) and the rules they rest
/// on. In a race the game runs at a fixed 60 updates a second and draws one update in 60 (see
/// RaceSteps.Begin): the physics steps 16 ms an update while the race clocks run on the update's
/// time, so the race keeps its own pace however slow the software renderer is.
/// </summary>
public class RaceTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public void SingleRaceOfOneLapEndsInResultsPodiumAndTheMenu() => GameProcess.Run(() => RaceSteps.Play(SingleRace()));

    static IEnumerable SingleRace()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return RaceSteps.ToPreview(pad, 0, true);
        // Laps: 3 (shown) down to 1
        for (int i = 0; i < 3; i++) yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_LEFT);
        yield return pad.Press(VirtualPad.DPAD_LEFT);
        for (int i = 0; i < 3; i++) yield return pad.Press(VirtualPad.DPAD_UP);
        yield return RaceSteps.Begin(pad);
        Assert.Equal(1 + CDatabaseManager.GetDriverDB().GetDriverCount(0), RaceSteps.Race().GetResults().Size());
        Assert.Equal(1, CRaceParams.Global().mLaps);
        yield return RaceSteps.Drive(pad, () => RaceSteps.Human().GetLapCount() >= 0, 300);
        // The lap is timed from the line, not from the grid.
        Assert.True(RaceSteps.Human().GetCurrentLapTime().ToMilliseconds() < RaceSteps.Human().GetTotalRaceTime().ToMilliseconds());
        Assert.Contains("/6", RaceSteps.Label("RaceWindow", "Position"));
        Assert.Contains("1/1", RaceSteps.Label("RaceWindow", "Lap"));
        Assert.NotEqual("000", RaceSteps.Label("RaceWindow", "Speed"));
        Assert.DoesNotContain("_", RaceSteps.Label("RaceWindow", "Time"));
        yield return RaceSteps.Drive(pad, () => RaceSteps.Race().GetState() != CRace.EState.RUNNING, 3000);
        RaceSteps.Release(pad);
        yield return GameSteps.Opened("RaceResultsWindow");

        // Every driver is placed with a time, in the order of their times; the winner drove the lap.
        CArray<CDriver> results = RaceSteps.Race().GetResults();
        List<string> names = new List<string>();
        for (int i = 0; i < results.Size(); i++)
        {
            names.Add(results[i].GetName());
            Assert.Equal(CDriver.EState.FINISHED, results[i].GetState());
            if (i > 0) Assert.True(results[i - 1].GetTotalRaceTime().ToMilliseconds() <= results[i].GetTotalRaceTime().ToMilliseconds());
        }
        Assert.Equal(1, results[0].GetLapCount());
        Assert.Contains("Player1", names);
        Assert.Contains("Alex", names);
        Assert.Contains(results[0].GetName(), RaceSteps.Label("RaceResultsWindow", "Slot01"));
        Assert.Contains(results[5].GetName(), RaceSteps.Label("RaceResultsWindow", "Slot06"));

        yield return pad.Press(VirtualPad.A, 35);
        yield return () => RaceSteps.Race().GetState() == CRace.EState.PODIUM;
        yield return 60;
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("SinglePlayerMenu");
        Assert.False(GameSteps.IsOpen("RaceWindow"));
    }

    [Fact]
    public void PauseContinuesRestartsAndQuitsTheRaceOnADemoTrack() => GameProcess.Run(() => RaceSteps.Play(PauseRestart()));

    static IEnumerable PauseRestart()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return RaceSteps.ToPreview(pad, 0, false);
        // The trial locks the track that isn't in the demo (the third): Start race offers the full game.
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_RIGHT);
        yield return pad.Press(VirtualPad.DPAD_RIGHT);
        yield return pad.Press(VirtualPad.DPAD_UP);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("FeatureNotAvailableDialog");
        Assert.False(GameSteps.IsOpen("LoadingWindow"));
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("FeatureNotAvailableDialog");
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.DPAD_RIGHT);
        yield return pad.Press(VirtualPad.DPAD_UP);
        yield return RaceSteps.Begin(pad);
        Assert.True(CRaceParams.Global().mTrackData.mAvailableInDemo);
        TVector3 grid = RaceSteps.Human().GetCar().GetPosition();
        yield return RaceSteps.Drive(pad, () => RaceSteps.Human().GetLapCount() >= 0, 300);
        RaceSteps.Release(pad);

        yield return pad.Press(VirtualPad.START, 35);
        yield return GameSteps.Opened("PauseDialog");
        TTime paused = RaceSteps.Human().GetCurrentLapTime();
        yield return 30;
        Assert.Equal(paused.ToMilliseconds(), RaceSteps.Human().GetCurrentLapTime().ToMilliseconds());
        yield return pad.Press(VirtualPad.A, 35);    // Continue
        yield return GameSteps.Closed("PauseDialog");
        yield return 30;
        Assert.True(RaceSteps.Human().GetCurrentLapTime() > paused);

        yield return pad.Press(VirtualPad.START, 35);
        yield return GameSteps.Opened("PauseDialog");
        yield return pad.Press(VirtualPad.DPAD_DOWN, 35);
        yield return pad.Press(VirtualPad.DPAD_DOWN, 35);
        yield return pad.Press(VirtualPad.A, 35);    // Restart
        yield return GameSteps.Opened("RestartingRaceWindow");
        yield return GameSteps.Closed("RestartingRaceWindow");
        Assert.False(GameSteps.IsOpen("PauseDialog"));
        Assert.Equal(-1, RaceSteps.Human().GetLapCount());
        Assert.True((RaceSteps.Human().GetCar().GetPosition() - grid).Length() < 1.0f);
        yield return () => RaceSteps.Race().GetState() == CRace.EState.RUNNING;

        yield return pad.Press(VirtualPad.START, 35);
        yield return GameSteps.Opened("PauseDialog");
        for (int i = 0; i < 3; i++) yield return pad.Press(VirtualPad.DPAD_DOWN, 35);
        yield return pad.Press(VirtualPad.A, 35);    // Quit
        yield return GameSteps.Opened("QuitRaceDialog");
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("SinglePlayerMenu");
        Assert.Null(RaceSteps.Race());
    }

    [Fact]
    public void TimeTrialLapEntersTheRankingsWhichSurviveASaveAndALoad()
    {
        sData = GameProcess.NewDataFolder();
        TimeTrialLap();
        // A tampered checksum makes the local boards' file be rejected on loading; the global one stays.
        string local = Path.Combine(sData, "AvatarKarting", "LocalRankings.bin");
        byte[] bytes = File.ReadAllBytes(local);
        bytes[bytes.Length - 8] ^= 1;
        File.WriteAllBytes(local, bytes);
        RankingsLoaded();
    }

    static string sData;
    public void TimeTrialLap() => GameProcess.Run(() => RaceSteps.Play(TimeTrial()), sData);
    public void RankingsLoaded() => GameProcess.Run(() => RaceSteps.Play(Rankings()), sData);

    static IEnumerable TimeTrial()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return RaceSteps.ToPreview(pad, 1, true);
        yield return RaceSteps.Begin(pad);
        Assert.Equal(1, RaceSteps.Race().GetResults().Size());
        yield return RaceSteps.Drive(pad, () => RaceSteps.Human().GetLapCount() >= 1, 3000);
        RaceSteps.Release(pad);
        int track = CRaceParams.Global().mTrackIndex;
        CScoreBoard global = CRankings.Global().GetScoreBoard(track);
        CScoreBoard local = CRankings.Global().GetScoreBoard(track + 17);
        Assert.Equal(1, global.GetNumEntries());
        Assert.Equal("Player1", global.GetEntry(0).mName);
        Assert.Equal(global.GetEntry(0).mScore, local.GetEntry(0).mScore);
        string best = RaceSteps.Label("RaceWindow", "BestTime").Substring(7);
        Assert.Contains(best, RaceSteps.Label("RaceWindow", "TargetTime"));
        Assert.Contains(best, global.BuildString(0, 0, true));

        // Rewound from just past the line to before it, the car has the lap again as it recrosses.
        pad.Set(VirtualPad.LEFT_SHOULDER, true);
        yield return () => RaceSteps.Human().GetLapCount() == 0;
        yield return 30;
        pad.Set(VirtualPad.LEFT_SHOULDER, false);
        yield return () => RaceSteps.Race().GetState() == CRace.EState.RUNNING;
        yield return RaceSteps.Drive(pad, () => RaceSteps.Human().GetLapCount() >= 1, 600);
        RaceSteps.Release(pad);

        yield return pad.Press(VirtualPad.START, 35);
        yield return GameSteps.Opened("PauseDialog");
        for (int i = 0; i < 3; i++) yield return pad.Press(VirtualPad.DPAD_DOWN, 35);
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("QuitRaceDialog");
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("SinglePlayerMenu");
        Assert.False(GameSteps.IsOpen("RaceResultsWindow"));
    }

    static IEnumerable Rankings()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad();
        yield return GameSteps.StartToMainMenu(pad);
        Assert.Equal(0, CRankings.Global().GetScoreBoard(17).GetNumEntries());
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("SinglePlayerMenu");
        for (int i = 0; i < 4; i++) yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("SinglePlayerRankingsWindow");
        Assert.Contains("TRACK 1/16", RaceSteps.Label("SinglePlayerRankingsWindow", "TrackNumber"));
        Assert.Contains("Player1", RaceSteps.Label("SinglePlayerRankingsWindow", "LeftColumn"));
        yield return pad.Press(VirtualPad.A);
        Assert.Contains("TRACK 2/16", RaceSteps.Label("SinglePlayerRankingsWindow", "TrackNumber"));
        Assert.DoesNotContain("Player1", RaceSteps.Label("SinglePlayerRankingsWindow", "LeftColumn"));

        // Cut short right after its boards, the global file is rejected too.
        string global = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "AvatarKarting", "GlobalRankings.bin");
        File.WriteAllBytes(global, File.ReadAllBytes(global)[..^12]);
        CRankings.Global().LoadFromFile();
        Assert.Equal(0, CRankings.Global().GetScoreBoard(0).GetNumEntries());
    }

    // ****************************** the rules the race rests on ******************************

    static CBezierSpline Road(string track)
    {
        CBezierSpline spline = CBezierSplineLoader.LoadSVG(Path.Combine(AppContext.BaseDirectory, "Content", "tracks", track + ".svg"))[0];
        spline.ScaleTo(200, 200);
        return spline;
    }

    [Fact]
    public void CheckPointsMarkEachSectionAndTheSectorsCoverTheRoad()
    {
        CBezierSpline road = Road("11");
        int numSectors = (int)(road.GetTotalLength() / 2.0f);
        CCheckPointList list = new CCheckPointList(road, 20.0f, numSectors, 2.0f);

        // The lap line crosses the road at its start: a car driving over it intersects, one beside it doesn't.
        int section = 0;
        float distance = 0.0f;
        TVector3 start, tangent, right;
        road.GetPoint(ref section, ref distance, out start, out tangent, out right);
        CCheckPoint line = list.GetCheckPoint(0);
        Assert.True(line.Intersects(start - tangent, start + tangent));
        Assert.False(line.Intersects(start + tangent, start + tangent * 3.0f));
        Assert.False(line.Intersects(start + right * 15.0f - tangent, start + right * 15.0f + tangent));

        // One checkpoint a section, in a loop.
        CCheckPoint last = list.GetCheckPoint(road.GetSectionCount() - 1);
        Assert.Same(line, last.GetNext());
        Assert.Null(list.GetCheckPoint(road.GetSectionCount()));

        // Sectors go round the road in order; each knows how far it lies into its section.
        int prevSection = 0;
        for (int i = 0; i < numSectors; i++)
        {
            CCheckPointList.TSectorData sector = list.GetSectorData(i);
            int s = sector.mCheckPoint.GetSplineSection();
            Assert.True(s == prevSection || s == prevSection + 1);
            Assert.Equal(road.GetSectionLength(s), sector.mDistanceBehind + sector.mDistanceAhead, 2);
            prevSection = s;
        }
        Assert.Equal(road.GetSectionCount() - 1, prevSection);
        Assert.Equal(list.GetSectorData(numSectors - 1).mDistanceAhead, list.GetSectorData(numSectors + 5).mDistanceAhead);

        // A section shorter than a sector moves the starts after it on by no more than its length.
        CBezierSpline square = new CBezierSpline(100, 100);
        square.BeginConstruction(0, 0, 0);
        foreach (TVector3 corner in new[] { new TVector3(10, 0, 0), new TVector3(10.5f, 0, 0), new TVector3(10.5f, 0, 10), new TVector3(0, 0, 10), new TVector3(0, 0, 0) })
            square.AddLine(corner);
        square.EndConstruction();
        CCheckPointList squareList = new CCheckPointList(square, 5.0f, 13, 3.0f);
        float[] sectionStarts = { 0, 10, 10.5f, 20.5f, 31 };
        for (int i = 0; i < 13; i++)
        {
            CCheckPointList.TSectorData sector = squareList.GetSectorData(i);
            Assert.Equal(i * 3.0f, sectionStarts[sector.mCheckPoint.GetSplineSection()] + sector.mDistanceBehind, 3);
        }
    }

    static CDriver Driver(bool human, CDriver.EState state, int laps, int sector, int ms)
    {
        CDriver driver = (CDriver)RuntimeHelpers.GetUninitializedObject(human ? typeof(CHumanDriver) : typeof(CBotDriver));
        typeof(CDriver).GetField("mState", Private).SetValue(driver, state);
        typeof(CDriver).GetField("mLapCount", Private).SetValue(driver, laps);
        typeof(CDriver).GetField("mLastValidRoadSector", Private).SetValue(driver, sector);
        typeof(CDriver).GetField("mTotalRaceTime", Private).SetValue(driver, new TTime(ms));
        return driver;
    }

    [Fact]
    public void PositionsPutFinishersByTimeThenTheOthersByLapAndSector()
    {
        CDriver slowFinisher = Driver(false, CDriver.EState.FINISHED, 2, 0, 61000);
        CDriver fastFinisher = Driver(false, CDriver.EState.FINISHED, 2, 0, 60000);
        CDriver humanTie = Driver(true, CDriver.EState.FINISHED, 2, 0, 61000);
        CDriver lapAhead = Driver(false, CDriver.EState.RUNNING, 1, 10, 50000);
        CDriver farther = Driver(false, CDriver.EState.RUNNING, 0, 90, 50000);
        CDriver behind = Driver(true, CDriver.EState.RUNNING, 0, 40, 50000);
        List<CDriver> drivers = new List<CDriver> { behind, slowFinisher, farther, humanTie, lapAhead, fastFinisher };
        Comparison<CDriver> compare = (Comparison<CDriver>)Delegate.CreateDelegate(typeof(Comparison<CDriver>),
            typeof(CRace).GetMethod("CompareDriver", BindingFlags.NonPublic | BindingFlags.Static));
        drivers.Sort(compare);
        Assert.Equal(new[] { fastFinisher, humanTie, slowFinisher, lapAhead, farther, behind }, drivers.ToArray());
    }

    [Fact]
    public void RankingsKeepEachPlayersBestValidTimeInOrder()
    {
        CRankings rankings = new CRankings();
        rankings.AddTimeTrialScore(2, "Ann", 20000);
        rankings.AddTimeTrialScore(2, "Bob", 15000);
        rankings.AddTimeTrialScore(2, "Ann", 18000);
        rankings.AddTimeTrialScore(2, "Cid", 25000);
        rankings.AddTimeTrialScore(2, "Ann", 22000);
        rankings.AddTimeTrialScore(2, "Eve", 9000);          // faster than any real lap
        rankings.AddTimeTrialScore(2, "Ev!l", 16000);        // not a name
        foreach (int board in new[] { 2, 2 + 17 })
        {
            Assert.Equal("Bob Ann Cid", Names(rankings.GetScoreBoard(board)));
            Assert.Equal(18000, rankings.GetScoreBoard(board).GetEntry(1).mScore);
        }
        Assert.Equal(0, rankings.GetScoreBoard(3).GetNumEntries());

        for (int i = 0; i < 40; i++) rankings.AddTimeTrialScore(0, "P" + i, 30000 - i);
        Assert.Equal(CRankings.mMaxScoreBoardEntries, rankings.GetScoreBoard(0).GetNumEntries());
        Assert.Equal("P39", rankings.GetScoreBoard(0).GetEntry(0).mName);
    }

    static string Names(CScoreBoard board)
    {
        List<string> names = new List<string>();
        for (int i = 0; i < board.GetNumEntries(); i++) names.Add(board.GetEntry(i).mName);
        return string.Join(" ", names);
    }

    [Fact]
    public void BotGuideMovesToTheBestOrOvertakingLaneOfItsSection()
    {
        CBezierSpline road = Road("11");
        CTrackGuide trackGuide = new CTrackGuide(road, CGearBox.GetNumGears(), 0);
        int curve = 0;
        while (!road.SectionIsCurve(curve)) curve++;
        CTrackGuide.TSection section = trackGuide.GetSection(curve);
        Assert.NotEqual(0, section.mBestLane);
        Assert.Equal(-section.mBestLane, section.mOvertakingLane);

        CBotGuide guide = new CBotGuide(trackGuide, road, curve, 0.0f, 2.5f, 0, 0.0f);
        TVector3 onSpline = guide.GetPosition();
        guide.SetLane(CBotGuide.ELane.BEST);
        Assert.True(guide.IsChangingLane());
        guide.Advance(new TTime(400), 0.0f, 0.0f);
        Assert.Equal(section.mBestLane * 0.5f, guide.GetState().mInterpLane, 3);
        guide.Advance(new TTime(400), 0.0f, 0.0f);
        Assert.False(guide.IsChangingLane());
        int s = curve;
        float d = 0.0f;
        TVector3 point, tangent, right;
        road.GetPoint(ref s, ref d, out point, out tangent, out right);
        Assert.True((guide.GetPosition() - (onSpline + right * 2.5f * section.mBestLane)).Length() < 0.01f);

        // A slow car ahead: the guide swaps to the other lane, then back.
        guide.ChangeLane();
        Assert.Equal(section.mOvertakingLane, guide.GetState().mDestLane);
        guide.ChangeLane();
        Assert.Equal(section.mBestLane, guide.GetState().mDestLane);
        // Alongside another car it keeps the lane it is in, rounded.
        guide.Advance(new TTime(400), 0.0f, 0.0f);
        guide.SetLane(CBotGuide.ELane.CURRENT);
        Assert.Equal(CMathUtils.Round(guide.GetState().mSourceLane), guide.GetState().mDestLane);
    }
}

/// <summary>Steps that take a race from the menus and drive it with the pad.</summary>
public static class RaceSteps
{
    static Game sGame;

    /// <summary>Runs Game1 with the steps, keeping the game for Begin.</summary>
    public static void Play(IEnumerable steps) { CScript.Play(sGame = new Game1(), steps); }

    public static CRace Race()
    {
        CWindow window = CWindowManager.GetWindow(CRaceParams.Global().SplitScreen() ? "SplitScreenRaceWindow" : "RaceWindow");
        return typeof(CRaceWindow).GetField("mRace", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window) as CRace;
    }

    public static CDriver Human()
    {
        CArray<CDriver> drivers = Race().GetResults();
        for (int i = 0; i < drivers.Size(); i++) if (drivers[i].IsHuman()) return drivers[i];
        return null;
    }

    public static string Label(string window, string child)
    {
        object param = typeof(CLabel).GetField("mParams", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CWindowManager.GetChildWindow(window, child));
        return "" + ((CLabel.TParams)param).mTextLabel;
    }

    /// <summary>Main menu, Single player, then Single race (0) or Time trial (1); in the car setup
    /// auto brakes may be turned on; ends in the race preview.</summary>
    public static IEnumerable ToPreview(VirtualPad pad, int race, bool autobrakes)
    {
        yield return GameSteps.StartToMainMenu(pad);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("SinglePlayerMenu");
        for (int i = 0; i < race; i++) yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("CarSetupWindow");
        if (autobrakes)
        {
            for (int i = 0; i < 4; i++) yield return pad.Press(VirtualPad.DPAD_DOWN);
            yield return pad.Press(VirtualPad.DPAD_RIGHT);
        }
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("CarSetupWindow");
        Assert.True(GameSteps.IsOpen("RacePreviewMenu"));
    }

    /// <summary>
    /// From the race preview to the start of the race: Start race, loading, A skips the intro, the
    /// countdown. From the loading on the game runs at a fixed 60 updates a second and draws one in
    /// 60; SDL reads the pad once a drawn frame, so a press in the race is held for 35 updates.
    /// </summary>
    public static IEnumerable Begin(VirtualPad pad)
    {
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("LoadingWindow");
        DrawSeldom(sGame);
        yield return () => Race() != null && Race().GetState() == CRace.EState.INTRO;
        yield return pad.Press(VirtualPad.A, 35);
        yield return () => Race().GetState() == CRace.EState.COUNTDOWN;
        yield return () => Race().GetState() == CRace.EState.RUNNING;
        Assert.False(GameSteps.IsOpen("LoadingWindow"));
    }

    /// <summary>60 updates a second, one drawn in 60 (a press is then held for 35 updates).</summary>
    public static void DrawSeldom(Game game)
    {
        game.IsFixedTimeStep = true;
        if (!game.Components.OfType<CDrawSeldom>().Any()) game.Components.Add(new CDrawSeldom(game));
    }

    /// <summary>Back to the way Program.Main runs the game: a variable step, every frame drawn.</summary>
    public static void DrawEveryFrame(Game game)
    {
        game.IsFixedTimeStep = false;
        foreach (CDrawSeldom seldom in game.Components.OfType<CDrawSeldom>().ToArray()) game.Components.Remove(seldom);
    }

    /// <summary>
    /// Full throttle, steering at the road 15 units ahead, until done (at most that many updates). A
    /// car that has stood still for a second (against a wall or another car) backs off for two
    /// seconds on the brake, which reverses a stopped car, then drives on.
    /// </summary>
    public static IEnumerable Drive(VirtualPad pad, Func<bool> done, int updates)
    {
        pad.Axis(VirtualPad.RIGHT_TRIGGER, 32767);
        for (int i = 0, still = 0; !done(); i++)
        {
            Assert.True(i < updates, "the race did not get there in time");
            Steer(pad, Human());
            still = Human().GetCar().GetLinearVelocity() < 0.5f ? still + 1 : 0;
            if (still == 60)
            {
                Release(pad);
                pad.Axis(VirtualPad.LEFT_TRIGGER, 32767);
                yield return 120;
                pad.Axis(VirtualPad.LEFT_TRIGGER, -32768);
                pad.Axis(VirtualPad.RIGHT_TRIGGER, 32767);
                i += 120;
                still = 0;
            }
            yield return 0;
        }
    }

    /// <summary>Lets go of the throttle and the stick (a trigger is at rest at -32768).</summary>
    public static void Release(VirtualPad pad)
    {
        pad.Axis(VirtualPad.RIGHT_TRIGGER, -32768);
        pad.Axis(VirtualPad.LEFT_X, 0);
    }

    static void Steer(VirtualPad pad, CDriver driver)
    {
        CCar car = driver.GetCar();
        int section = (int)typeof(CDriver).GetField("mCurrentSection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(driver);
        float distance = (float)typeof(CDriver).GetField("mSplineDistance", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(driver) + 15.0f;
        TVector3 point, tangent, right;
        car.GetParams().mSpline.GetPoint(ref section, ref distance, out point, out tangent, out right);
        float delta = TAngle.GetShortestDistance(car.GetRotation().mYaw, (point - car.GetPosition()).GetAngleXZ()).ToDegrees(false);
        float wanted = -delta * 0.5f / car.GetMaxSteeringAngle().ToDegrees(true);
        float stick = Math.Clamp((wanted - car.GetSteering()) * 4.0f, -1.0f, 1.0f);
        pad.Axis(VirtualPad.LEFT_X, (short)(stick * 32767));
    }
}

/// <summary>Draws one update in 60, so a race keeps 60 updates a second on a slow software renderer.</summary>
class CDrawSeldom : GameComponent
{
    int mCount;
    public CDrawSeldom(Game game) : base(game) { }
    public override void Update(GameTime gameTime) { if (++mCount % 60 != 0) Game.SuppressDraw(); }
}
