/*
 * Numbers input devices: keyboard 0, mouse 1, gamepads 2 to 5.
 */
namespace Framework.Input
{
    //Definitions of input devices
    public enum EDevice
    {
        KEYBOARD = 0,
        MOUSE = 1,
        GAMEPAD1 = 2,
        GAMEPAD2 = 3,
        GAMEPAD3 = 4,
        GAMEPAD4 = 5,
    };
}
