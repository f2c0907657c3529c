// Stand-in for XNA 3.1's Microsoft.Xna.Framework.GamerServices.Guide (MonoGame has no
// GamerServices namespace): the system screens over the game. The title is a trial (unpaid) and
// the marketplace sells nothing; sign-in knows one local offline profile; the storage selector
// picks this machine's data folder (no device when it can't be made); a message box waits for the
// player's answer on the pad (A: the focused button, D-pad up/down: move the focus, B: no
// answer); GuideScreen draws it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        None,
        Error
    }

    /// <summary>
    /// A Guide screen's pending answer.
    /// </summary>
    internal class GuideAsyncResult : IAsyncResult
    {
        private AsyncCallback mCallback;
        private ManualResetEvent mDone = new ManualResetEvent(false);

        internal GuideAsyncResult(AsyncCallback callback, object state)
        {
            mCallback = callback;
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return mDone; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; private set; }

        internal object Result { get; private set; }

        internal void Complete(object result)
        {
            Result = result;
            IsCompleted = true;
            mDone.Set();
            if (mCallback != null)
            {
                mCallback(this);
            }
        }
    }

    /// <summary>
    /// The open message box, as the player would read it, and the pads it listens to.
    /// </summary>
    internal class GuideMessageBox
    {
        internal string Title;
        internal string Text;
        internal string[] Buttons;
        internal int FocusButton;
        internal PlayerIndex[] Pads;
        internal GamePadState[] PreviousStates;
        internal GuideAsyncResult Result;
    }

    public static class Guide
    {
        private static GuideMessageBox mMessageBox;

        /// <summary>
        /// Unpaid. Only a test sets it.
        /// </summary>
        public static bool IsTrialMode { get; internal set; } = true;

        public static bool IsVisible
        {
            get { return mMessageBox != null; }
        }

        /// <summary>
        /// The message box waiting for an answer, or null.
        /// </summary>
        internal static GuideMessageBox OpenMessageBox
        {
            get { return mMessageBox; }
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
        }

        /// <summary>
        /// The one local profile signs in on the first pad; if it is signed in already, nothing
        /// changes.
        /// </summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            if (Gamer.SignedInGamers[PlayerIndex.One] == null)
            {
                SignedInGamer.SignIn(PlayerIndex.One);
            }
        }

        /// <summary>
        /// Xbox LIVE messages can't be sent from here; the text goes to the trace.
        /// </summary>
        public static void ShowComposeMessage(PlayerIndex player, string text, IEnumerable<Gamer> recipients)
        {
            Trace.WriteLine(text);
        }

        public static IAsyncResult BeginShowStorageDeviceSelector(AsyncCallback callback, object state)
        {
            CheckNotVisible();
            GuideAsyncResult result = new GuideAsyncResult(callback, state);
            StorageDevice device = null;
            try
            {
                device = new StorageDevice(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The data folder can't be made: no device, as when the player chooses none.
            }
            result.Complete(device);
            return result;
        }

        public static StorageDevice EndShowStorageDeviceSelector(IAsyncResult result)
        {
            return (StorageDevice)((GuideAsyncResult)result).Result;
        }

        /// <summary>
        /// Listens to every pad.
        /// </summary>
        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            return ShowMessageBox(new PlayerIndex[] { PlayerIndex.One, PlayerIndex.Two, PlayerIndex.Three, PlayerIndex.Four }, title, text, buttons, focusButton, callback, state);
        }

        public static IAsyncResult BeginShowMessageBox(PlayerIndex player, string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            return ShowMessageBox(new PlayerIndex[] { player }, title, text, buttons, focusButton, callback, state);
        }

        /// <summary>
        /// The index of the chosen button, or null when the player backed out.
        /// </summary>
        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return (int?)((GuideAsyncResult)result).Result;
        }

        private static IAsyncResult ShowMessageBox(PlayerIndex[] pads, string title, string text, IEnumerable<string> buttons, int focusButton, AsyncCallback callback, object state)
        {
            CheckNotVisible();
            GuideMessageBox box = new GuideMessageBox();
            box.Title = title;
            box.Text = text;
            box.Buttons = buttons.ToArray();
            box.FocusButton = focusButton;
            box.Pads = pads;
            // Buttons already down when the box opens don't answer it.
            box.PreviousStates = Array.ConvertAll(pads, _pad => GamePad.GetState(_pad));
            box.Result = new GuideAsyncResult(callback, state);
            mMessageBox = box;
            return box.Result;
        }

        private static void CheckNotVisible()
        {
            if (IsVisible)
            {
                throw new InvalidOperationException("Another Guide screen is showing.");
            }
        }

        /// <summary>
        /// Closes the open message box with no answer.
        /// </summary>
        internal static void CloseMessageBox()
        {
            GuideMessageBox box = mMessageBox;
            if (box != null)
            {
                mMessageBox = null;
                box.Result.Complete(null);
            }
        }

        /// <summary>
        /// Reads the open message box's pads and answers it on a fresh press.
        /// </summary>
        internal static void Update()
        {
            GuideMessageBox box = mMessageBox;
            if (box == null)
            {
                return;
            }

            for (int i = 0; i < box.Pads.Length; i++)
            {
                GamePadState state = GamePad.GetState(box.Pads[i]);
                GamePadState previous = box.PreviousStates[i];
                box.PreviousStates[i] = state;

                if (state.IsButtonDown(Buttons.DPadUp) && previous.IsButtonUp(Buttons.DPadUp))
                {
                    box.FocusButton = Math.Max(box.FocusButton - 1, 0);
                }
                if (state.IsButtonDown(Buttons.DPadDown) && previous.IsButtonUp(Buttons.DPadDown))
                {
                    box.FocusButton = Math.Min(box.FocusButton + 1, box.Buttons.Length - 1);
                }

                if (state.IsButtonDown(Buttons.A) && previous.IsButtonUp(Buttons.A))
                {
                    mMessageBox = null;
                    box.Result.Complete((int?)box.FocusButton);
                    return;
                }
                if (state.IsButtonDown(Buttons.B) && previous.IsButtonUp(Buttons.B))
                {
                    CloseMessageBox();
                    return;
                }
            }
        }
    }
}
