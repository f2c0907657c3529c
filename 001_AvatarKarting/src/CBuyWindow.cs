/*
 * A purchase screen that records the trial state when it opens and, if that state later changes or
 * the player cancels, closes itself and opens the start window. Pressing A opens the marketplace
 * for the current reader's player when a profile can be fetched and may purchase. Otherwise it
 * opens a dialog whose accept callback shows sign-in.
 */
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

public class CBuyWindow : CWindow
{
    // data members

    private bool mTrialMode;

    // methods

    public CBuyWindow(string name, Rectangle rect, int renderOrder)
    :
        base(name, rect, CEngine.GetScene(CScene.ID_COMPOSE), renderOrder, true)
    {
    }

    public new static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CBuyWindow(name, rect, renderOrder);
    }

    protected override void OnOpen()
    {
        // This snapshot is compared on every update, so a change to Guide.IsTrialMode while the
        // window is open, such as the game being bought, sends the player back.
        mTrialMode = Guide.IsTrialMode;
    }

    protected override void OnClose()
    {
    }

    protected override void OnUpdate(TTime elapsed)
    {
        if (mTrialMode != Guide.IsTrialMode)
        {
            ReturnToGame();
        }
    }

    public override void OnCancel()
    {
        // The base cancel handling runs before this window closes and hands over to the start
        // window.
        base.OnCancel();

        ReturnToGame();
    }

    private void ReturnToGame()
    {
        CloseThis();

        CWindowManager.OpenWindow("StartWindow");
    }

    public override void OnButtonPressed(TAction action)
    {
        if (action.mGamePadButton == TGamePadButton.BUTTON_A)
        {
            if (CProfileManager.Global().CanGetProfile() && CProfileManager.Global().GetProfile().PurchaseAllowed())
            {
                Guide.ShowMarketplace(CReader.First().GetCurrentPlayerIndex());
            }
            else
            {
                // The callback is registered before the dialog opens, so accepting the dialog runs
                // OnConfirmSignIn.
                CWindowManager.SetAcceptCallback("ProfileCannotPurchaseDialog", OnConfirmSignIn);
                CWindowManager.OpenWindow("ProfileCannotPurchaseDialog");
            }
        }
    }

    private void OnConfirmSignIn()
    {
        // Shows sign-in with one pane and online profiles only.
        Guide.ShowSignIn(1, true);
    }
}
