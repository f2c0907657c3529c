/*
 * A standalone XNA game for an exception that Update drives as a state machine, one step per
 * frame. It shows an error message box. If the player picks the first button, it opens a
 * compose-message screen prefilled with a shortened error message and stack trace for the given
 * player. The flow ends, and the game exits, when the player declines, when sending is not
 * possible, or when the guide closes after composing. Sending is not possible if the player is not
 * signed in to Live or does not allow communication with everyone.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

public class CExceptionHandler : Game
{
    // data members

    private GraphicsDeviceManager mGraphics;
    private IAsyncResult mAsyncResult;
    private Exception mException;
    private PlayerIndex mPlayerIndex;
    private EState mState;

    // enums

    private enum EState
    {
        BEGIN_SHOW_MESSAGEBOX,
        END_SHOW_MESSAGEBOX,
        SHOW_COMPOSE_MESSAGE,
        WAITING_SEND_MESSAGE,
        DONE
    };

    // methods

    public CExceptionHandler(Exception ex, PlayerIndex playerIndex)
    {
        mGraphics = new GraphicsDeviceManager(this);

        // Guide calls need gamer services, so the component is added only when the dispatcher is
        // not already initialized.
        if (!GamerServicesDispatcher.IsInitialized)
        {
            Components.Add(new GamerServicesComponent(this));
        }

        mAsyncResult = null;

        mException = ex;
        mPlayerIndex = playerIndex;
        mState = EState.BEGIN_SHOW_MESSAGEBOX;
    }

    protected override void Initialize()
    {
        base.Initialize();
    }

    protected override void LoadContent()
    {
    }

    protected override void UnloadContent()
    {
    }

    protected override void Update(GameTime gameTime)
    {
        base.Update(gameTime);

        // Gamer services are updated every frame so that the guide's asynchronous calls can
        // progress.
        GamerServicesDispatcher.Update();

        switch (mState)
        {
            case EState.BEGIN_SHOW_MESSAGEBOX:
                mState = UpdateStateBeginShowMessageBox();
                break;

            case EState.END_SHOW_MESSAGEBOX:
                mState = UpdateStateEndShowMessageBox();
                break;

            case EState.SHOW_COMPOSE_MESSAGE:
                mState = UpdateStateShowComposeMessage();
                break;

            case EState.WAITING_SEND_MESSAGE:
                mState = UpdateStateWaitingSendMessage();
                break;

            case EState.DONE:
                Exit();
                break;
        }
    }

    protected override void Draw(GameTime gameTime)
    {
        GraphicsDevice.Clear(Color.Black);

        base.Draw(gameTime);
    }

    private EState UpdateStateBeginShowMessageBox()
    {
        // A new message box is requested only when none is pending. If the call throws, the result
        // stays null and the next frame tries again.
        if (mAsyncResult == null)
        {
            try
            {
                string title = "  An error occurred";

                string text = "\nYou can choose to send the error report\nto the developer, to help fix the problem.\n\nIf you do so, you will need to manually\nenter ExampleStudio as the gamertag.\n\nYou can also contact the developer by\nemail at:  info@studio.example";

                string[] buttons = new string[2]
                {
                    "Send error report", "Do not send"
                };

                // Focus starts on button 0, the send option. No callback is passed because
                // completion is polled in the next state.
                mAsyncResult = Guide.BeginShowMessageBox(
                    title, text, buttons, 0, MessageBoxIcon.Error, null, null);
            }
            catch (Exception e)
            {
                string s = e.ToString();
                mAsyncResult = null;
            }
        }

        if (mAsyncResult != null)
        {
            return EState.END_SHOW_MESSAGEBOX;
        }

        return EState.BEGIN_SHOW_MESSAGEBOX;
    }

    private EState UpdateStateEndShowMessageBox()
    {
        EState newState = EState.END_SHOW_MESSAGEBOX;

        if (mAsyncResult != null)
        {
            if (mAsyncResult.IsCompleted)
            {
                // The choice is null when the box closes without a button, which fails the test
                // against 0 and ends the flow.
                int? choice = Guide.EndShowMessageBox(mAsyncResult);
                if (choice == 0)
                {
                    newState = EState.SHOW_COMPOSE_MESSAGE;
                }
                else
                {
                    newState = EState.DONE;
                }
            }
        }

        return newState;
    }

    private EState UpdateStateShowComposeMessage()
    {
        EState newState = EState.SHOW_COMPOSE_MESSAGE;

        // Waits until the guide has closed before trying to open the compose screen.
        if (!Guide.IsVisible)
        {
            newState = EState.DONE;
            
            SignedInGamer gamer = Gamer.SignedInGamers[mPlayerIndex];
            if (gamer != null)
            {
                if (gamer.IsSignedInToLive)
                {
                    if (gamer.Privileges.AllowCommunication == GamerPrivilegeSetting.Everyone)
                    {
                        newState = EState.WAITING_SEND_MESSAGE;

                        string messageText = TrimMessageText(mException.Message + Environment.NewLine + mException.StackTrace);

                        try
                        {
                            Guide.ShowComposeMessage(mPlayerIndex, messageText, null);
                        }
                        catch
                        {
                            // If the compose screen cannot be opened, the state is kept so the
                            // attempt repeats next frame.
                            newState = EState.SHOW_COMPOSE_MESSAGE;
                        }
                    }
                }
            }
        }

        return newState;
    }
    
    private EState UpdateStateWaitingSendMessage()
    {
        if (!Guide.IsVisible)
        {
	        return EState.DONE;         
        }

        return EState.WAITING_SEND_MESSAGE;
    }

    /// <summary>
    /// Strips the XNA namespace prefix, then repeatedly removes the first parenthesised span, then
    /// keeps at most 198 characters. For example, "Foo(int x) at Bar()" becomes "Foo at Bar".
    /// </summary>
    private string TrimMessageText(string text)
    {
        text = text.Replace("Microsoft.Xna.Framework.", null);

        bool done = false;
        while (!done)
        {
            int openBrace = text.IndexOf("(");
            if (openBrace < 0)
            {
                done = true;
            }
            else
            {
                // An opening parenthesis with no closing one after it ends the loop and stays in
                // the text.
                int closeBrace = text.IndexOf(")", openBrace);
                if (closeBrace < 0)
                {
                    done = true;
                }
                else
                {
                    text = text.Remove(openBrace, closeBrace - openBrace + 1);
                }
            }
        }

        if (text.Length > 198)
        {
            text = text.Remove(198, text.Length - 198);
        }

        return text;
    }
}
