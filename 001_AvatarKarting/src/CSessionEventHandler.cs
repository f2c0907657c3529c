/*
 * Reacts to session events: it attaches message receivers to players who join, removes race
 * drivers when players leave, and moves between windows when a game or session ends or an invite
 * is accepted. It also keeps a queue of text notices that OnUpdate shows one at a time on the race
 * window's Message label. The constructor stores the instance for Global, and EnableMessageDisplay
 * must run before OnUpdate or ClearCurrentMessage use the timer.
 */
using System;
using Framework;
using Framework.Audio;
using Framework.Gui;
using Framework.Online;
using AvatarKarting;

public class CSessionEventHandler : ISessionEventHandler
{
    /// <summary>
    /// Time that each queued notice stays on screen.
    /// </summary>
    private const int mDisplayDurationMSec = 5000;
    private CArray<string> mMessages;
    private TTime mTimer;
    private bool mDisplaying;
    private bool mMessagesEnabled;

    /// <summary>
    /// Set by the constructor, so Global returns the most recently built handler, or null if none
    /// has been built.
    /// </summary>
    private static CSessionEventHandler mInstance;

    /// <summary>
    /// Race start codes: a guest tells the host it is ready to start, the host starts the countdown.
    /// </summary>
    public static class EMsgCode
    {
        public const int START = (int)EMessage.READY_TO_RACE;
        public const int COUNTDOWN = (int)EMessage.BEGIN_COUNTDOWN;
    }

    public CSessionEventHandler()
    {
        mInstance = this;

        mMessages = new CArray<string>();
        mDisplaying = false;
        mMessagesEnabled = false;
    }

    public static CSessionEventHandler Global()
    {
        return mInstance;
    }

    public void EnableMessageDisplay(bool enable)
    {
        mMessagesEnabled = enable;
        // Resets the timer and empties the queue, so notices from earlier do not appear once
        // display is turned back on.
        mTimer = new TTime();
        mDisplaying = enable;

        mMessages.Clear();
    }


    #region ISessionEventHandler methods

    public void OnPlayerJoined(CPlayer player)
    {
        if (!player.IsLocal())
        {
            // Each remote player gets its own properties object, which records that player's setup
            // and score messages.
            player.AddMessageReceiver(new CPlayerProperties());
            // Sends the local race, car and score settings again, so the player who just joined
            // gets them.
            CLobbyWindow.SendRaceSetupMsg();
            CCarSetupWindow.SendCarSetupMsg();
            CLobbyWindow.SendPlayerScoreMsg();

            if (mMessagesEnabled)
            {
                mMessages.Add("  " + player.GetName() + "\n  has joined the session");
            }
        }
        else if (CWindowManager.GetWindow("LobbyWindow").GetState() == CWindow.EState.OPEN)
        {
            // The lobby opens on the join itself, before the session's first update names the
            // local player, so it could not listen to it yet.
            player.AddMessageReceiver(CWindowManager.GetWindow("LobbyWindow") as CLobbyWindow);
        }
    }

    public void OnPlayerLeft(CPlayer player)
    {
        if (mMessagesEnabled)
        {
            mMessages.Add("  " + player.GetName() + "\n  has left the session");
        }

        // The remote driver is removed both from the player's receivers and from the race, so it
        // stops getting messages and stops racing.
        CRemoteDriver driver = player.FindMessageReceiver<CRemoteDriver>();
        if (driver != null)
        {
		    player.RemoveMessageReceiver(driver);
			CRaceWindow.RemoveRaceDriver(driver);
        }
    }

    #endregion


    #region CSessionEventHandler methods

    public void ShowMessage(string msg)
    {
        if (mMessagesEnabled && !string.IsNullOrEmpty(msg))
        {
            mMessages.Add(msg);
        }
    }

    public bool DisplayingMessage()
    {
        // The notice on screen stays at the head of the queue, so this is true only while a notice
        // is shown.
        return (mDisplaying && mMessages.Size() > 0);
    }

    public void ClearCurrentMessage()
    {
        // Ends the countdown, so the next OnUpdate hides the current notice and removes it from
        // the queue.
        mTimer.Clear();
    }

    public void OnGameStarted()
    {
    }

    public void OnGameEnded()
    {
        // Guests close their race windows here, but the host does not.
        CSession.Global().NotifyLocalPlayerReady(true);
        if (!CSession.Global().IsHost())
        {
            // Close windows that were opened at the start of the race
            CWindowManager.CloseWindow("PauseDialog");
            CWindowManager.CloseWindow("OptionsMenu");
            CEngine.AllowResume(true);

            // Close race window last so that the menu does not flicker
            CWindowManager.CloseWindow("RaceWindow");
        }
    }

    public void OnSessionEnded()
    {
        // Close the pause dialog in case the host has ended the race while we are pausing
        CWindowManager.CloseWindow("PauseDialog");
        CWindowManager.CloseWindow("OptionsMenu");
        CEngine.AllowResume(true);

        // Prevent the race window from emitting the race window close callback
        CWindowManager.SetCloseCallback("RaceWindow", (CWindow.Callback)null);
        CWindowManager.CloseWindow("RaceWindow");

        // Free up the session for possible reuse
        CSession.Global().Disconnect();
        CWindowManager.CloseWindow("CarSetupWindow");
        CWindowManager.CloseWindow("LobbyWindow");
        CWindowManager.OpenWindow("MultiPlayerMenu");
    }

    public void OnUpdate(TTime elapsed)
    {
        if (mMessagesEnabled)
        {
            if (mTimer.IsPositive())
            {
                // While the countdown runs, the current notice stays visible.
                mTimer -= elapsed;
            }
            else if (mDisplaying)
            {
                // Once the time runs out, the notice is hidden and removed. The next notice
                // appears on the update after that, so two queued notices show for about 5000 ms
                // each, with one update between them.
                mDisplaying = false;
                SetMessageLine(null);

                if (mMessages.Size() > 0)
                {
                    mMessages.RemoveAt(0);
                }
            }
            else
            {
                if (mMessages.Size() > 0)
                {
                    mDisplaying = true;
                    SetMessageLine(mMessages.Get(0));
                    mTimer = new TTime(mDisplayDurationMSec);
                }
            }
        }
    }

    public void OnJoinInvited()
    {
        CWindowManager.CloseAllWindows();

        int personalUnlockedId = 0;
        // An id of 0 becomes the key "0", which is used to look up the cars that are available.
        string personalUnlockedKey = personalUnlockedId.ToString();
        CArray<string> availableCars = CDatabaseManager.GetCategoryDB().GetAvailableCars(personalUnlockedKey);
        // The car list is set before the car setup window opens.
        CCarSetupWindow.SetAvailableCars("CarSetupWindow", availableCars);

        CWindowManager.OpenWindow("LobbyWindow");
        CWindowManager.OpenWindow("CarSetupWindow");
    }

    #endregion


    #region private methods
    private void SetMessageLine(String text)
    {
        CLabel label = CWindowManager.GetChildWindow("RaceWindow", "Message") as CLabel;
        if (label != null)
        {
            // Null or empty text hides the label and blanks it. If RaceWindow has no Message
            // label, the call does nothing.
            if (String.IsNullOrEmpty(text))
            {
                label.Hide(true);
                label.ChangeText("");
            }
            else
            {
                label.Hide(false);
                label.ChangeText(text);
            }
        }
    }

    #endregion
}
