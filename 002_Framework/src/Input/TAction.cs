using Microsoft.Xna.Framework.Input;

namespace Framework.Input
{
	// Represents an action in the game taking place, even though we've probably
	// only added an indentifer in the code with a set of requirements in order
	// to accomplish it.
    public struct TAction
    {
        // What kind of behaviour does this action have?
        public enum EDescriptor
        {
            PRESS,              // User pressed button down
            RELEASE,            // User released button
            HOLD,               // User is holding a button down
            MOVE,               // For interacting with the mouse, an action was taken that caused the cursor to move
            /// <summary>
            /// Unlike HOLD, fires while down and also fills in analog stick or trigger values.
            /// </summary>
            PUSH,               // Button was pushed, this action is continious without requireing to "let go"
            DISCONNECT,         // Disconnect

            // The names the game registers its actions with
            BUTTON_PRESS = PRESS,
            BUTTON_RELEASE = RELEASE,
            BUTTON_HOLD = HOLD,
            STATE = HOLD,       // Fires every frame the button or key is down
            ANALOG = PUSH,      // Fills in the stick or trigger values
            ANALOG_AXIS = PUSH,
            MOUSE_MOVE = MOVE,
        }

        // The different groups that an action can belong to
        public enum EGroup
        {
            DEFAULT,
            GUI,
            PLAYER,
            FREECAM,
            CHASECAM,
            DEBUG,
            /// <summary>
            /// Count marker, not a real group; groups are created for every value below it.
            /// </summary>
            MAX,

            // The names the game uses for the groups above
            GENERAL = GUI,      // The menus of the first reader, enabled once at start
            MENUS = GUI,
            CAR_MENU = GUI,     // Moved to the second reader while its car setup window is open
            RACE = PLAYER,      // The driving controls
            INGAME = PLAYER,
            DRIVER = PLAYER,
            CAMERA = CHASECAM,
        }

        // The delegate to call when the action takes place
        public delegate void Handler(TAction action);

        #region Params
        /// <summary>
        /// Stays private; callers reach it only through InvokeHandler, which throws if it was null.
        /// </summary>
        Handler mHandler;

        public EDevice mDevice;
        public EDescriptor mDesc;

        public Keys mKey;
        public EMouseButton mMouseButton;
        public Buttons mGamePadButton;

        // The following members contains additional info for specific actions

        // Mouse positions
        public int mMousePosX;
        public int mMousePosY;
        public int mMouseMoveX;
        public int mMouseMoveY;

        // Game pad analog Values
        public float mAnalogX;
        public float mAnalogY;
        #endregion

        // Constructors
        #region Keyboard
        internal TAction(EDevice device, EDescriptor desc, Keys key, Handler handler)
        {
            mDevice = device;
            mDesc = desc;
            mHandler = handler;

            mKey = key;
            mMouseButton = EMouseButton.LEFT;
            mGamePadButton = Buttons.A;

            mMousePosX = 0;
            mMousePosY = 0;
            mMouseMoveX = 0;
            mMouseMoveY = 0;
            mAnalogX = 0.0f;
            mAnalogY = 0.0f;
        }
        #endregion
        #region Mouse
        internal TAction(EDevice device, EDescriptor desc, EMouseButton mouseButton, Handler handler)
        {
            mDevice = device;
            mDesc = desc;
            mHandler = handler;

            // Unused device fields get fixed placeholders; only the field matching mDevice is
            // read.
            mKey = Keys.A;
            mMouseButton = mouseButton;
            mGamePadButton = Buttons.A;

            mMousePosX = 0;
            mMousePosY = 0;
            mMouseMoveX = 0;
            mMouseMoveY = 0;
            mAnalogX = 0.0f;
            mAnalogY = 0.0f;
        }
        #endregion
        #region GamePad
        internal TAction(EDevice device, EDescriptor desc, Buttons gamePadButton, Handler handler)
        {
            mDevice = device;
            mDesc = desc;
            mHandler = handler;

            mKey = Keys.A;
            mMouseButton = EMouseButton.LEFT;
            mGamePadButton = gamePadButton;

            mMousePosX = 0;
            mMousePosY = 0;
            mMouseMoveX = 0;
            mMouseMoveY = 0;
            mAnalogX = 0.0f;
            mAnalogY = 0.0f;
        }
        #endregion

        internal void InvokeHandler()
        {
            // Passes a copy of this struct, with any MOVE or PUSH data filled in for the current
            // frame.
            mHandler(this);
        }
    }
}
