using System;
using System.Linq;

using Microsoft.Xna.Framework; // For vectors
using Microsoft.Xna.Framework.Input; // For KeyboardState
using Microsoft.Xna.Framework.Graphics; // For the Viewport

using Framework.Gfx;

namespace Framework.Input
{
    // 'Keps track of all available actions
    // Reads the current state of the user input via the 360 gamepad, keyboard or mouse.
    public class CReader
    {
        // Previous and current states for each device
        KeyboardState mPrevKbdState = new KeyboardState();
        KeyboardState mCurrentKbdState = new KeyboardState();
        MouseState mPrevMouseState = new MouseState();
        MouseState mCurrentMouseState = new MouseState();
        GamePadState mPrevGamePadState = new GamePadState();
        GamePadState mCurrentGamePadState = new GamePadState();

        // Player index of the controller that is asked to press the "start" button
        PlayerIndex mCurrentPlayerIndex;

        #region Instances
        // Singletons :(
        static CReader mFirst = null;
        static CReader mSecond = null;

        public static void Init()
        {
            mFirst = new CReader();
            mSecond = new CReader();
        }

        public static CReader First()
        {
            return mFirst;
        }

        public static CReader Second()
        {
            return mSecond;
        }
        #endregion

        // Keeps track of actions and groups
        CDictionary<TAction.EGroup, CActionGroup> mActionGroups;

        private CReader()
        {
            // The second instance is built after the first has been assigned, so First() is
            // non-null by then and it starts on pad two; the first starts on pad one.
            mCurrentPlayerIndex = CReader.First() == null ? PlayerIndex.One : PlayerIndex.Two;

            // Init flags
            mMouseCenteringEnabled = false;
            mLeftVibration = 0.0f;
            mRightVibration = 0.0f;

            // Init action groups
            mActionGroups = new CDictionary<TAction.EGroup,CActionGroup>();
            // One group per EGroup value below MAX, so every valid group id is present and
            // registration or enabling never silently misses a group.
            for (TAction.EGroup id = 0;
                id < TAction.EGroup.MAX;
                id++)
            {
                mActionGroups.Add(id, new CActionGroup());
            }
        }

        // Return the player index of the controller that was last detected to push the start button
        // during the startup phase of the game
        public PlayerIndex GetCurrentPlayerIndex()
        {
            return mCurrentPlayerIndex;
        }

        #region Action registration
        // Register actions
        public void RegisterKeyboardAction(TAction.EGroup groupId, TAction.EDescriptor desc, Keys key, TAction.Handler handler)
        {
            CActionGroup group;
            if (mActionGroups.Get(groupId, out group))
            {
                group.AddAction(new TAction(EDevice.KEYBOARD, desc, key, handler));
            }
        }

        public void RegisterMouseAction(TAction.EGroup groupId, TAction.EDescriptor desc, EMouseButton button, TAction.Handler handler)
        {
            CActionGroup group;
            if (mActionGroups.Get(groupId, out group))
            {
                group.AddAction(new TAction(EDevice.MOUSE, desc, button, handler));
            }
        }

        public void RegisterGamePadAction(TAction.EGroup groupId, TAction.EDescriptor desc, Buttons gamePadButton, TAction.Handler handler)
        {
            CActionGroup group;
            if (mActionGroups.Get(groupId, out group))
            {
                // Gamepad actions are always tagged GAMEPAD1, but state is read from this reader's
                // current player index, not from the tag.
                group.AddAction(new TAction(EDevice.GAMEPAD1, desc, gamePadButton, handler));
            }
        }
        #endregion

        // Enable/disable an action group
        public void EnableGroup(TAction.EGroup groupId, bool enable)
        {
            CActionGroup group;
            if (mActionGroups.Get(groupId, out group))
            {
                group.Enable(enable);
            }
        }

        // Remove all actions from a group
        public void ClearGroup(TAction.EGroup groupId)
        {
            CActionGroup group;
            if (mActionGroups.Get(groupId, out group))
            {
                group.Clear();
            }
        }

        // Enable this if the mouse input is used for moving the camera
        bool mMouseCenteringEnabled;
        public void EnableMouseCentering(bool enable)
        {
            mMouseCenteringEnabled = enable;
        }

