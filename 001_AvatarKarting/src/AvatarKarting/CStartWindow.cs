/*
 * Runs the startup sequence as a stage machine advanced by OnUpdate. On Xbox it waits for Start on
 * any gamepad and selects that pad's profile; elsewhere it waits for any signed-in gamer and
 * selects player one's profile. It then waits for storage device selection, loading preferences
 * and rankings when a device is connected, or opening a dialog and falling back to default
 * preferences. Dialog callbacks move the stage to DONE or back to retry profile initialization. In
 * DONE it enables invitations, closes itself, opens the main menu and starts the menu music.
 */
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;
using Framework.Online;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace AvatarKarting
{
    public class CStartWindow : CWindow
    {
        private enum EInitializationStage
        {
            WAITING_START_BUTTON,
            WAITING_AUTO_SIGNIN,
            WAITING_PROFILE_INITIALIZATION,
            NO_DEVICE_DIALOG,
            DONE
        }

        //---------------------
        // Public Interface
        //---------------------

        public CStartWindow( string name, Rectangle rect, int renderOrder ) : base ( name, rect, CEngine.GetScene( CEngine.EScene.WINDOWS ), renderOrder, true )
        {
            // Xbox waits for a Start press first; other platforms go straight to waiting for a
            // signed-in gamer.
            mStage = CPlatform.IsXbox() ? EInitializationStage.WAITING_START_BUTTON : EInitializationStage.WAITING_AUTO_SIGNIN;
        }

        public static CWindow Create( string name, Rectangle rect, int renderOrder )
        {
            return new CStartWindow( name, rect, renderOrder );
        }

        protected override void OnOpen()
        {
            // Reset here too, so reopening the window restarts the sequence.
            mStage = CPlatform.IsXbox() ? EInitializationStage.WAITING_START_BUTTON : EInitializationStage.WAITING_AUTO_SIGNIN;
            mTime.Clear();

            // On PC the prompt and Exit are hidden, matching the skipped start-button stage.
            HideChild( "PressStart", CPlatform.IsPC() );
            HideChild( "Exit", CPlatform.IsPC() );
        }

        protected override void OnClose()
        {
        }

        protected override void OnUpdate( TTime elapsed )
        {
            switch ( mStage )
            {
                case EInitializationStage.WAITING_START_BUTTON:
                    if ( CReader.First().CheckStartPressedOnAnyGamePad() )
                    {
                        // The profile follows the pad that pressed Start.
                        CProfileManager.Global().SelectProfile( CReader.First().GetCurrentPlayerIndex() );
                        mTime.Clear();

                        HideChild( "PressStart", true );
                        HideChild( "Exit", true );

                        mStage = EInitializationStage.WAITING_PROFILE_INITIALIZATION;
                    }
                    break;
                case EInitializationStage.WAITING_AUTO_SIGNIN:
                    // Any signed-in gamer is enough, but the profile is always taken for player
                    // one.
                    if ( SignedInGamer.SignedInGamers.Count > 0 )
                    {
                        CProfileManager.Global().SelectProfile( PlayerIndex.One );
                        mTime.Clear();
                        mStage = EInitializationStage.WAITING_PROFILE_INITIALIZATION;
                    }
                    break;
                case EInitializationStage.WAITING_PROFILE_INITIALIZATION:
                    // Without a profile, a dialog opens, defaults are applied and the stage jumps
                    // straight to DONE.
                    if ( CProfileManager.Global().CanGetProfile() )
                    {
                        // Until device selection completes nothing changes, and the check repeats
                        // on the next frame.
                        if ( CProfileManager.Global().GetProfile().StorageDeviceSelectionCompleted() )
                        {
                            if ( CProfileManager.Global().GetProfile().StorageDeviceSelected() )
                            {
                                if ( CProfileManager.Global().GetProfile().StorageDeviceConnected() )
                                {
                                    CProfileManager.Global().GetProfile().LoadPreferences();
                                    COptionsMenu.ApplyProfilePreferences();
                                    CCarSetupWindow.ApplyProfilePreferences();

                                    mStage = EInitializationStage.DONE;

                                    // Rankings load only in this branch, where a connected device
                                    // is present.
                                    CRankings.Global().LoadFromFile();
                                }
                                else
                                {
                                    CWindowManager.SetAcceptCallback( "DeviceDisconnectedDialog", new CWindow.Callback( OnDeviceDisconnectedResult ) );
                                    CWindowManager.OpenWindow( "DeviceDisconnectedDialog" );

                                    // Saving is turned off and defaults are applied; accepting the
                                    // dialog moves to DONE.
                                    CProfileManager.Global().GetProfile().EnableSaving( false );
                                    COptionsMenu.ApplyDefaultPreferences();
                                    // No case handles NO_DEVICE_DIALOG, so OnUpdate idles until a
                                    // dialog callback changes the stage.
                                    mStage = EInitializationStage.NO_DEVICE_DIALOG;
                                }
                            }
                            else
                            {
                                // No device was chosen: the dialog either continues without saving
                                // or retries the selection, as OnProceedWithoutSavingResult
                                // decides.
                                CWindowManager.SetDialogCallback( "ProceedWithoutSavingDialog", new CDialog.ResultCallback( OnProceedWithoutSavingResult ) );
                                CWindowManager.OpenWindow( "ProceedWithoutSavingDialog" );

                                COptionsMenu.ApplyDefaultPreferences();
                                mStage = EInitializationStage.NO_DEVICE_DIALOG;
                            }
                        }
                    }
                    else
                    {
                        CWindowManager.OpenWindow( "ProfileNotSignedInDialog" );
                        COptionsMenu.ApplyDefaultPreferences();
                        mStage = EInitializationStage.DONE;
                    }
                    break;
                case EInitializationStage.DONE:
                    // Invitations are enabled only after profile setup has finished.
                    CSession.Global().EnableInvitations( CSessionEventHandler.Global() );
                    CloseThis();                
                    CWindowManager.OpenWindow( "MainMenu" );
                    Framework.Audio.CMusicPlayer.Global().Play( CEngine.ESong.MENU, true );
                    break;
            }
        }

        private void OnProceedWithoutSavingResult( CDialog.EResult res )
        {
            // BUTTON1 proceeds without saving. Any other result returns to
            // WAITING_PROFILE_INITIALIZATION to check the device selection again.
            if ( res == CDialog.EResult.BUTTON1 )
            {
                if ( CProfileManager.Global().CanGetProfile() )
                {
                    CProfileManager.Global().GetProfile().EnableSaving( false );
                }

                mStage = EInitializationStage.DONE;
            }
            else
            {
                mStage = EInitializationStage.WAITING_PROFILE_INITIALIZATION;
            }
        }

        private void OnDeviceDisconnectedResult()
        {
            mStage = EInitializationStage.DONE;
        }

        public override void OnButtonPressed( TAction action )
        {
            // Back works in every stage. It closes the window and fades the music out, and in
            // trial mode it also opens the BuyWindow.
            if ( action.mGamePadButton == Buttons.Back )
            {
                CloseThis();
                Framework.Audio.CMusicPlayer.Global().FadeOut( new TTime( 1000 ) );
                if ( Guide.IsTrialMode )
                {
                    CWindowManager.OpenWindow( "BuyWindow" );
                }
            }
        }

        //---------------------
        // Private Members
        //---------------------

        private TTime mTime;
        /// <summary>
        /// Current step of the startup sequence, changed by OnUpdate and the dialog callbacks.
        /// </summary>
        private EInitializationStage mStage;

    } // class CStartWindow

} // namespace AvatarKarting
