using Microsoft.Xna.Framework.Input;

namespace Framework.Input
{
    // Gamepad buttons by the names the windows compare TAction.mGamePadButton with
    public static class TGamePadButton
    {
        public const Buttons BUTTON_A = Buttons.A;
    }
}
