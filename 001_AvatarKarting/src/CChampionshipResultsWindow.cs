/*
 * Fills the championship results screen from a CChampionship: a race number label plus up to eight
 * result rows, written into child labels named "RaceNumber" and "Slot01" to "Slot08". The static
 * FillResults finds the open window through the window manager and fills the rows with points
 * standings. The window's open, close and update hooks do nothing, so its text changes only when
 * results are pushed into it.
 */
using System;
using Framework;
using Framework.Gfx;
using Framework.Online;
using Framework.Gui;

public class CChampionshipResultsWindow : CWindow
{
    /// <summary>
    /// Constructor.
    /// </summary>
    public CChampionshipResultsWindow(string name, Microsoft.Xna.Framework.Rectangle rect, int renderOrder) : base(name, rect, CEngine.GetScene(CScene.ID_COMPOSE), renderOrder, true)
    {
    }

    public static CWindow Create(string name, Microsoft.Xna.Framework.Rectangle rect, int renderOrder)
    {
        return new CChampionshipResultsWindow(name, rect, renderOrder);
    }

    protected override void OnOpen()
    {
    }

    protected override void OnClose()
    {
    }

    protected override void OnUpdate(TTime elapsed)
    {
    }

    /// <param name="line">The line of results text (1-8)</param>
    /// <param name="text">Text</param>
    private void SetTextLine(int line, string text)
    {
        CWindow window = GetChild("Slot0" + line.ToString());
        if (window != null)
        {
            CLabel label = window as CLabel;
            if (label != null)
            {
                label.ChangeText(text);
            }
        }
    }

    /// <param name="champ"></param>
    private void FillResultsPoints(CChampionship champ)
    {
        SetRaceNumberLabel(champ.GetCurrentEvent(), champ.GetTotalEvents());

        // Always writes all eight rows, so rows left over from an earlier, larger field are
        // overwritten.
        for (int i = 0; i < 8; ++i)
        {
            if (i < champ.GetNumDrivers())
            {
                // Each row is the position, the name left-aligned in 20 characters, then the
                // points right-aligned in 3, e.g. "1   " followed by the padded name and "     "
                // then " 25".
                string s = String.Format("{0,1:D}   {1,-20}     {2,3:D}", i + 1, champ.GetDriverName(i), champ.GetDriverPoints(i));
                SetTextLine(i + 1, s);
            }
            else
            {
                // Rows beyond the number of drivers get null text.
                SetTextLine(i + 1, null); // blank
            }
        }
    }

    /// <param name="champ"></param>
    private void FillResultsTime(CChampionship champ)
    {
        SetRaceNumberLabel(champ.GetCurrentEvent(), champ.GetTotalEvents());

        // Driver 0 is treated as the winner, and every other time is shown as a gap to driver 0's
        // time.
        for (int i = 0; i < champ.GetNumDrivers(); ++i)
        {
            string s = BuildResultString(i + 1, champ.GetDriverName(i), i == 0, champ.GetDriverTime(i), champ.GetDriverTime(0));
            SetTextLine(i + 1, s);
        }
    }

    /// <param name="champ"></param>
    public static void FillResults(CChampionship champ)
    {
        // Does nothing if no window of this type is registered under that name.
        CChampionshipResultsWindow window = CWindowManager.GetWindow("ChampionshipResultsWindow") as CChampionshipResultsWindow;
        if (window != null)
        {
            window.FillResultsPoints(champ);
        }
    }

    /// <param name="position"></param>
    /// <param name="name"></param>
    /// <param name="winner"></param>
    /// <param name="driverTime"></param>
    /// <param name="winnerTime"></param>
    private string BuildResultString(int position, string name, bool winner, TTime driverTime, TTime winnerTime)
    {
        int mins;
        int secs;
        int msecs;
        string time;
        string plus = "+";
        if (winner)
        {
            // Winner
            winnerTime.GetAsStopWatch(out mins, out secs, out msecs);
            // The winner shows its full time with a space in place of the "+" sign, so its row
            // lines up with the gap rows.
            plus = " ";
        }
        else
        {
            // Not winner
            TTime diff = driverTime - winnerTime;
            diff.GetAsStopWatch(out mins, out secs, out msecs);
        }
        // Minutes are padded to three digits, e.g. a gap of 1 minute 5.25 seconds for position 2
        // ends in "+001:05.250".
        time = String.Format("{0,1:D}   {1,-20}     {2}{3:D3}:{4:D2}.{5:D3}",
            position,
            name,
            plus,
            mins,
            secs,
            msecs);
        return time;

    }

    /// <summary>
    /// Sets the race number label.
    /// </summary>
    /// <param name="current">Current race</param>
    /// <param name="total">Total races</param>
    private void SetRaceNumberLabel(int current, int total)
    {
        CWindow numberWindow = GetChild("RaceNumber");
        if (numberWindow != null)
        {
            CLabel label = numberWindow as CLabel;
            if (label != null)
            {
                // The current event is zero-based, so current 0 with total 4 shows "RACE 1/4".
                string s = String.Format("RACE {0,1:D}/{1,1:D}", current + 1, total);
                label.ChangeText(s);
            }
        }
    }   

}
