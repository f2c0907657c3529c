using System;
using System.Collections;
using System.Linq;
using AvatarKarting;
using Framework;
using Framework.Gui;
using Framework.Input;
using Framework.Logic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

public class SplitScreenTests
{
    /// <summary>
    /// B leaves the wait for player 2 and pad 1's Start doesn't count as player 2; pad 2's Start opens the
    /// race preview under player 2's car setup, which only pad 2 closes; that hands player 1 theirs, which
    /// only pad 1 closes; B on the preview goes back to the multiplayer menu.
    /// </summary>
    [Fact]
    public void SecondPadsStartOpensThePreviewAndEachPadClosesItsOwnCarSetup() => GameProcess.Run(() => CScript.Play(new Game1(), Setups()));

    /// <summary>
    /// A one-lap race on the demo oval, each pad driving its own car in its own view, ends in the results
    /// with both players placed by the race, under their pads' gamertags; then the podium and the
    /// multiplayer menu.
    /// </summary>
    [Fact]
    public void OneLapRaceWithEachPadDrivingItsCarEndsInTheResults() => GameProcess.Run(() => CScript.Play(sGame = new Game1(), Race()));

    static Game sGame;

    static IEnumerable ToPlayer2Start(VirtualPad pad)
    {
        yield return GameSteps.StartToMainMenu(pad);
        yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("MultiPlayerMenu");
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("Player2StartWindow");
    }

    static IEnumerable Setups()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad(), pad2 = new VirtualPad();
        yield return ToPlayer2Start(pad);
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Opened("MultiPlayerMenu");
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("Player2StartWindow");
        yield return pad.Press(VirtualPad.START);
        Assert.True(GameSteps.IsOpen("Player2StartWindow"));
        Assert.False(GameSteps.IsOpen("RacePreviewMenu"));
        yield return pad2.Press(VirtualPad.START);
        yield return GameSteps.Opened("CarSetupWindow2");
        Assert.True(GameSteps.IsOpen("RacePreviewMenu"));
        Assert.False(GameSteps.IsOpen("Player2StartWindow"));
        yield return pad.Press(VirtualPad.B);
        Assert.True(GameSteps.IsOpen("CarSetupWindow2"));
        yield return pad2.Press(VirtualPad.B);
        yield return GameSteps.Opened("CarSetupWindow");
        Assert.False(GameSteps.IsOpen("CarSetupWindow2"));
        yield return pad2.Press(VirtualPad.B);
        Assert.True(GameSteps.IsOpen("CarSetupWindow"));
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("CarSetupWindow");
        Assert.True(GameSteps.IsOpen("RacePreviewMenu"));
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Opened("MultiPlayerMenu");
    }

    static IEnumerable Race()
    {
        yield return 1;
        VirtualPad pad = new VirtualPad(), pad2 = new VirtualPad();
        SignedInGamer.SignIn(PlayerIndex.Two);
        yield return ToPlayer2Start(pad);
        yield return pad2.Press(VirtualPad.START);
        yield return GameSteps.Opened("CarSetupWindow2");
        yield return pad2.Press(VirtualPad.B);
        yield return GameSteps.Opened("CarSetupWindow");
        yield return pad.Press(VirtualPad.B);
        yield return GameSteps.Closed("CarSetupWindow");
        // One lap: the laps spinner is the fourth line of the preview, its first value is 1.
        for (int i = 0; i < 3; i++) yield return pad.Press(VirtualPad.DPAD_DOWN);
        for (int i = 0; i < 2; i++) yield return pad.Press(VirtualPad.DPAD_LEFT);
        for (int i = 0; i < 3; i++) yield return pad.Press(VirtualPad.DPAD_UP);
        yield return pad.Press(VirtualPad.A);
        yield return GameSteps.Opened("LoadingWindow");
        // The loading draws every frame, as Program.Main does; the race as in RaceTests.
        yield return () => RaceSteps.Race() != null && RaceSteps.Race().GetState() == CRace.EState.RUNNING;
        RaceSteps.DrawSeldom(sGame);
        Assert.True(GameSteps.IsOpen("SplitScreenRaceWindow"));

        CDriver driver1 = Driver(CReader.First()), driver2 = Driver(CReader.Second());
        CCar car1 = driver1.GetCar(), car2 = driver2.GetCar();
        Assert.NotSame(car1, car2);
        pad2.Axis(VirtualPad.RIGHT_TRIGGER, 32767);
        yield return () => car2.GetLinearVelocity() > 2.0f;
        Assert.True(car1.IsStopped());
        pad.Axis(VirtualPad.RIGHT_TRIGGER, 32767);
        for (int i = 0; RaceSteps.Race().GetState() == CRace.EState.RUNNING; i++)
        {
            Assert.True(i < 3000, "the race did not end in time");
            Steer(pad, car1, -2.5f);
            Steer(pad2, car2, 2.5f);
            yield return 0;
        }
        pad.Axis(VirtualPad.RIGHT_TRIGGER, -32768);
        pad2.Axis(VirtualPad.RIGHT_TRIGGER, -32768);
        yield return GameSteps.Opened("RaceResultsWindow");

        CRaceWindow.TResults results = ((CRaceWindow)CWindowManager.GetWindow("SplitScreenRaceWindow")).GetRaceResults();
        Assert.True(results.mRaceCompleted);
        Assert.Equal(new[] { "Player1", "Player2" }, new[] { results.mDriverNames[0], results.mDriverNames[1] }.Order());
        Assert.True(results.mDriverTimes[0].ToFloatSeconds() > 0 && results.mDriverTimes[0] <= results.mDriverTimes[1]);
        yield return pad.Press(VirtualPad.A, 35);
        yield return () => RaceSteps.Race().GetState() == CRace.EState.PODIUM;
        yield return pad.Press(VirtualPad.A, 35);
        yield return GameSteps.Opened("MultiPlayerMenu");
        Assert.False(GameSteps.IsOpen("SplitScreenRaceWindow"));
    }

    static CDriver Driver(CReader reader)
    {
        for (int id = 200; id < 208; id++)
        {
            if (CWorld.GetEntity(id) is CDriver driver && driver.GetCar().GetParams().mInputReader == reader) return driver;
        }
        return null;
    }

    /// <summary>
    /// As RaceTests steers, with the stick toward the car's own lane of the road 15 units ahead (lane:
    /// units right of the middle of the road), so the two cars keep apart.
    /// </summary>
    static void Steer(VirtualPad pad, CCar car, float lane)
    {
        CBezierSpline spline = car.GetParams().mSpline;
        TVector3 pos = car.GetPosition();
        float best = float.MaxValue, ahead = 0.0f;
        for (float d = 0.0f; d < spline.GetTotalLength(); d += 1.0f)
        {
            int section = 0;
            float distance = d;
            spline.GetPoint(ref section, ref distance, out TVector3 point, out TVector3 tangent, out TVector3 right);
            if ((point - pos).Length() < best) { best = (point - pos).Length(); ahead = d; }
        }
        int s = 0;
        float at = (ahead + 15.0f) % spline.GetTotalLength();
        spline.GetPoint(ref s, ref at, out TVector3 target, out TVector3 t, out TVector3 r);
        target += r * lane;
        float delta = TAngle.GetShortestDistance(car.GetRotation().mYaw, (target - pos).GetAngleXZ()).ToDegrees(false);
        float wanted = -delta * 0.5f / car.GetMaxSteeringAngle().ToDegrees(true);
        pad.Axis(VirtualPad.LEFT_X, (short)(Math.Clamp((wanted - car.GetSteering()) * 4.0f, -1.0f, 1.0f) * 32767));
    }
}
