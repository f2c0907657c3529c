/*
 * Shows a waiting window and, once more than 1.5 seconds have passed since it opened, creates the
 * online session, closes itself and opens the lobby with the car setup menu.
 */
using Microsoft.Xna.Framework;
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Microsoft.Xna.Framework.Input;
using Framework.Online;
 
public class CCreatingSessionWindow : CWindow
{
    private TTime mTime;

    public CCreatingSessionWindow(string name, Rectangle rect, int renderOrder) 
        : base(name, rect, CEngine.GetScene(CScene.ID_COMPOSE), renderOrder, true)
    {
    }
    
    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {  
        return new CCreatingSessionWindow(name, rect, renderOrder);
    }
     
    protected override void OnOpen()
	{
		// Restarting the timer on each open gives every visit the full delay.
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
            CSession.Global().Create();
   	        CloseThis();
   	        OpenLobbyWindow();
        }
    }
    
    private void OpenLobbyWindow()
    {
   	    CWindowManager.CloseWindow("SessionsWindow");
   	    int categoryIndex = 0; // Only kart mode
        // Cars are looked up for category "0", and the list is handed to the setup window before
        // that window opens, because its OnOpen reads the list size.
        CArray<string> availableCars = CDatabaseManager.GetCategoryDB().GetAvailableCars(categoryIndex.ToString());
        CCarSetupWindow.SetAvailableCars("CarSetupWindow", availableCars);
        CWindowManager.OpenWindow("LobbyWindow");
        CWindowManager.OpenWindow("CarSetupWindow");
    }
}