        // Poll device states
        public void Poll()
        {
            // On PC only keyboard and mouse are read; elsewhere only the gamepad, so actions for
            // the other devices never fire on that platform.
            if (CPlatform.IsPC())
            {
                PollKeyboard();
                PollMouse();
            }
            else
            {
                PollGamePads();
                // Vibration values set since the last poll reach the pad here, once per poll,
                // rather than when they are set.
                UpdateVibration();
            }
        }

        private void PollKeyboard()
        {
            // The old current state becomes the previous one first; PRESS and RELEASE compare the
            // two, so each must run exactly once per frame.
            mPrevKbdState = mCurrentKbdState;
            mCurrentKbdState = Keyboard.GetState();
        }

        private void PollMouse()
        {
            mPrevMouseState = mCurrentMouseState;
            mCurrentMouseState = Mouse.GetState();
        }

        private void PollGamePads()
        {
            mPrevGamePadState = mCurrentGamePadState;
            // Circular dead zone applies to the thumbsticks read here, before the 0.4 threshold
            // for virtual stick buttons.
            mCurrentGamePadState = GamePad.GetState(mCurrentPlayerIndex, GamePadDeadZone.Circular);
        }

        // This method must be called manually from a game screen until the start button on any gamepad is pressed
        // The index of the pad who did it is saved and used throughout the game to determine the player index of the user
        public bool CheckStartPressedOnAnyGamePad()
        {
            bool start = false;
            // Scans pads one to four and stops at the first with Start down, so with two pads
            // pressed the lower index wins.
            for (PlayerIndex index = PlayerIndex.One;
                index <= PlayerIndex.Four && !start;
                index++ )
            {
                if (GamePad.GetState(index).Buttons.Start == ButtonState.Pressed)
                {
                    mCurrentPlayerIndex = index;
                    start = true;
                }
            }
            return start;
        }

        // Activate action handler for all input actions that are currently satisfied
        // if the corresponding group is enabled.
        // NOTE THAT THIS WILL CHANGE THE STATES OF ACTIONS BY ITSELF
        public void Dispatch()
        {
            CActionGroup group = null;
            mActionGroups.BeginEnumeration();
            // Groups are visited in the dictionary's enumeration order; an action in several
            // enabled groups fires once per group.
            while(mActionGroups.Enumerate(ref group))
            {
                if(group.IsEnabled())
                {
                    // Size is re-read each pass, so a handler that adds to or clears this group
                    // changes which actions still get checked this frame.
                    for (int actionIndex = 0;
                        actionIndex < group.Size();
                        actionIndex++)
                    {
                        // Retreive the action
                        TAction action = group.Get(actionIndex);

                        // Check if its signaled
                        if( CheckAction(ref action) )
                        {
                            // If so, call it
                            action.InvokeHandler();
                        }
                    }
                }
            }

            // Center the mouse if enabled
            // Note how this is done after the dispatching
            // This is so that the mouse position still keeps track during this frame
            // and actions that rely on the mouse movement, can work
            if(mMouseCenteringEnabled)
            {
                // Centering replaces the current mouse state with the centered one, so next
                // frame's MOVE delta is measured from the center; for an 800x600 viewport that is
                // (400, 300).
                Viewport viewPort = CEngine.GetDevice().Viewport;
                Mouse.SetPosition(viewPort.Width/2, CEngine.GetDevice().Viewport.Height/2);
                mCurrentMouseState = Mouse.GetState();
            }
        }

        bool CheckAction(ref TAction action)
        {
            bool signaled = false;

            switch (action.mDevice)
            {
                case EDevice.KEYBOARD:
                    signaled = CheckKeyboardAction(ref action);
                    break;

                case EDevice.MOUSE:
                    signaled = CheckMouseAction(ref action);
                    break;

                case EDevice.GAMEPAD1:
                case EDevice.GAMEPAD2:
                case EDevice.GAMEPAD3:
                case EDevice.GAMEPAD4:
                    signaled = CheckGamePadAction(ref action);
                    break;

                default:
                    break;
            }

            return signaled;
        }

