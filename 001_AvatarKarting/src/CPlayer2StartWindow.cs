/*
 * Waits for a second player to join split-screen play while the title blinks. On PC it moves on
 * after a short delay, and on Xbox it waits for Start on a gamepad other than the first player's.
 * It then closes, switches the preview to split screen and opens the second car setup window;
 * cancelling returns to the multiplayer menu.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

using Framework;
using Framework.Input;
using Framework.Gui;

public class CPlayer2StartWindow : CWindow
{
    private TTime mTime;

    public CPlayer2StartWindow(string name, Rectangle rect, int renderOrder)
        : base(name, rect, Framework.Gfx.CEngine.GetScene(Framework.Gfx.CScene.ID_COMPOSE), renderOrder, true)
    {
    }

    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CPlayer2StartWindow(name, rect, renderOrder);
    }

    protected override void OnOpen()
    {
        // Restarting the timer on each open makes the PC delay and the blink phase begin at zero.
        mTime.Clear();
    }

    protected override void OnClose()
    {
    }

    public override void OnCancel()
    {
        base.OnCancel();
        CWindowManager.OpenWindow("MultiPlayerMenu");
    }

    protected override void OnUpdate(TTime elapsed)
    {
        this.BlinkText("Title", elapsed);

        if ((CPlatform.IsPC() && mTime.ToIntSeconds() > 1) ||
            (CPlatform.IsXbox() && CReader.Second().CheckStartPressedOnAnyGamePad() && CReader.Second().GetCurrentPlayerIndex() != CReader.First().GetCurrentPlayerIndex()))
        {
            CloseThis();
            CRacePreviewMenu.SetSplitScreen(true);
            CWindowManager.OpenWindow("RacePreviewMenu");
            CWindowManager.OpenWindow("CarSetupWindow2");
        }
    }

    private void BlinkText(string labelName, TTime elapsed)
	{
        CLabel label = this.GetChild(labelName) as CLabel;

        if (label != null)
        {
            // The timer advances only while the Title label exists, and it also drives the PC
            // delay in OnUpdate.
            mTime += elapsed;
            TColor color = label.GetColor();
            // Alpha = 0.5 × (sin(6t) + 1) swings between 0 and 1, one full blink about every 1.05
            // seconds (2π/6).
            color.SetAlpha(0.5f * (CMathUtils.Sin(mTime.ToFloatSeconds() * 6) + 1));
            label.ChangeColor(color);
        }
    }
}
