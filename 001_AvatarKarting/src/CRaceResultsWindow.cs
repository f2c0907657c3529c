/*
 * Fills a results window with up to eight formatted rows, one per driver in the order given, each
 * placed into a label child named Slot01 to Slot08. The first entry of the results array is
 * treated as the winner: its row shows its total race time, while the other rows show their gap to
 * it prefixed with "+". When a points array is given, each row also ends with that driver's
 * points.
 */
using Microsoft.Xna.Framework;
using Framework;
using Framework.Gfx;
using Framework.Gui;
 
public class CRaceResultsWindow : CWindow
{
	public CRaceResultsWindow(string name, Rectangle rect, int renderOrder) 
        : base(name, rect, CEngine.GetScene(CScene.ID_COMPOSE), renderOrder, true)
    {
    }
    
    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {  
        return new CRaceResultsWindow(name, rect, renderOrder);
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
    
    // Sets the specified text line into the corresponding label.
    private void SetTextLine(int line, string text)
    {
        CWindow window = GetChild("Slot0"+line);
        if( window != null )
        {
            CLabel label = window as CLabel;
            if( label != null )
                label.ChangeText(text);
        }
    }

    public void FillResults(CArray<CDriver> results, int[] points)
    {
        // All setup window has default 8 rows.
        for (int i = 0; i < 8; i++)
        {
            if (i < results.Size())
            {
                CDriver driver = results.Get(i);
                // A null points array is passed on as -1, which drops the points column; otherwise
                // points needs at least as many entries as results.
                SetTextLine(i+1, BuildResultString(i+1, driver, results.Get(0), (points==null)? -1 : points[i]) );
            }
            else
            {
                // Rows beyond the driver count get null text, clearing whatever they showed
                // before.
                SetTextLine(i + 1, null);
            }
        }
    }

    private string BuildResultString(int driverIndex, CDriver driver, CDriver winner, int points)
    {
        int min, sec, milli;
        string separationCharacter = "+";
        if (driver == winner)
        {
            TTime totalRaceTime = driver.GetTotalRaceTime();
            totalRaceTime.GetAsStopWatch(out min, out sec, out milli);
            separationCharacter = " ";
        }
        else
        {
            // Gap example: a winner at 1:23.456 and a driver at 1:25.000 give +00:01.544.
            TTime t = driver.GetTotalRaceTime() - winner.GetTotalRaceTime();
            t.GetAsStopWatch(out min, out sec, out milli);
        }

        // Caps minutes at 99 so the field stays two digits.
        min = CMathUtils.Clamp(min, 0, 99);
        if (points < 0)
        {
            return string.Format("{0,1:D}   {1,-20}    {2}{3:D2}:{4:D2}.{5:D3}", driverIndex, driver.GetName(), separationCharacter, min, sec, milli);
        }
        else
        {
            // Position, then the name left-aligned in 20 characters, the time, and the points
            // right-aligned in 5.
            return string.Format("{0,1:D}   {1,-20}    {2}{3:D2}:{4:D2}.{5:D3}  {6,5:D}", driverIndex, driver.GetName(), separationCharacter, min, sec, milli, points);
        }
    }

}