        bool CheckKeyboardAction(ref TAction action)
        {
            bool signaled = false;
            switch (action.mDesc)
            {
                case TAction.EDescriptor.PRESS:
                    // PRESS fires only on the frame the key goes down; HOLD fires every frame it
                    // stays down.
                    signaled = mPrevKbdState.IsKeyUp(action.mKey) && mCurrentKbdState.IsKeyDown(action.mKey);
                    break;

                case TAction.EDescriptor.RELEASE:
                    signaled = mPrevKbdState.IsKeyDown(action.mKey) && mCurrentKbdState.IsKeyUp(action.mKey);
                    break;

                case TAction.EDescriptor.HOLD:
                    signaled = mCurrentKbdState.IsKeyDown(action.mKey);
                    break;

                default:
                    break;
            }
            return signaled;
        }

        bool CheckMouseAction(ref TAction action)
        {
            bool signaled = false;
            // An unknown mouse button stays Released on both frames, so PRESS, RELEASE and HOLD
            // never fire for it.
            ButtonState prevButtonState = ButtonState.Released;
            ButtonState currentButtonState = ButtonState.Released;

            // Get the current and previous button states
            switch (action.mMouseButton)
            {
                case EMouseButton.LEFT:
                    prevButtonState = mPrevMouseState.LeftButton;
                    currentButtonState = mCurrentMouseState.LeftButton;
                    break;

                case EMouseButton.RIGHT:
                    prevButtonState = mPrevMouseState.RightButton;
                    currentButtonState = mCurrentMouseState.RightButton;
                    break;

                case EMouseButton.MIDDLE:
                    prevButtonState = mPrevMouseState.MiddleButton;
                    currentButtonState = mCurrentMouseState.MiddleButton;
                    break;
            }

            switch (action.mDesc)
            {
                case TAction.EDescriptor.PRESS:
                    signaled = prevButtonState == ButtonState.Released && currentButtonState == ButtonState.Pressed;
                    break;

                case TAction.EDescriptor.RELEASE:
                    signaled = prevButtonState == ButtonState.Pressed && currentButtonState == ButtonState.Released;
                    break;

                case TAction.EDescriptor.HOLD:
                    signaled = currentButtonState == ButtonState.Pressed;
                    break;

                case TAction.EDescriptor.MOVE:
                    action.mMousePosX = mCurrentMouseState.X;
                    action.mMousePosY = mCurrentMouseState.Y;
                    // Delta against the previous poll; e.g. X going 410 to 400 gives mMouseMoveX =
                    // -10. No movement means no signal.
                    action.mMouseMoveX = mCurrentMouseState.X - mPrevMouseState.X;
                    action.mMouseMoveY = mCurrentMouseState.Y - mPrevMouseState.Y;
                    signaled = action.mMouseMoveX != 0 || action.mMouseMoveY != 0;
                    break;

                default:
                    break;
            }
            return signaled;
        }

        bool CheckGamePadAction(ref TAction action)
        {
            bool signaled = false;
            switch (action.mDesc)
            {
                case TAction.EDescriptor.PRESS:
                    signaled = !GamePadButtonPressed(action.mGamePadButton, ref mPrevGamePadState)
                            && GamePadButtonPressed(action.mGamePadButton, ref mCurrentGamePadState);
                    break;

                case TAction.EDescriptor.RELEASE:
                    signaled = GamePadButtonPressed(action.mGamePadButton, ref mPrevGamePadState)
                            && !GamePadButtonPressed(action.mGamePadButton, ref mCurrentGamePadState);
                    break;

                case TAction.EDescriptor.HOLD:
                    signaled = GamePadButtonPressed(action.mGamePadButton, ref mCurrentGamePadState);
                    break;

                case TAction.EDescriptor.PUSH:
                    // PUSH uses IsButtonDown directly, so thumbstick directions follow XNA's own
                    // button mapping, not the 0.4 threshold used by HOLD.
                    signaled = mCurrentGamePadState.IsButtonDown(action.mGamePadButton);
                    if (signaled)
                    {
                        GetAnalogGamePadValues(ref action);
                    }
                    break;

                case TAction.EDescriptor.DISCONNECT:
                    // Fires once, on the frame the pad goes from connected to disconnected.
                    signaled = mPrevGamePadState.IsConnected && !mCurrentGamePadState.IsConnected;
                    break;

                default:
                    break;
            }
            return signaled;
        }

