/*
 * Shows a restarting notice for a little over two seconds, then restarts the race and closes
 * itself; the timer restarts on each open.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

using Framework;
using Framework.Input;
using Framework.Gui;

public class CRestartingRaceWindow : CWindow
{
    private TTime mTime;

    public CRestartingRaceWindow(string name, Rectangle rect, int renderOrder)
        : base(name, rect, Framework.Gfx.CEngine.GetScene(Framework.Gfx.CScene.ID_COMPOSE), renderOrder, true) 
    {
    }

    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CRestartingRaceWindow(name, rect, renderOrder);
    }

    protected override void OnOpen()
    {
        mTime.Clear();
    }

    protected override void OnClose()
    {
    }

    protected override void OnUpdate(TTime elapsed)
    {
        mTime += elapsed;

        // Once the accumulated time passes 2000 ms, the race restart runs before the window
        // closes.
        if (mTime.ToMilliseconds() > 2000)
        {
            CRaceWindow.RestartRace();
            this.CloseThis();
        }
    }
}
