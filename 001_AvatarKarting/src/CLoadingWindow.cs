/*
 * Runs the loading screen before a race. Opening it fades the music, shows the next tip and adds a
 * spinning icon. Over its updates it opens the race window, spins the icon while that window
 * loads, then closes itself, forces a garbage collection and starts the track's music.
 * SetSplitScreen picks which race window is opened, and it only has effect before this window's
 * third update.
 */
using System;
using Framework;
using Framework.Audio;
using Framework.Gui;
using Framework.Logic;
using Framework.Gfx;
using Microsoft.Xna.Framework;
using CEngine = Framework.Gfx.CEngine;

public class CLoadingWindow : CWindow
{
    private int mUpdateCount;
    private string mRaceWindowName;
    /// <summary>
    /// Tip index to show on the next open; it wraps after the last Tip child.
    /// </summary>
    private int mTip;
    private CSprite mIcon;

    public CLoadingWindow(string name, Rectangle rect, int renderOrder) :
        base(name, rect, CEngine.GetScene(CEngine.ELayer.GAME), renderOrder, true)
    {
        // The default target is the single-screen race window.
        mUpdateCount = 0;
        mRaceWindowName = "RaceWindow";
        mTip = 0;
    }

    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CLoadingWindow(name, rect, renderOrder);
    }

    protected override void OnOpen()
    {
        mUpdateCount = 0;
        CMusicPlayer.Global().FadeOut(new TTime(2000));
        ShowNextTip();
        CScene scene = CEngine.GetScene(CEngine.ELayer.GAME);
        mIcon = scene.CreateSprite("gui\\textures\\icon_loading", null);
        mIcon.SetPosition(880.0f, 280.0f, 0.0f);
        mIcon.SetRenderOrder(220);
    }

    protected override void OnClose()
    {
        CEngine.ResetFrameRateCounter();
        if (mIcon != null)
        {
            CScene scene = CEngine.GetScene(CEngine.ELayer.GAME);
            scene.DestroySprite(ref mIcon);
        }
    }

    protected override void OnUpdate(TTime elapsed)
    {
        // The count starts at 0 on open, so updates 0 and 1 let the screen draw before the race
        // window opens on update 2.
        if (mUpdateCount == 2)
        {
            // Delay opening of race window one draw to get splitscreen zoom right
            CWindowManager.OpenWindow(mRaceWindowName);
        }
        else if (mUpdateCount > 2)
        {
            if (CRaceWindow.IsLoading(mRaceWindowName))
            {
                if (mIcon != null)
                {
                    mIcon.SetSpriteRotation(mIcon.GetSpriteRotation() + new TAngle(2.0f));
                }
            }
            else
            {
                CloseThis();

                // Collects the garbage left by loading, waiting for the collection to finish,
                // before the race music starts.
                GC.GetTotalMemory(false);
                GC.Collect();
                GC.GetTotalMemory(true);

                int index = CRaceParams.Global().mTrackData.mMusicIndex;
                CMusicPlayer.Global().Play(index + 1, true);
            }
        }

        mUpdateCount++;
    }

    public static void SetSplitScreen(bool split)
    {
        CLoadingWindow window = CWindowManager.GetWindow("LoadingWindow") as CLoadingWindow;
        if (window != null)
        {
            window.mRaceWindowName = split ? "SplitScreenRaceWindow" : "RaceWindow";
        }
    }

    private void ShowNextTip()
    {
        CWindow window = null;
        int index = 0;
        // Counts children Tip0, Tip1, and so on up to the first missing one, showing only the tip
        // at mTip and hiding the rest.
        do
        {
            window = GetChild("Tip" + index);
            if (window != null)
            {
                window.Hide(index != mTip);
                index++;
            }
        }
        while (window != null);

        mTip++;
        // With three tips, mTip 2 shows Tip2 and then wraps to 0; with no tips, mTip goes straight
        // back to 0.
        if (mTip >= index)
        {
            mTip = 0;
        }
    }
}
