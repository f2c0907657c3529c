/*
 * Keeps a static registry of named GUI windows and a list of open windows ordered by opening, and
 * routes GUI input to the most recently opened one. Init must run first: it creates the
 * collections, derives the screen scale and vertical offset from the design resolution, and binds
 * gamepad or keyboard actions to the private handlers. Each handler may play a sound, then
 * forwards the event to the last entry of the open list, so the top window takes the input.
 * Windows enter through LoadWindow or AddWindow, are opened and closed by name, and are updated
 * through Update; ScaleWindow maps design-space rectangles to screen pixels.
 */
using Framework.Audio;
using Framework.Input;
using Framework.Gfx;


namespace Framework.Gui
{
	public static class CWindowManager
	{
		private static CDictionary<string, CWindow> mWindows;
		/// <summary>
		/// Only top-level windows opened through OpenWindow are listed here; its last element is
		/// the one every input handler talks to.
		/// </summary>
		private static CArray<CWindow> mOpenWindows;

		private static CWindowCreator mCreator;

		private static float mScaleX;
		private static float mScaleY;
		/// <summary>
		/// Vertical shift, in screen pixels, that centres the uniformly scaled design area on the
		/// screen.
		/// </summary>
		private static int mOffsetY;

		private static string mSelectSound;
		private static string mAcceptSound;
        private static bool mSoundsEnabled;


