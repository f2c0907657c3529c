using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Xunit;

/// <summary>
/// Runs a test's body in a child process of its own: MonoGame on this platform can start only one
/// game per process. The test method calls Run; the child process runs the same method again and
/// there Run executes the body. Each run gets its own storage folder (XDG_DATA_HOME) unless the
/// test hands one in to carry saved data from one run to the next.
/// </summary>
public static class GameProcess
{
    static bool sInChild;

    public static int Main(string[] args)
    {
        sInChild = true;
        int code = 0;
        try
        {
            Type type = typeof(GameProcess).Assembly.GetType(args[0], true);
            MethodInfo method = type.GetMethod(args[1]);
            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), null);
            Console.WriteLine("GAMEPROCESS-OK");
        }
        catch (Exception e)
        {
            Console.WriteLine((e is TargetInvocationException && e.InnerException != null) ? e.InnerException : e);
            code = 1;
        }
        // A game that failed leaves its physics thread running: end the process anyway.
        Environment.Exit(code);
        return code;
    }

    public static string NewDataFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "avatarkarting-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs body in a child process; fails the test with the child's output when it fails.</summary>
    public static string Run(Action body, string dataFolder = null, int timeoutSeconds = 180,
        [CallerMemberName] string method = null, [CallerFilePath] string file = null)
    {
        if (sInChild)
        {
            body();
            return null;
        }
        StackFrame frame = new StackTrace().GetFrames()[1];
        Type type = frame.GetMethod().DeclaringType;
        ProcessStartInfo info = new ProcessStartInfo("dotnet");
        info.ArgumentList.Add("exec");
        info.ArgumentList.Add(typeof(GameProcess).Assembly.Location);
        info.ArgumentList.Add(type.FullName);
        info.ArgumentList.Add(method);
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.Environment["XDG_DATA_HOME"] = dataFolder ?? NewDataFolder();
        if (!info.Environment.ContainsKey("ALSOFT_DRIVERS")) info.Environment["ALSOFT_DRIVERS"] = "null";
        // Mesa's GLX crashes when a process opens a second game window (the crash screen does):
        // SDL's EGL path doesn't.
        info.Environment["SDL_VIDEO_X11_FORCE_EGL"] = "1";
        using (Process child = Process.Start(info))
        {
            System.Threading.Tasks.Task<string> err = child.StandardError.ReadToEndAsync();
            System.Threading.Tasks.Task<string> output = child.StandardOutput.ReadToEndAsync();
            bool ended = child.WaitForExit(timeoutSeconds * 1000);
            if (!ended) child.Kill(true);
            child.WaitForExit();
            string all = output.Result + err.Result;
            Assert.True(ended && child.ExitCode == 0 && all.Contains("GAMEPROCESS-OK"),
                (ended ? "exit code " + child.ExitCode : "timed out") + "\n" + all);
            return all;
        }
    }
}

/// <summary>
/// A game component that plays a script: each yield waits, an int for that many frames, a
/// Func&lt;bool&gt; until it holds (failing after a time limit). The game exits when the script ends;
/// an exception in the script ends the run with that exception.
/// </summary>
public class CScript : GameComponent
{
    readonly Stack<IEnumerator> mSteps = new Stack<IEnumerator>();
    Func<bool> mCondition;
    int mFrames;
    DateTime mDeadline;
    public static TimeSpan sWaitLimit = TimeSpan.FromSeconds(90);

    public CScript(Game game, IEnumerable steps) : base(game)
    {
        mSteps.Push(steps.GetEnumerator());
        UpdateOrder = -1000;
    }

    public override void Update(GameTime gameTime)
    {
        if (mFrames > 0) { mFrames--; return; }
        if (mCondition != null)
        {
            if (!mCondition())
            {
                if (DateTime.Now > mDeadline) throw new TimeoutException("script waited too long at " + mCondition.Method.Name);
                return;
            }
            mCondition = null;
        }
        while (mSteps.Count > 0)
        {
            if (!mSteps.Peek().MoveNext()) { mSteps.Pop(); continue; }
            object step = mSteps.Peek().Current;
            if (step is IEnumerable nested) { mSteps.Push(nested.GetEnumerator()); continue; }
            if (step is int frames) mFrames = frames;
            mCondition = step as Func<bool>;
            mDeadline = DateTime.Now + sWaitLimit;
            return;
        }
        Game.Exit();
    }

    /// <summary>Runs the game with the script added and returns when the game has exited.</summary>
    public static void Play(Game game, IEnumerable steps)
    {
        using (game)
        {
            game.Components.Add(new CScript(game, steps));
            game.Run();
        }
    }
}
