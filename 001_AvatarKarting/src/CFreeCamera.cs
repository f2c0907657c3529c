/*
 * Provides a debug camera that flies freely through the game scene, driven by input actions
 * registered in the DEBUG group. The constructor creates a quaternion-mode camera at the given
 * position and binds each input to one handler. On Xbox these are gamepad sticks and triggers;
 * elsewhere they are keys W, S, A, D, E, Q plus left-button mouse movement. Update rescales the
 * step and rotation amounts by the frame time, and the handlers apply them to the camera. Release
 * destroys the camera and clears the DEBUG group.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using Framework;
using Framework.Gfx;
using Framework.Input;
using Framework.Logic;

public class CFreeCamera : CEntity
{
    private CCamera mCamera; // The reference to the camera
    /// <summary>
    /// This is the step per action call: 0.1 until the first Update, then 20 times the frame's
    /// seconds, e.g. 0.32 for a 16 ms frame.
    /// </summary>
    private float mMoveDist;
    /// <summary>
    /// This is the rotation scale: 1 until the first Update, then 40 times the frame's seconds,
    /// e.g. 0.64 for a 16 ms frame.
    /// </summary>
    private float mRotSpeed;

    public CFreeCamera(int entityId, int cameraId, TVector3 pos, CReader reader) : base(entityId)
    {
        mCamera = CEngine.GetScene(EScene.GAME).CreateCamera(cameraId, CCamera.EMode.QUATERNION, 0.5f, 2000.0f, 45.0f);
        mCamera.SetPosition(pos);
        
        // Only one input scheme is bound: analog gamepad actions on Xbox, held keys and mouse
        // movement on other platforms.
        if (CPlatform.IsXbox() == true)
        {
            reader.RegisterGamePadAction(TAction.EGroup.DEBUG, TAction.EDescriptor.ANALOG, Buttons.LeftThumbstickUp, OnForwardAction);
            reader.RegisterGamePadAction(TAction.EGroup.DEBUG, TAction.EDescriptor.ANALOG, Buttons.LeftThumbstickDown, OnBackwardAction);
            reader.RegisterGamePadAction(TAction.EGroup.DEBUG, TAction.EDescriptor.ANALOG, Buttons.LeftThumbstickLeft, OnStrafeLeftAction);
            reader.RegisterGamePadAction(TAction.EGroup.DEBUG, TAction.EDescriptor.ANALOG, Buttons.LeftThumbstickRight, OnStrafeRightAction);
            reader.RegisterGamePadAction(TAction.EGroup.DEBUG, TAction.EDescriptor.ANALOG, Buttons.RightTrigger, OnMoveUpAction);
            reader.RegisterGamePadAction(TAction.EGroup.DEBUG, TAction.EDescriptor.ANALOG, Buttons.LeftTrigger, OnMoveDownAction);
            // All four right-stick directions share one handler, which reads both axes from the
            // action.
            reader.RegisterGamePadAction(TAction.EGroup.DEBUG, TAction.EDescriptor.ANALOG, Buttons.RightThumbstickUp, OnRotateAction);
            reader.RegisterGamePadAction(TAction.EGroup.DEBUG, TAction.EDescriptor.ANALOG, Buttons.RightThumbstickDown, OnRotateAction);
            reader.RegisterGamePadAction(TAction.EGroup.DEBUG, TAction.EDescriptor.ANALOG, Buttons.RightThumbstickLeft, OnRotateAction);
            reader.RegisterGamePadAction(TAction.EGroup.DEBUG, TAction.EDescriptor.ANALOG, Buttons.RightThumbstickRight, OnRotateAction);
        }
        else
        {
            reader.RegisterKeyboardAction(TAction.EGroup.DEBUG, TAction.EDescriptor.HOLD, Keys.W, OnForwardAction);
            reader.RegisterKeyboardAction(TAction.EGroup.DEBUG, TAction.EDescriptor.HOLD, Keys.S, OnBackwardAction);
            reader.RegisterKeyboardAction(TAction.EGroup.DEBUG, TAction.EDescriptor.HOLD, Keys.A, OnStrafeLeftAction);
            reader.RegisterKeyboardAction(TAction.EGroup.DEBUG, TAction.EDescriptor.HOLD, Keys.D, OnStrafeRightAction);
            reader.RegisterKeyboardAction(TAction.EGroup.DEBUG, TAction.EDescriptor.HOLD, Keys.E, OnMoveUpAction);
            reader.RegisterKeyboardAction(TAction.EGroup.DEBUG, TAction.EDescriptor.HOLD, Keys.Q, OnMoveDownAction);
            reader.RegisterMouseAction(TAction.EGroup.DEBUG, TAction.EDescriptor.MOUSE_MOVE, EMouseButton.LEFT, OnRotateAction);
        }

        mMoveDist = 0.1f;
        mRotSpeed = 1f;
    }


    public void Release(CReader reader)
    {
        if (mCamera != null)
        {
            CEngine.GetScene(EScene.GAME).DestroyCamera(ref mCamera);
            // Clearing the DEBUG group removes every action in it, not only those bound here, and
            // it happens only while a camera is held.
            reader.ClearGroup(TAction.EGroup.DEBUG);
        }
    }
    

    public override void Update(TTime elapsed)
    {
        base.Update(elapsed);
        // Each action call moves by these amounts, so they are recomputed from every frame's
        // elapsed time.
        mMoveDist = elapsed.ToFloatSeconds() * 20.0f;
        mRotSpeed = elapsed.ToFloatSeconds() * 40.0f;
	}


    private void OnForwardAction(TAction action)
    {
        // Movement applies only while this camera is the scene's first camera, so its bindings do
        // nothing while another camera leads.
        if (CEngine.GetScene(EScene.GAME).GetFirstCameraId() == mCamera.GetId())
        {
            // Keys move a fixed step in the handler's direction; gamepad input scales the step by
            // the axis value carried in the action.
            if (action.mDevice == EDevice.KEYBOARD)
            {
                mCamera.MoveForward(mMoveDist);
            }
            else
            {
                mCamera.MoveForward(mMoveDist * action.mAnalogY);
            }
        }
    }


    private void OnBackwardAction(TAction action)
    {
        if (CEngine.GetScene(EScene.GAME).GetFirstCameraId() == mCamera.GetId())
        {
            if (action.mDevice == EDevice.KEYBOARD)
            {
                mCamera.MoveForward(-mMoveDist);
            }
            else
            {
                mCamera.MoveForward(mMoveDist * action.mAnalogY);
            }
        }
    }


    private void OnStrafeLeftAction(TAction action)
    {
        if (CEngine.GetScene(EScene.GAME).GetFirstCameraId() == mCamera.GetId())
        {
            if (action.mDevice == EDevice.KEYBOARD)
            {
                mCamera.Strafe(-mMoveDist);
            }
            else
            {
                mCamera.Strafe(mMoveDist * action.mAnalogX);
            }
        }
    }


    private void OnStrafeRightAction(TAction action)
    {
        if (CEngine.GetScene(EScene.GAME).GetFirstCameraId() == mCamera.GetId())
        {
            if (action.mDevice == EDevice.KEYBOARD)
            {
                mCamera.Strafe(mMoveDist);
            }
            else
            {
                mCamera.Strafe(mMoveDist * action.mAnalogX);
            }
        }
    }


    private void OnMoveUpAction(TAction action)
    {
        if (CEngine.GetScene(EScene.GAME).GetFirstCameraId() == mCamera.GetId())
        {
            if (action.mDevice == EDevice.KEYBOARD)
            {
                mCamera.MoveUp(mMoveDist);
            }
            else
            {
                mCamera.MoveUp(mMoveDist * action.mAnalogX);
            }
        }
    }


    private void OnMoveDownAction(TAction action)
    {
        if (CEngine.GetScene(EScene.GAME).GetFirstCameraId() == mCamera.GetId())
        {
            if (action.mDevice == EDevice.KEYBOARD)
            {
                mCamera.MoveUp(-mMoveDist);
            }
            else
            {
                mCamera.MoveUp(-mMoveDist * action.mAnalogX);
            }
        }
    }


    /// <summary>
    /// Mouse rotation skips the first-camera check that gamepad rotation and every movement handler
    /// make.
    /// </summary>
    private void OnRotateAction(TAction action)
    {
        if (action.mDevice == EDevice.MOUSE)
        {
            // Mouse deltas are scaled per axis. With mRotSpeed 0.64, a horizontal move of 10 gives
            // -0.96 on the first angle, and a vertical move of 10 gives 0.64 on the second.
            mCamera.IncRotation(new TAngle3(action.mMouseMoveX * -0.15f * mRotSpeed, action.mMouseMoveY * 0.1f * mRotSpeed, 0.0f, true));
        }
        else
        {
            if (CEngine.GetScene(EScene.GAME).GetFirstCameraId() == mCamera.GetId())
            {
                // Stick rotation negates both axes and uses mRotSpeed alone, with no extra
                // per-axis factor.
                mCamera.IncRotation(new TAngle3(action.mAnalogX * -mRotSpeed, action.mAnalogY * -mRotSpeed, 0.0f, true));
            }
        }
    }
}
