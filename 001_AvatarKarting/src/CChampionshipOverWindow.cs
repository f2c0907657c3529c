/*
 * Shows the end-of-championship screen for the human driver's final position, which
 * SetChampionship must provide before the window opens. OnOpen reads that position and shows or
 * hides child widgets by name: a podium place shows the praise text and the matching cup, and any
 * other place shows the encouragement text and the black cup.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

using Framework;
using Framework.Input;
using Framework.Gui;

public class CChampionshipOverWindow : CWindow
{
    /// <summary>
    /// Stays null until SetChampionship is called; while it is null, OnOpen leaves every child as
    /// it was.
    /// </summary>
    private CChampionship mChamp;

    public CChampionshipOverWindow(string name, Rectangle rect, int renderOrder)
        : base(name, rect, Framework.Gfx.CEngine.GetScene(Framework.Gfx.CScene.ID_COMPOSE), renderOrder, true)
    {
        mChamp = null;
    }

    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CChampionshipOverWindow(name, rect, renderOrder);
    }

    public void SetChampionship(CChampionship champ)
    {
        mChamp = champ;
    }

    protected override void OnOpen()
    {
        if (mChamp != null)
        {
            this.HideChild("ChampionshipOverTitle", false);

            int pos = mChamp.GetHumanDriverPos();

            this.HideChild("WellDone", pos < 1 || pos > 3);
            this.HideChild("KeepTrying", pos >= 1 && pos <= 3);

            this.HideChild("BlackCup", pos >= 1 && pos <= 3);
            this.HideChild("GoldCup", pos != 1);
            this.HideChild("SilverCup", pos != 2);
            this.HideChild("BronzeCup", pos != 3);

            // Children named "1" to "8" are position labels, and only the one equal to pos stays
            // visible; pos 2 shows "2" along with WellDone and SilverCup, while a pos outside 1 to
            // 8 hides them all.
            for (int i = 1; i <= 8; i++)
            {
                this.HideChild(i.ToString(), pos != i);
            }
        }
    }

    protected override void OnClose()
    {
    }

    protected override void OnUpdate(TTime elapsed)
    {
    }

    public override void OnAccept()
    {
        base.OnAccept();
    }
}
