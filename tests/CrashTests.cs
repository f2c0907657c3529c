using System;
using System.IO;
using System.Reflection;
using System.Threading;
using AvatarKarting;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

/// <summary>
/// Runs alone: a window file of the shared Content folder is away while the crash test runs.
/// </summary>
[CollectionDefinition("Crash", DisableParallelization = true)]
public class CrashCollection
{
}

[Collection("Crash")]
public class CrashTests
{
    /// <summary>
    /// The game fails for a window file that isn't there; Program.Main runs the crash screen, whose
    /// error box the pad answers (send: never possible off LIVE), and the program ends.
    /// </summary>
    [Fact]
    public void AFailingGameShowsTheCrashBoxAndTheProgramEndsOnTheAnswer() => GameProcess.Run(() =>
    {
        string window = Path.Combine(AppContext.BaseDirectory, "Content", "gui", "en", "StartWindow.xml");
        GuideMessageBox box = null;
        Game running = null;
        // The pad is plugged in once the crash screen's game runs its box.
        Thread player = new Thread(() =>
        {
            while ((box = Guide.OpenMessageBox) == null) Thread.Sleep(10);
            running = (Game)typeof(Game).GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            VirtualPad pad = new VirtualPad();
            pad.Set(VirtualPad.A, true);
            while (Guide.OpenMessageBox == box) Thread.Sleep(10);
            pad.Set(VirtualPad.A, false);
        });
        player.IsBackground = true;
        player.Start();
        File.Move(window, window + ".away");
        try
        {
            typeof(Game1).Assembly.GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }
        finally
        {
            File.Move(window + ".away", window);
        }
        Assert.True(player.Join(1000));
        Assert.IsType<CExceptionHandler>(running);
        Assert.Equal("  An error occurred", box.Title);
        Assert.Equal(new[] { "Send error report", "Do not send" }, box.Buttons);
        Assert.Null(Guide.OpenMessageBox);
    }, timeoutSeconds: 60);
}
