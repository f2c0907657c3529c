/*
 * Lists network sessions found by a search, eight to a page, and lets the player join, create,
 * refresh or change page. Opening starts a search and shows a "Searching..." placeholder; OnUpdate
 * polls until the search completes, then fills the lines and shows the buttons. After 900 idle
 * updates the list refreshes itself, and selection moves or button presses reset that count.
 * Joining turns the pressed line and the current page into an absolute session index.
 */
using Framework;
using Framework.Logic;
using Framework.Gui;
using Framework.Input;
using Framework.Online;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using CEngine = Framework.Gfx.CEngine;

public class CSessionsWindow : CWindow
{
    /// <summary>
    /// Static, so the Live or local choice is shared by every instance and governs both searching
    /// and creating.
    /// </summary>
    private static bool mLiveSession = true;
    
    /// <summary>
    /// Must match the number of Line children and OnJoinSession callbacks.
    /// </summary>
    private const int mLinesPerPage = 8;

    private int mCurrentPage;
    private int mNumPages;
    private bool mSearching;
    /// <summary>
    /// Counts updates since the last input once a search has finished; at 60 updates a second, 900
    /// is 15 seconds.
    /// </summary>
    private int mInactiveCounter;

    public CSessionsWindow(string name, Microsoft.Xna.Framework.Rectangle rect, int renderOrder) :
        base(name, rect, CEngine.GetScene(CEngine.ELayer.GAME), renderOrder, true)
    {
    }

    public static CWindow Create(string name, Microsoft.Xna.Framework.Rectangle rect, int renderOrder)
    {
        return new CSessionsWindow(name, rect, renderOrder);
    }

    public static void SetLiveSession(bool live)
    {
        mLiveSession = live;
    }

    public static bool IsLiveSession()
    {
        return mLiveSession;
    }

    protected override void OnOpen()
    {
        // Each line button gets its own callback carrying a fixed line index.
        SetAcceptCallback("Line0", OnJoinSession0);
        SetAcceptCallback("Line1", OnJoinSession1);
        SetAcceptCallback("Line2", OnJoinSession2);
        SetAcceptCallback("Line3", OnJoinSession3);
        SetAcceptCallback("Line4", OnJoinSession4);
        SetAcceptCallback("Line5", OnJoinSession5);
        SetAcceptCallback("Line6", OnJoinSession6);
        SetAcceptCallback("Line7", OnJoinSession7);

        CSession.Global().BeginSessionSearch(mLiveSession, CSession.EPurpose.PLAY);
        mInactiveCounter = 0;
        mCurrentPage = 0;
        mSearching = true;
        // False keeps every line empty and unfocusable while the search runs.
        FillSessionsList(false);
    }

    protected override void OnClose()
    {
        mInactiveCounter = 0;
        CSession.Global().GetSessionFinder().DiscardCurrentSearch();
    }

    protected override void OnUpdate(TTime elapsed)
    {
        if (mSearching)
        {
            if (CSession.Global().SessionSearchCompleted())
            {
                mSearching = false;
                FillSessionsList(true);
                // Focus is reset because the set of focusable lines has just changed.
                ResetFocus();
                ShowButtons(true);
            }
        }
        else
        {
            mInactiveCounter++;
            if (mInactiveCounter > 15 * 60)
            {
                mInactiveCounter = 0;
                RefreshList();
            }
        }
    }

    public override void OnAccept()
    {
        base.OnAccept();
    }

    public override void OnCancel()
    {
        base.OnCancel();

        CWindowManager.OpenWindow("MultiPlayerMenu");
    }

    public override void OnSelectUp()
    {
        base.OnSelectUp();
        mInactiveCounter = 0;
    }

    public override void OnSelectDown()
    {
        base.OnSelectDown();
        mInactiveCounter = 0;
    }

    public override void OnButtonPressed(TAction action)
    {
        mInactiveCounter = 0;
        // Xbox uses X to create, Y to refresh and the shoulders to page; elsewhere the keys X, Y,
        // Back and Tab do the same.
        if (CPlatform.IsXbox())
        {
            switch (action.mGamePadButton)
            {
                case Microsoft.Xna.Framework.Input.Buttons.X:
                    CreateSession();
                    break;
                case Microsoft.Xna.Framework.Input.Buttons.Y:
                    RefreshList();
                    break;
                case Microsoft.Xna.Framework.Input.Buttons.LeftShoulder:
                    AdvancePage(false);
                    break;
                case Microsoft.Xna.Framework.Input.Buttons.RightShoulder:
                    AdvancePage(true);
                    break;
                default:
                    break;
            }
        }
        else
        {
            switch (action.mKey)
            {
                case Keys.X:
                    CreateSession();
                    break;
                case Keys.Y:
                    RefreshList();
                    break;
                case Keys.Back:
                    AdvancePage(false);
                    break;
                case Keys.Tab:
                    AdvancePage(true);
                    break;
                default:
                    break;
            }
        }
    }

