using System;
using System.Collections;
using Framework.Gui;

/// <summary>Script steps that many game tests share.</summary>
public static class GameSteps
{
    public static bool IsOpen(string window)
    {
        CWindow w = CWindowManager.GetWindow(window);
        return w != null && w.GetState() == CWindow.EState.OPEN;
    }

    /// <summary>A step that waits until the window is open.</summary>
    public static Func<bool> Opened(string window) { return () => IsOpen(window); }

    /// <summary>A step that waits until the window is closed.</summary>
    public static Func<bool> Closed(string window) { return () => !IsOpen(window); }

    /// <summary>From the start screen to the main menu: Start on the pad, sign-in and storage by their stand-ins.</summary>
    public static IEnumerable StartToMainMenu(VirtualPad pad)
    {
        yield return Opened("StartWindow");
        yield return pad.Press(VirtualPad.START);
        yield return Opened("MainMenu");
    }

    /// <summary>Moves the focus down the window's buttons and accepts.</summary>
    public static IEnumerable Choose(VirtualPad pad, string window, int downs)
    {
        yield return Opened(window);
        for (int i = 0; i < downs; i++) yield return pad.Press(VirtualPad.DPAD_DOWN);
        yield return pad.Press(VirtualPad.A);
    }
}