		public static void Init( int resolutionX, int resolutionY, string selectSound, string acceptSound )
		{
			mWindows = new CDictionary<string, CWindow>();
			mOpenWindows = new CArray<CWindow>();
			mCreator = new CWindowCreator();
			mScaleX = (float)Gfx.CEngine.GetScreenWidth() / (float)resolutionX;
			mScaleY = (float)Gfx.CEngine.GetScreenHeight() / (float)resolutionY;
			mSelectSound = selectSound;
			mAcceptSound = acceptSound;
            mSoundsEnabled = true;

            // The Y scale is replaced by the X scale so windows keep their aspect ratio, and the
            // leftover height is split above and below. Example: a 1280x1024 screen with a 640x480
            // design gives scale 2; the scaled height is 960, so the offset is (1024 - 960) / 2 =
            // 32.
            mScaleY = mScaleX;
            int extra = CMathUtils.Round( resolutionY * mScaleY );
            mOffsetY = ( Gfx.CEngine.GetScreenHeight() - extra ) / 2;

            // CPlatform.IsXbox returns true, so gamepad bindings are the path taken.
            if ( CPlatform.IsXbox() == true )
            {
                // Both readers get identical bindings, so input from either one drives the same
                // open window.
                RegisterXboxControls( CReader.First() );
                RegisterXboxControls( CReader.Second() );
            }
            else
            {
                RegisterPCControls( CReader.First() );
            }
		}
        /// <summary>
        /// PRESS bindings fire the discrete GUI events. The right stick uses PUSH so its handlers
        /// receive the analog X value. The DISCONNECT entry is keyed to button A, and its handler
        /// ignores the action's contents.
        /// </summary>
        private static void RegisterXboxControls( CReader reader )
        {
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.A, AcceptHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.B, CancelHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.X, ButtonHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.Y, ButtonHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.LeftShoulder, ButtonHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.RightShoulder, ButtonHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.Back, ButtonHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.Start, PauseHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.DPadUp, SelectUpHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickUp, SelectUpHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.DPadDown, SelectDownHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickDown, SelectDownHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.DPadRight, SelectRightHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickRight, SelectRightHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.DPadLeft, SelectLeftHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickLeft, SelectLeftHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PUSH, Microsoft.Xna.Framework.Input.Buttons.RightThumbstickRight, RightStickMoveRightHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.PUSH, Microsoft.Xna.Framework.Input.Buttons.RightThumbstickLeft, RightStickMoveLeftHandler );
            reader.RegisterGamePadAction( TAction.EGroup.GUI, TAction.EDescriptor.DISCONNECT, Microsoft.Xna.Framework.Input.Buttons.A, DisconnectHandler );
        }
        /// <summary>
        /// NumPad6 and NumPad4 are HOLD bindings for the right-stick handlers; because they are not
        /// PUSH actions, the handlers pass full deflection of +1 or -1.
        /// </summary>
        private static void RegisterPCControls( CReader reader )
        {
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Keys.Enter, AcceptHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Keys.Escape, CancelHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Keys.Up, SelectUpHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Keys.Down, SelectDownHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Keys.Right, SelectRightHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Keys.Left, SelectLeftHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Keys.X, ButtonHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Keys.Y, ButtonHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Keys.Back, ButtonHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.PRESS, Microsoft.Xna.Framework.Input.Keys.Tab, ButtonHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.HOLD, Microsoft.Xna.Framework.Input.Keys.NumPad6, RightStickMoveRightHandler );
            reader.RegisterKeyboardAction( TAction.EGroup.GUI, TAction.EDescriptor.HOLD, Microsoft.Xna.Framework.Input.Keys.NumPad4, RightStickMoveLeftHandler );
        }

        public static void EnableSounds( bool enable )
        {
            mSoundsEnabled = enable;
        }

		public static void AddWindow( CWindow window )
		{
			// Windows are keyed by their own GetName value, which is the name every by-name method
			// here looks up.
			mWindows.Add( window.GetName(), window );
		}

		public static void RemoveWindow( string name )
		{
			// The window is taken off the open list without calling Close, so its own state is
			// left as it was.
			CWindow window = GetWindow( name );
			mOpenWindows.Remove( window );
			mWindows.Remove( name );
		}

		public static CWindow GetWindow( string name )
		{
			CWindow window;
			mWindows.Get( name, out window );
			return window;
		}

		public static CWindow GetChildWindow( string parentName, string childName )
		{
			CWindow window = null;
			mWindows.Get( parentName, out window);
			if ( window != null ) {
				window = window.GetChild( childName );
			}
			return window;
		}

		public static void OpenWindow( string name )
		{
			CWindow window = GetWindow( name );
			// The state check stops a window that is already open from being added to the open
			// list twice.
			if ( window != null && window.GetState() == CWindow.EState.CLOSED ) {
				mOpenWindows.Add( window );
				window.Open();
			}
		}

		public static void CloseWindow( string name )
		{
			CWindow window = GetWindow( name );
			if ( window != null && window.GetState() == CWindow.EState.OPEN ) {
				// The window is removed from the list before Close, so it no longer receives
				// routed input.
				mOpenWindows.Remove( window );
				window.Close();
			}
		}

		public static void CloseAllWindows()
		{
			for ( int i = 0; i < mOpenWindows.Size(); ++i ) {
				CWindow window = mOpenWindows.Get(i);
				if ( window != null && window.GetState() == CWindow.EState.OPEN ) {
					window.Close();
				}
			}
			// The list is cleared even for entries whose state was not OPEN, so nothing remains to
			// receive input.
			mOpenWindows.Clear();
		}

		public static void OpenChildWindow( string parentName, string childName )
		{
			CWindow window = GetChildWindow( parentName, childName );
			if ( window != null && window.GetState() == CWindow.EState.CLOSED ) {
				// Child windows are opened directly and never joined to the open list, so routed
				// input reaches the parent, not the child.
				window.Open();
			}
		}

		public static void CloseChildWindow( string parentName, string childName )
		{
			CWindow window = GetChildWindow( parentName, childName );
			if ( window != null && window.GetState() == CWindow.EState.OPEN ) {
				window.Close();
			}
		}

		public static bool Update( TTime elapsed )
		{
			for ( int i = 0; i < mOpenWindows.Size(); ++i ) {
				CWindow window = mOpenWindows.Get(i);
				window.Update( elapsed );
			}
			// The result is true while any top-level window is open, telling the caller the GUI is
			// active.
			return mOpenWindows.Size() > 0;
		}

		public static CWindow LoadWindow( string xmlFileName, int sceneId )
		{
			// The loader builds windows through mCreator, so creation callbacks must be registered
			// with RegisterWindowCreatorCallback before the XML that uses them is loaded.
			CWindowLoader loader = new CWindowLoader( xmlFileName, mCreator, Gfx.CEngine.GetScene( sceneId ) );
			loader.Read();
			CWindow window = loader.GetLoadedWindow();
			AddWindow( window );
			return window;
		}

		public static void RegisterWindowCreatorCallback( string windowType, CWindowCreator.CreationCallback callback )
		{
			mCreator.AddCallback( windowType, callback );
		}

		/// <summary>
		/// Example: with scale 2 and offset 32, the design rectangle (10, 20, 100, 50) becomes (20,
		/// 72, 200, 100); Y is scaled first and then shifted.
		/// </summary>
		internal static void ScaleWindow( ref Microsoft.Xna.Framework.Rectangle rect )
		{
			rect.X			= CMathUtils.Round( rect.X * mScaleX );
			rect.Y			= CMathUtils.Round( rect.Y * mScaleY );
            rect.Width		= CMathUtils.Round( rect.Width * mScaleX );
            rect.Height		= CMathUtils.Round( rect.Height * mScaleY );
            rect.Y		   += mOffsetY;
		}

        /// <summary>
        /// Only the size is scaled, with no offset, for rectangles whose position is set elsewhere.
        /// </summary>
        internal static void ScaleWindowSize( ref Microsoft.Xna.Framework.Rectangle rect )
        {
            rect.Width  = CMathUtils.Round( rect.Width  * mScaleX );
            rect.Height = CMathUtils.Round( rect.Height * mScaleY );
        }

		public static float GetScaleX()
		{
			return mScaleX;
		}

		public static float GetScaleY()
		{
			return mScaleY;
		}

		public static Microsoft.Xna.Framework.Vector2 GetScaleVector()
		{
			return new Microsoft.Xna.Framework.Vector2( mScaleX, mScaleY );
		}

		/// <summary>
		/// Every handler below does nothing while no window is open; otherwise only the last opened
		/// window receives the event.
		/// </summary>
		private static void AcceptHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
                if ( mSoundsEnabled && mAcceptSound != null ) {
                    Audio.CEngine.PlaySound( mAcceptSound );
                }
				mOpenWindows.GetLast().OnAccept();
			}
		}

		private static void CancelHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
                if ( mSoundsEnabled && mAcceptSound != null ) {
                    Audio.CEngine.PlaySound( mAcceptSound );
                }
				mOpenWindows.GetLast().OnCancel();
			}
		}

		private static void ButtonHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
                if ( mSoundsEnabled && mAcceptSound != null ) {
                    Audio.CEngine.PlaySound( mAcceptSound );
                }
				mOpenWindows.GetLast().OnButtonPressed( action );
			}
		}

		/// <summary>
		/// Pause is forwarded without playing any sound.
		/// </summary>
		private static void PauseHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
				mOpenWindows.GetLast().OnPause();
			}
		}

		private static void SelectUpHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
                if ( mSoundsEnabled && mSelectSound != null ) {
                    Audio.CEngine.PlaySound( mSelectSound );
                }
				mOpenWindows.GetLast().OnSelectUp();
			}
		}

		private static void SelectDownHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
                if ( mSoundsEnabled && mSelectSound != null ) {
                    Audio.CEngine.PlaySound( mSelectSound );
                }
				mOpenWindows.GetLast().OnSelectDown();
			}
		}

		private static void SelectLeftHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
                if ( mSoundsEnabled && mSelectSound != null ) {
                    Audio.CEngine.PlaySound( mSelectSound );
                }
				mOpenWindows.GetLast().OnSelectLeft();
			}
		}

		private static void SelectRightHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
                if ( mSoundsEnabled && mSelectSound != null ) {
                    Audio.CEngine.PlaySound( mSelectSound );
                }
				mOpenWindows.GetLast().OnSelectRight();
			}
		}

        private static void RightStickMoveLeftHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
                // PUSH actions carry the stick's analog X; any other descriptor, such as the
                // keyboard HOLD binding, gets full deflection of -1.
                float analogX = ( action.mDesc == TAction.EDescriptor.PUSH ) ? action.mAnalogX : -1.0f;
                mOpenWindows.GetLast().OnRightStickMoveLeft( analogX );
			}
		}

        private static void RightStickMoveRightHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
                // As on the left side, non-PUSH actions get full deflection, here +1.
                float analogX = ( action.mDesc == TAction.EDescriptor.PUSH ) ? action.mAnalogX : 1.0f;
                mOpenWindows.GetLast().OnRightStickMoveRight( analogX );
			}
		}

		private static void DisconnectHandler( TAction action )
		{
			if ( mOpenWindows.Size() > 0 ) {
				mOpenWindows.GetLast().OnGamepadDisconnected();
			}
		}

		public static void SetAcceptCallback( string windowName, CWindow.Callback cb )
		{
			CWindow window = GetWindow(windowName);
			// Unknown window names are silently ignored by this and the other callback setters.
			if ( window != null ) {
				window.SetAcceptCallback(cb);
			}
		}

		public static void SetAcceptCallback( string parentName, string childName, CWindow.Callback cb )
		{
			CWindow window = GetWindow(parentName);
			if ( window != null ) {
				window.SetAcceptCallback(childName, cb);
			}
		}

		public static void SetCancelCallback( string windowName, CWindow.Callback cb )
		{
			CWindow window = GetWindow(windowName);
			if ( window != null ) {
				window.SetCancelCallback(cb);
			}
		}

		public static void SetCancelCallback( string parentName, string childName, CWindow.Callback cb )
		{
			CWindow window = GetWindow(parentName);
			if ( window != null ) {
				window.SetCancelCallback(childName, cb);
			}
		}

		public static void SetCloseCallback( string windowName, CWindow.Callback cb )
		{
			CWindow window = GetWindow(windowName);
			if ( window != null ) {
				window.SetCloseCallback(cb);
			}
		}

		public static void SetCloseCallback( string parentName, string childName, CWindow.Callback cb )
		{
			CWindow window = GetWindow(parentName);
			if ( window != null ) {
				window.SetCloseCallback(childName, cb);
			}
		}

		public static void SetDialogCallback( string dialogName, CDialog.ResultCallback cb )
		{
			CWindow window = GetWindow(dialogName);
			if ( window != null ) {
				// The callback is set only when the named window is a CDialog; windows of any
				// other type are left unchanged.
				CDialog dialog = window as CDialog;
				if ( dialog != null ) {
					dialog.SetResultCallback(cb);
				}
			}
		}

		public static void HideChildWindow( string parentName, string childName, bool hide )
		{
			CWindow window = GetWindow( parentName );
			if ( window != null ) {
				window = window.GetChild( childName );
				if ( window != null ) {
					// Only the child's hidden flag is changed; the open list is not touched.
					window.Hide( hide );
				}
			}
		}

		public static void EnableChildWindowFocus( string parentName, string childName, bool enable )
		{
			CWindow window = GetWindow(parentName);
			if ( window != null ) {
				window = window.GetChild( childName );
				if ( window != null ) {
					window.SetCanGetFocus( enable );
				}
			}
		}
	}

}