    private void AdvancePage(bool forward)
    {
        if (CSession.Global().SessionSearchCompleted())
        {
            // Paging stops at the first and last pages; each page turn refills the lines and
            // restores focus.
            if (forward && mCurrentPage < mNumPages - 1)
            {
                mCurrentPage++;
                FillSessionsList(true);
                RestoreFocus();
            }
            else if (!forward && mCurrentPage > 0)
            {
                mCurrentPage--;
                FillSessionsList(true);
                RestoreFocus();
            }
        }
    }

    private void RefreshList()
    {
        // Ignored while a search is running, so a search is never restarted.
        if (!mSearching)
        {
            ShowButtons(false);
            CSession.Global().BeginSessionSearch(mLiveSession, CSession.EPurpose.PLAY);
            mCurrentPage = 0;
            mSearching = true;
            FillSessionsList(false);
            ResetFocus();
        }
    }

    private void CreateSession()
    {
        if (!mSearching)
        {
            CSession.TCreateParams createParams;
            createParams.mXboxLive = mLiveSession;
            // Up to eight players, no added latency or packet loss, and no host migration.
            createParams.mMaxPlayers = 8;

            createParams.mLatency = new TTime(0);
            createParams.mPacketLoss = 0.0f;
            
            createParams.mAllowHostMigration = false;
            createParams.mPurpose = CSession.EPurpose.PLAY;
            CSession.Global().SetEventHandler(CSessionEventHandler.Global());
            CSession.Global().SetCreationParams(createParams);
            CWindowManager.OpenWindow("CreatingSessionWindow");
        }
    }

    private void JoinSession(int index)
    {
        if (!mSearching)
        {
            CSession.TJoinParams joinParams;
            joinParams.mSessionIndex = index + mCurrentPage * mLinesPerPage;
            CSession.Global().SetEventHandler(CSessionEventHandler.Global());
            CSession.Global().SetJoinParams(joinParams);
            CWindowManager.OpenWindow("JoiningSessionWindow");
        }
    }

    private void OnJoinSession0()
    {
        JoinSession(0);
    }

    private void OnJoinSession1()
    {
        JoinSession(1);
    }

    private void OnJoinSession2()
    {
        JoinSession(2);
    }

    private void OnJoinSession3()
    {
        JoinSession(3);
    }

    private void OnJoinSession4()
    {
        JoinSession(4);
    }

    private void OnJoinSession5()
    {
        JoinSession(5);
    }

    private void OnJoinSession6()
    {
        JoinSession(6);
    }

    private void OnJoinSession7()
    {
        JoinSession(7);
    }

    private void ChangeLine(int line, string text, bool enableFocus)
    {
        CWindow button = GetChild("Line" + line.ToString());
        if (button != null)
        {
            CButton btn = button as CButton;
            if (btn != null)
            {
                btn.ChangeText(text);
                btn.SetCanGetFocus(enableFocus);
            }
        }
    }

    private void UpdatePageLabel()
    {
        CWindow page = GetChild("Page");
        if (page != null)
        {
            CLabel label = page as CLabel;
            if (label != null)
            {
                label.ChangeText(string.Format("Page {0}/{1}", mCurrentPage + 1, mNumPages));
            }
        }
    }

    private void FillSessionsList(bool searchCompleted)
    {
        CSessionFinder finder = CSession.Global().GetSessionFinder();
        int totalSessions = searchCompleted ? finder.GetSessionCount() : 0;
		int start = mCurrentPage * mLinesPerPage;

        for (int i = 0; i < mLinesPerPage; ++i)
        {
            int currentIndex = start + i;
            string line = "";
            bool enableFocus = false;
            if (currentIndex < totalSessions)
            {
                TSessionInfo info = finder.GetSessionInfo(currentIndex);
                // Invalid entries stay blank and cannot take focus.
                if (info.IsValid())
                {
                    enableFocus = true;
                    // The name is left-aligned in 24 columns, the ping right-aligned in 4, and the
                    // lobby or playing state in 7.
                    line = string.Format(" {0,-24}  {1,1}/{2,1}    {3,4}     {4,7}",
                        info.mName,
                        info.mCurrentPlayers,
                        info.mMaxPlayers,
                        info.mPing.ToMilliseconds(),
                        info.mInLobby ? "Lobby" : "Playing");
                }
            }
            else if (!searchCompleted && i == 4)
            {
                line = "                     Searching...";
            }
            ChangeLine(i, line, enableFocus);
        }
        // Integer division truncates toward zero: 0 sessions gives 1 page, 8 gives 1 and 9 gives
        // 2. The current page is then clamped into range.
        mNumPages = 1 + ((totalSessions - 1) / mLinesPerPage);
        mCurrentPage = CMathUtils.Clamp(mCurrentPage, 0, mNumPages - 1);
        UpdatePageLabel();
    }

    private void ShowButtons(bool show)
    {
        // The Patch child covers the buttons; it is hidden when show is true, revealing them.
        CWindow patch = GetChild("Patch");
        if (patch != null)
        {
            patch.Hide(show);
        }
    }
}
