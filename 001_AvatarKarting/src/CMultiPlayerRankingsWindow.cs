/*
 * Shows an online score board in a window. When the window opens, it picks the local or global
 * online board from the shared rankings, depending on a flag set through SetLocal, and writes its
 * text into two labels. The content is filled once on open; OnUpdate does nothing, so the labels
 * do not refresh while the window stays open.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Logic;
using Microsoft.Xna.Framework.GamerServices;
using Framework.Online;

public class CMultiPlayerRankingsWindow : CWindow
{
    /// <summary>
    /// Static, so the choice made by SetLocal applies to every instance and must be made before the
    /// window opens to take effect.
    /// </summary>
    private static bool   mLocal = false;

    public CMultiPlayerRankingsWindow(String name, Rectangle rect, int renderOrder)
        : base(name, rect, CEngine.GetScene(CScene.ID_COMPOSE), renderOrder, true)
    {       
    }

    public static CWindow Create(String name, Rectangle rect, int renderOrder)
    {
       return new CMultiPlayerRankingsWindow(name, rect, renderOrder);
    }

    public static void SetLocal(bool local)
    {
        mLocal = local;
    }

    protected override void OnOpen()
    {
        ShowScores();
    }

    protected override void OnClose()
    {
    }

    protected override void OnUpdate(TTime elapsed)
    {
    }

    private void SetLabelText(String labelName, String text)
    {
        // A missing child, or one that is not a CLabel, is skipped without error.
        CWindow window = GetChild(labelName);
        if (window != null)
        {
            CLabel label = window as CLabel;
            if (label != null)
            {
                label.ChangeText(text);
            }
        }
    }

    void ShowScores()
    {  
        int id = mLocal ? (int)CRankings.EScoreBoardId.LOCAL_ONLINE : (int)CRankings.EScoreBoardId.GLOBAL_ONLINE;

        CScoreBoard board = CRankings.Global().GetScoreBoard(id);
        if (board != null)
        {
            SetLabelText("LeftColumn", board.BuildString(0, 15, false));          
            SetLabelText("RightColumn", board.BuildString(16, 29, false));
        }
    }
   
}
