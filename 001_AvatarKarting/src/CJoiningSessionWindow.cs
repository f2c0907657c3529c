/*
 * Shows a waiting window that, 1.5 seconds after opening, joins the global session, closes itself
 * and switches the GUI to the lobby and car setup windows.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Online;


public class CJoiningSessionWindow : CWindow
{
    private TTime mTime;
    
    
    public CJoiningSessionWindow(string name, Rectangle rect, int renderOrder) : base(name, rect, CEngine.GetScene(EScene.GAME), renderOrder, true)
    {
    }


    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CJoiningSessionWindow(name, rect, renderOrder);
    }


    protected override void OnOpen()
    {
        // Resetting on each open makes every opening wait the full delay.
        mTime.Clear();
    }


    protected override void OnClose()
    {
    }


    protected override void OnUpdate(TTime elapsed)
    {
        mTime += elapsed;
        if (mTime.ToMilliseconds() > 1500)
        {
            CSession.Global().Join();
            CloseThis();
            OpenLobbyWindow();
        }
    }


    private void OpenLobbyWindow()
    {
        CWindowManager.CloseWindow("SessionsWindow");
        int startIndex = 0;
        CArray<string> cars = CDatabaseManager.GetCategoryDB().GetAvailableCars(startIndex.ToString());
        // The car setup window receives the cars for category "0" before it opens.
        CCarSetupWindow.SetAvailableCars("CarSetupWindow", cars);
        CWindowManager.OpenWindow("LobbyWindow");
        CWindowManager.OpenWindow("CarSetupWindow");
    }
}
