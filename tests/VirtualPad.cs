using System;
using System.Runtime.InteropServices;

/// <summary>
/// An SDL virtual game controller: once the game window exists, Attach plugs in a pad that
/// MonoGame reports on the next player index. Buttons and axes use SDL's game controller numbering.
/// </summary>
public class VirtualPad
{
    public const int A = 0, B = 1, X = 2, Y = 3, BACK = 4, GUIDE = 5, START = 6, LEFT_STICK = 7, RIGHT_STICK = 8,
        LEFT_SHOULDER = 9, RIGHT_SHOULDER = 10, DPAD_UP = 11, DPAD_DOWN = 12, DPAD_LEFT = 13, DPAD_RIGHT = 14;
    public const int LEFT_X = 0, LEFT_Y = 1, RIGHT_X = 2, RIGHT_Y = 3, LEFT_TRIGGER = 4, RIGHT_TRIGGER = 5;

    const string SDL = "libSDL2-2.0.so.0";
    [DllImport(SDL)] static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);
    [DllImport(SDL)] static extern IntPtr SDL_JoystickOpen(int deviceIndex);
    [DllImport(SDL)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
    [DllImport(SDL)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
    [DllImport(SDL)] static extern void SDL_JoystickUpdate();

    readonly IntPtr mJoystick;

    public VirtualPad()
    {
        int index = SDL_JoystickAttachVirtual(1, 6, 15, 1);
        mJoystick = SDL_JoystickOpen(index);
        if (mJoystick == IntPtr.Zero) throw new InvalidOperationException("no virtual pad");
    }

    public void Set(int button, bool down) { SDL_JoystickSetVirtualButton(mJoystick, button, (byte)(down ? 1 : 0)); }
    /// <summary>The axis takes the value at once: SDL would read it at its next event pump only,
    /// and the game runs several updates between two pumps after a slow frame.</summary>
    public void Axis(int axis, short value) { SDL_JoystickSetVirtualAxis(mJoystick, axis, value); SDL_JoystickUpdate(); }

    /// <summary>Script steps: holds the button down for a few frames, then lets it go.</summary>
    public System.Collections.IEnumerable Press(int button, int frames = 3)
    {
        Set(button, true);
        yield return frames;
        Set(button, false);
        yield return frames;
    }
}
