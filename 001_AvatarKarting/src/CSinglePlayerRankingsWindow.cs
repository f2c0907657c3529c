/*
 * Shows the score board of one of 16 tracks and moves to the next track on each accept. The static
 * local flag picks local or global boards, found as the set's first-track id plus the track
 * offset. The track resets to the first one when the window closes.
 */
using Framework;
using Framework.Logic;
using Framework.Gfx;
using Framework.Input;
using Framework.Gui;
using Microsoft.Xna.Framework;

public class CSinglePlayerRankingsWindow : CWindow
{
    int mCurrentTrack;
    /// <summary>
    /// Static, so the choice of local or global boards applies to every instance.
    /// </summary>
    static bool mLocal = false;

    public CSinglePlayerRankingsWindow(string name, Rectangle rect, int renderOrder) :
        base(name, rect, CEngine.GetScene(CEngine.ELayer.GAME), renderOrder, true)
    {
        mCurrentTrack = 0;
    }

    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CSinglePlayerRankingsWindow(name, rect, renderOrder);
    }

    public static void SetLocal(bool local)
    {
        mLocal = local;
    }

    protected override void OnOpen()
    {
        SetTrackNumberLabel(mCurrentTrack, 16);
        ShowScores();
    }

    protected override void OnClose()
    {
        mCurrentTrack = 0;
    }

    public override void OnAccept()
    {
        base.OnAccept();

        // Wraps after the last track: index 15 (TRACK 16/16) goes back to 0.
        mCurrentTrack = (mCurrentTrack + 1) % 16;
        SetTrackNumberLabel(mCurrentTrack, 16);
        ShowScores();
    }

    protected override void OnUpdate(TTime elapsed)
    {
    }

    private void SetLabelText(string labelName, string text)
    {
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

    private void SetTrackNumberLabel(int current, int total)
    {
        SetLabelText("TrackNumber", string.Format("TRACK {0,1:D}/{1,1:D}", current + 1, total));
    }

    private void ShowScores()
    {
        // Track index 3 gives the set's TRACK01 id plus 3.
        int index = (mLocal ? (int)CRankings.EScoreBoardId.LOCAL_TRACK01 : (int)CRankings.EScoreBoardId.GLOBAL_TRACK01) + mCurrentTrack;
        CScoreBoard board = CRankings.Global().GetScoreBoard(index);
        if (board != null)
        {
            // Entries 0 to 15 go to the left column and 16 to 29 to the right; when no board is
            // found, both labels keep their old text.
            SetLabelText("LeftColumn", board.BuildString(0, 15, true));
            SetLabelText("RightColumn", board.BuildString(16, 29, true));
        }
    }
}