        // Help method to see if a certain gamepad button is pushed or not.
        bool GamePadButtonPressed(Buttons button, ref GamePadState state)
        {
            bool pressed = false;
            // Stick axes range from -1 to 1; a direction counts as pressed past 0.4, e.g. Left.X
            // of -0.5 is LeftThumbstickLeft.
            const float THRESHOLD = 0.4f;

            switch (button)
            {
                // Add all "virtual buttons" from analog movments

                case (Buttons.LeftThumbstickLeft):
                    pressed = state.ThumbSticks.Left.X < -THRESHOLD;
                    break;

                case (Buttons.LeftThumbstickRight):
                    pressed = state.ThumbSticks.Left.X > THRESHOLD;
                    break;

                case (Buttons.RightThumbstickLeft):
                    pressed = state.ThumbSticks.Right.X < -THRESHOLD;
                    break;

                case (Buttons.RightThumbstickRight):
                    pressed = state.ThumbSticks.Right.X > THRESHOLD;
                    break;

                case (Buttons.LeftThumbstickUp):
                    pressed = state.ThumbSticks.Left.Y > THRESHOLD;
                    break;

                case (Buttons.LeftThumbstickDown):
                    pressed = state.ThumbSticks.Left.Y < -THRESHOLD;
                    break;

                case (Buttons.RightThumbstickUp):
                    pressed = state.ThumbSticks.Right.Y > THRESHOLD;
                    break;

                case (Buttons.RightThumbstickDown):
                    pressed = state.ThumbSticks.Right.Y < -THRESHOLD;
                    break;

                // The regular buttons
                default:
                    pressed = state.IsButtonDown(button);
                    break;
            }
            return pressed;
        }

        // Get analog gamepad values (thumb sticks position & trig positions)
        void GetAnalogGamePadValues(ref TAction action)
        {
            switch (action.mGamePadButton)
            {

                // Trigs
                case Buttons.LeftTrigger:
                    action.mAnalogX = mCurrentGamePadState.Triggers.Left;
                    // Triggers have one axis, so both analog fields get the same value in 0 to 1.
                    action.mAnalogY = action.mAnalogX;
                    break;

                case Buttons.RightTrigger:
                    action.mAnalogX = mCurrentGamePadState.Triggers.Right;
                    action.mAnalogY = action.mAnalogX;
                    break;

                // Left stick
                case (Buttons.LeftThumbstickLeft):
                case (Buttons.LeftThumbstickRight):
                case (Buttons.LeftThumbstickUp):
                case (Buttons.LeftThumbstickDown):
                    // Any direction of a stick reports both axes, so a handler gets the full stick
                    // position, not just the registered direction.
                    action.mAnalogX = mCurrentGamePadState.ThumbSticks.Left.X;
                    action.mAnalogY = mCurrentGamePadState.ThumbSticks.Left.Y;
                    break;

                // Right stick
                case (Buttons.RightThumbstickLeft):
                case (Buttons.RightThumbstickRight):
                case (Buttons.RightThumbstickUp):
                case (Buttons.RightThumbstickDown):
                    action.mAnalogX = mCurrentGamePadState.ThumbSticks.Right.X;
                    action.mAnalogY = mCurrentGamePadState.ThumbSticks.Right.Y;
                    break;
            }
        }

        #region Vibration
        float mLeftVibration = 0.0f;
        float mRightVibration = 0.0f;

        // Sets the left and right motor vibration on the current gamepad
        // This is not done immediately, but on poll.
        // Input must be between 0.0f and 1.0f
        public void SetLeftVibration(float leftMotor)
        {
            // Clamped, e.g. 1.5 becomes 1.0 and -0.2 becomes 0.0.
            mLeftVibration = CMathUtils.Clamp(leftMotor, 0.0f, 1.0f);
        }

        public void SetRightVibration(float rightMotor)
        {
            mRightVibration = CMathUtils.Clamp(rightMotor, 0.0f, 1.0f);
        }

        void UpdateVibration()
        {
            GamePad.SetVibration(mCurrentPlayerIndex, mLeftVibration, mRightVibration);
        }

        // Stop any vibration on the current gamepad
        public void StopVibration()
        {
            // Applied at once and the stored values reset, so the next poll does not restart the
            // motors.
            GamePad.SetVibration(mCurrentPlayerIndex, 0.0f, 0.0f);
            mLeftVibration = 0.0f;
            mRightVibration = 0.0f;

        }
        #endregion
    }
}
