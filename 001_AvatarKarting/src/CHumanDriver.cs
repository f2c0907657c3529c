/*
 * Drives a car from one local player's input and keeps that player's HUD, camera, rankings and
 * online position in step. The constructor derives steering limits from the car and race
 * parameters, builds the HUD and minimap icon, and binds gamepad or keyboard actions to handlers
 * that call the car's throttle, brake, steering, gear and turbo methods. Each Update recomputes
 * the per-frame steering step the steering handlers use, checks for driving the wrong way,
 * refreshes the HUD and broadcasts the car's position. Base-class callbacks for laps,
 * intermediates, finishing and rewinding push their results to the HUD and rankings.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;
using Framework.Online;
using AvatarKarting;

public class CHumanDriver : CDriver
{
	private float mMinSteeringSpeed;  			// Steering speed applied at high car velocity
	private float mMaxSteeringSpeed;			// Steering speed applied at low car velocity
	private float mSteeringSpeedThreshold;		// Car velocity from which the minimum steering speed applies
	private float mSteeringInc;					// The increment applied to the steering. The speed of the turn per frame.
	private CHUD mHud;
	private bool mSpeedInMPH;
	private CBezierSpline mSpline;
	private CTrackGuide mTrackGuide;
	/// <summary>
	/// Wrong-way state: the last road sector seen, how many sector changes in a row went backwards,
	/// and whether the online warning has already been shown once.
	/// </summary>
	private int mLastRoadSector;
	private int mWrongWayCounter;
	private bool mWrongWayWarningShown;

	private CReader mInputReader;
	private bool mPrimaryController;
	private string mHUDWindowName;

	/// <summary>
	/// Frame counter used to throttle work: HUD time, speed and gear are refreshed every 4th
	/// update, and position is sent online every 3rd.
	/// </summary>
	private int mUpdateCount;
	/// <summary>
	/// Lap time the player is chasing in time trial; zero means there is no target.
	/// </summary>
	private TTime mTargetLapTime;
	private CCarPositionMessage.TData mPrevPacket;
	private CCarPositionMessage.TData mNextPacket;
	private CCarPositionMessage.TData mLerpPacket;
	private float mLerpFactor;
	/// <summary>
	/// Created on first send and then cleared and reused for later sends.
	/// </summary>
	private CCarPositionMessage mPositionMsg;

	public CHumanDriver( int entityId, TParams param, CReader reader, bool primaryController, bool splitScreen, byte onlineId ) : base( entityId, param, onlineId )
	{
		mSteeringInc = 0.0f;
		mSpeedInMPH = COptionsMenu.GetSpeedIsMPH();

		// Get steering parameters from the car
		// Raw steering adjustments
		mMinSteeringSpeed = GetCar().GetParams().mData.mMinSteeringSpeed;
		// The steering speed at low velocity is scaled by a bias chosen per controller, e.g. 2.0
		// with a bias of 0.8 gives 1.6; if this drops below the minimum of, say, 1.8, the next
		// line raises it to 1.8 and steering speed no longer depends on velocity.
		mMaxSteeringSpeed = GetCar().GetParams().mData.mMaxSteeringSpeed * ( primaryController ? CRaceParams.Global().mSteeringBias : CRaceParams.Global().mSteeringBias2 );
		// Allow for the speed limit to be set too low by developers
		mMaxSteeringSpeed = CMathUtils.Max( mMaxSteeringSpeed, mMinSteeringSpeed );

		// Steering adjustments based on car handling
		mSteeringSpeedThreshold = CMathUtils.KMHToMetersPerSecond( GetCar().GetParams().mData.mSteeringAngleThresholdKMH );

		mPrimaryController = primaryController;
		mUpdateCount = 0;

		mHUDWindowName = splitScreen ? "SplitScreenRaceWindow" : "RaceWindow";
		
		// The suffix "2" is given to the HUD only for the non-primary player in split screen;
		// every other driver gets an empty suffix.
		string hudSuffix = ( splitScreen && !primaryController ) ? "2" : "";
		// HUD
		mHud = new CHUD( param.mMaxLaps, param.mNumDrivers, param.mStartPos, mHUDWindowName, param.mTrackMinimapName, hudSuffix, splitScreen );
		// In time trial the target time and ranking are shown from the start instead of waiting
		// for a first best lap.
		if ( CRaceParams.Global().TimeTrial() )
		{
			UpdateTimeTrialHUD();
		}

		// Spline
		mSpline = GetCar().GetParams().mSpline;
		mTrackGuide = param.mTrackGuide;

		mWrongWayCounter = 0;
		mWrongWayWarningShown = false;
		mLastRoadSector = 0;

		CScene scene = CEngine.GetScene( 2 );
		// The primary player's minimap icon uses a different texture and a higher render order
		// (120) than the other icon (115).
		if ( mPrimaryController )
		{
			mMinimapIcon = scene.CreateSprite( "gui\\textures\\MinimapPlayer", null );
			mMinimapIcon.SetRenderOrder( 120 );
		}
		else
		{
			mMinimapIcon = scene.CreateSprite( "gui\\textures\\MinimapBot", null );
			mMinimapIcon.SetRenderOrder( 115 );
		}

		// All three position packets start from the car's initial pose, reduced to its XZ position
		// and yaw.
		mPrevPacket.mPosition = GetCar().GetPosition().ToVector2XZ();
		mPrevPacket.mRotation = GetCar().GetRotation().mYaw;
		mNextPacket = mPrevPacket;
		mLerpPacket = mPrevPacket;
		mLerpFactor = 0.0f;
		mPositionMsg = null;

		// Registering input
		mInputReader = reader;
		// Triggers are bound both as analog axes and as release actions; the release goes to the
		// digital handler, whose non-hold branch sets throttle or brake back to 0 when the trigger
		// is let go. Both thumbstick directions go to one analog handler that takes the direction
		// from the action's analog value.
		if ( CPlatform.IsXbox() )
		{
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.ANALOG_AXIS, Buttons.RightTrigger, OnAccelerateAnalog );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_RELEASE, Buttons.RightTrigger, OnAccelerateDigital );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.ANALOG_AXIS, Buttons.LeftTrigger, OnBrakeAnalog );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_RELEASE, Buttons.LeftTrigger, OnBrakeDigital );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_HOLD, Buttons.DPadLeft, OnSteerLeftDigital );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.ANALOG_AXIS, Buttons.LeftThumbstickLeft, OnSteerAnalog );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_HOLD, Buttons.DPadRight, OnSteerRightDigital );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.ANALOG_AXIS, Buttons.LeftThumbstickRight, OnSteerAnalog );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_PRESS, Buttons.X, OnChangeCamera );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_HOLD, Buttons.Y, OnInvertCamera );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_RELEASE, Buttons.Y, OnInvertCamera );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.ANALOG_AXIS, Buttons.RightThumbstickLeft, OnLookAround );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.ANALOG_AXIS, Buttons.RightThumbstickRight, OnLookAround );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_PRESS, Buttons.A, OnUseTurbo );
			reader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_RELEASE, Buttons.A, OnUseTurbo );	
		}
		else 
		{
			// On keyboard, Up hold gives full throttle and Up release sets it to 0, Down reports
			// press, hold and release separately, and only this branch binds the manual gear keys
			// Z and X.
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_HOLD, Keys.Up, OnAccelerateDigital );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_RELEASE, Keys.Up, OnAccelerateDigital );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_PRESS, Keys.Down, OnBrakeDigital );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_HOLD, Keys.Down, OnBrakeDigital );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_RELEASE, Keys.Down, OnBrakeDigital );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_HOLD, Keys.Left, OnSteerLeftDigital );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_HOLD, Keys.Right, OnSteerRightDigital );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_PRESS, Keys.Z, OnGearDown );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_PRESS, Keys.X, OnGearUp );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_PRESS, Keys.Tab, OnChangeCamera );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_HOLD, Keys.Space, OnInvertCamera );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_RELEASE, Keys.Space, OnInvertCamera );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_HOLD, Keys.NumPad4, OnLookAround );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_HOLD, Keys.NumPad6, OnLookAround );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_PRESS, Keys.T, OnUseTurbo );
			reader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_RELEASE, Keys.T, OnUseTurbo );	
		}
	}

	/// <summary>
	/// Rewind bindings join the same INGAME group as the driving controls, so Release removes them
	/// as well.
	/// </summary>
	public void RegisterRewindControls( TAction.Handler pressHandler, TAction.Handler releaseHandler )
	{
		if ( CPlatform.IsXbox() )
		{
			mInputReader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_PRESS, Buttons.LeftShoulder, pressHandler );	
			mInputReader.RegisterGamePadAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_RELEASE, Buttons.LeftShoulder, releaseHandler );	
		}
		else 
		{
			mInputReader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_PRESS, Keys.Back, pressHandler );	
			mInputReader.RegisterKeyboardAction( TAction.EGroup.INGAME, TAction.EDescriptor.BUTTON_RELEASE, Keys.Back, releaseHandler );	
		}
	}
	public override void Release()
	{
		base.Release();
		mHud.Release();
		// Clearing the INGAME group removes every binding registered by the constructor and by
		// RegisterRewindControls.
		mInputReader.ClearGroup( TAction.EGroup.INGAME );
		mInputReader = null;
	}
   
	public override bool IsHuman()
	{
		return true;
	}

	public override void Update( TTime elapsed )
	{
		base.Update( elapsed );		
		
		mUpdateCount++;

		// Update steering
		float linearVelocity = GetCar().GetLinearVelocity();
		// The steering speed blends from max when standing to min at the threshold velocity, e.g.
		// with a 20 m/s threshold, 10 m/s gives ratio 0.5 and the midpoint of the two speeds,
		// while 25 m/s clamps to ratio 1 and uses the minimum.
		float velocityRatio = CMathUtils.Clamp( linearVelocity / mSteeringSpeedThreshold, 0.0f, 1.0f );
		float steeringSpeed = CMathUtils.Lerp( mMinSteeringSpeed, mMaxSteeringSpeed, 1.0f - velocityRatio );

		// This turns a per-second speed into a per-frame step, e.g. 2.0 per second over 16 ms
		// gives 0.032; the steering handlers apply the step computed most recently.
		mSteeringInc = steeringSpeed * elapsed.ToFloatSeconds();
		GetCar().CenterSteering( elapsed );
		
		UpdateWrongWaySign();
		UpdateHUD( elapsed, true );

		if ( GetState() == EState.FINISHED )
		{
			// Ensure that the car stops when done (for online races where we dont want
			// to pause and other players finished recently)
			GetCar().Accelerate( 0.0f );
			GetCar().Brake( 0.0f );
		}

		UpdateOnline( elapsed );
	}

   
	private void UpdateHUD( TTime elapsed, bool delayTimeUpdate )
	{
		// A lap count below zero is clamped so the HUD shows lap 1; counts 0 and 2 show laps 1 and
		// 3.
		mHud.SetCurrentLap( CMathUtils.Max( GetLapCount(), 0 ) + 1 );

		if ( GetState() == EState.RUNNING && (mUpdateCount % 4) == 0 )
		{
			mHud.SetCurrentTime( GetCurrentLapTime(), delayTimeUpdate, elapsed );
							
			// Update speed to HUD
			int speed = mSpeedInMPH ? CMathUtils.MetersPerSecondToMPH( GetCar().GetLinearVelocity() ) : CMathUtils.MetersPerSecondToKMH( GetCar().GetLinearVelocity() );
			mHud.SetSpeed( speed );
			mHud.SetGear( GetCar().GetGearBox().GetCurrentGear() );
		}

		// Turbo is not charged in time trial mods
		if ( !CRaceParams.Global().TimeTrial() )
		{
			mHud.SetTurbo( GetCar().GetTurboCharge() );
		}
				
		// The HUD gets the distance along the spline, the current section's length and the type of
		// the next track-guide section.
		mHud.Update( elapsed, GetSplineDistance(), mSpline.GetSectionLength( GetCurrentSection() ), GetNextSection(), mTrackGuide.GetSection( GetNextSection() ).mType );
	}

	protected override void UpdateFromPreviousState( TRewindFrame frame )
	{
		base.UpdateFromPreviousState( frame );		
		// After a rewinding frame the HUD is refreshed with zero elapsed time and no delayed time
		// update.
		UpdateHUD( new TTime(), false );
	}

	public override void OnBeginRewinding()
	{
		mHud.EnableRewindIndicator( true );
	}

	public override void OnEndRewinding()
	{
		mHud.EnableRewindIndicator( false );
	}

	// User input

	private void OnAccelerateDigital( TAction action )
	{
		// For PC input, handle accelerate differently if it is a hold or release action.
		// An alternative way of doing this would be not registering for the release action and
		// setting the accelerator only to 0 if no accelerate input was made during the last frame
		if ( GetState() == EState.RUNNING && action.mDesc == TAction.EDescriptor.BUTTON_HOLD )
		{
			GetCar().Accelerate( 1.0f );
			if ( GetCar().GetReversing() && GetCar().GetGearBox().IsAutomatic() )
			{
				GetCar().SetReversing( false );
			}
		}
		else
		{
			GetCar().Accelerate( 0.0f );
		}
	}

	/// <summary>
	/// Throttle equals the trigger's analog value while running and is 0 otherwise.
	/// </summary>
	private void OnAccelerateAnalog( TAction action )
	{
		if ( GetState() == EState.RUNNING )
		{
			GetCar().Accelerate( action.mAnalogX );
			if ( GetCar().GetReversing() && GetCar().GetGearBox().IsAutomatic() )
			{
				GetCar().SetReversing( false );
			}
		}
		else
		{
			GetCar().Accelerate( 0.0f );
		}
	}

	/// <summary>
	/// With an automatic gearbox, holding brake while moving forward slows the car, cuts the
	/// throttle and, once it is stopped, switches to reverse; a press while already stopped
	/// switches at once.
	/// </summary>
	private void OnBrakeDigital( TAction action )
	{
		// Handle the brake input depending on whether the action was a press, hold or release action.
		if ( GetState() == EState.RUNNING )
		{
			switch ( action.mDesc )
			{
				case TAction.EDescriptor.BUTTON_PRESS:
					if ( GetCar().IsStopped() && GetCar().GetGearBox().IsAutomatic() )
					{
						// Switch to reverse gear
						GetCar().SetReversing( true );
					}
					GetCar().Brake( 1.0f );
					break;
				case TAction.EDescriptor.BUTTON_HOLD:
					GetCar().Brake( 1.0f );
					if ( !GetCar().GetReversing() )
					{
						GetCar().Accelerate( 0.0f );
						if ( GetCar().IsStopped() && GetCar().GetGearBox().IsAutomatic() )
						{
							// Switch to reverse gear
							GetCar().SetReversing( true );
						}
					}
					break;
				case TAction.EDescriptor.BUTTON_RELEASE:
					GetCar().Brake( 0.0f );
					break;
			}
		}
		else
		{
			GetCar().Brake( 0.0f );
		}
	}

	private void OnBrakeAnalog( TAction action )
	{
		if ( GetState() == EState.RUNNING )
		{
			// Reverse is chosen before braking, and throttle is cut only while moving forward.
			if ( !GetCar().GetReversing() && GetCar().IsStopped() && GetCar().GetGearBox().IsAutomatic() )
			{
				// Switch to reverse gear
				GetCar().SetReversing( true );
			}
			GetCar().Brake( action.mAnalogX );
			if ( !GetCar().GetReversing() )
			{
				GetCar().Accelerate( 0.0f );
			}
		}
		else
		{
			GetCar().Brake( 0.0f );
		}
	}

	/// <summary>
	/// Digital steering moves only on hold, one per-frame step per call.
	/// </summary>
	private void OnSteerLeftDigital( TAction action )
	{
		if ( action.mDesc == TAction.EDescriptor.BUTTON_HOLD )
		{
			GetCar().IncSteering( -mSteeringInc );
		}
	}

	private void OnSteerRightDigital( TAction action )
	{
		if ( action.mDesc == TAction.EDescriptor.BUTTON_HOLD )
		{
			GetCar().IncSteering( mSteeringInc );
		}
	}

	private void OnSteerAnalog( TAction action )
	{
		// The step is scaled by stick deflection, e.g. half deflection with a 0.032 step adds
		// 0.016.
		GetCar().IncSteering( mSteeringInc * action.mAnalogX );
	}

	/// <summary>
	/// Manual gearbox only: at current gear 0, gear up clears reversing instead of shifting.
	/// </summary>
	private void OnGearUp( TAction action )
	{
		if ( GetState() == EState.RUNNING && !GetCar().GetGearBox().IsAutomatic() )
		{
			if ( GetCar().GetGearBox().GetCurrentGear() == 0 )
			{
				GetCar().SetReversing( false );
			}
			else
			{
				GetCar().GetGearBox().ShiftGear( true );
			}
		}
	}

	/// <summary>
	/// Manual gearbox only: at gear 1 with the car stopped, gear down switches to reversing instead
	/// of shifting.
	/// </summary>
	private void OnGearDown( TAction action )
	{
		if ( GetState() == EState.RUNNING && !GetCar().GetGearBox().IsAutomatic() )
		{
			if ( GetCar().GetGearBox().GetCurrentGear() == 1 && GetCar().IsStopped() )
			{
				GetCar().SetReversing( true );
			}
			else
			{
				GetCar().GetGearBox().ShiftGear( false );
			}
		}
	}
   
	private void OnChangeCamera( TAction action )
	{
		if ( GetState() != EState.FINISHED )
		{
			// Look-around is reset for this player before cycling that player's own camera set.
			CCameraManager.ResetLookAround( mPrimaryController );		
			if ( mPrimaryController )
			{
				CCameraManager.CycleFirstCamera();
			}
			else
			{
				CCameraManager.CycleSecondCamera();		
			}
		}
	}

	private void OnInvertCamera( TAction action )
	{
		if ( GetState() != EState.FINISHED )
		{
			CCameraManager.ResetLookAround( mPrimaryController );		
			// Hold passes true and release passes false, so the camera stays inverted only while
			// the button is held.
			CCameraManager.InvertCamera( action.mDesc == TAction.EDescriptor.BUTTON_HOLD, mPrimaryController );		
		}
	}

	private void OnLookAround( TAction action )
	{
		if ( GetState() != EState.FINISHED )
		{
			// In order to look around with the keyboard, we make it look like the user is actuating on an analog control surface
			if ( CPlatform.IsPC() )
			{
				// Keyboard look-around is only bound to NumPad4 and NumPad6, so NumPad4 gives -1
				// and anything else gives +1.
				action.mAnalogX = ( action.mKey == Keys.NumPad4 ) ? -1 : 1;
			}
			CCameraManager.LookAround( action, mPrimaryController );
		}
	}

	private void OnUseTurbo( TAction action )
	{
		// Turn turbo on or off
		if ( action.mDesc == TAction.EDescriptor.BUTTON_PRESS )
		{
			GetCar().ActivateTurbo();
		}
		else
		{
			GetCar().DeactivateTurbo();
		}
	}

	public override void SetCurrentPosition( int pos, int total )
	{
		base.SetCurrentPosition( pos, total );
		mHud.SetCurrentPos( pos, total );
	}

	protected override void OnBestLapTime( TTime best )
	{
		mHud.SetBestTime( best );

		// Update the time target
		if ( CRaceParams.Global().TimeTrial() )
		{
			// Update the scoreboard
			CRankings.Global().AddTimeTrialScore( CRaceParams.Global().mTrackIndex, GetName(), best.ToMilliseconds() );

			// Update now
			if ( mTargetLapTime.IsZero() || best < mTargetLapTime )
			{
				UpdateTimeTrialHUD();
			}
		}		
	}

	protected override void OnIntermediate1Changed( TTime time )
	{
		TTime bestTime = GetBestIntermediateTime1();
		// Without a best split or a time, the raw time is shown; otherwise the difference, e.g.
		// 31.2 s against a best of 30.0 s shows +1.2 s flagged as a delta.
		if ( bestTime.IsZero() || time.IsZero() )
		{
			mHud.SetIntermediateTime1( time, false );
		}
		else
		{
			mHud.SetIntermediateTime1( time - bestTime, true );		
		}
	}

	protected override void OnIntermediate2Changed( TTime time )
	{
		TTime bestTime = GetBestIntermediateTime2();
		if ( bestTime.IsZero() || time.IsZero() )
		{
			mHud.SetIntermediateTime2( time, false );
		}
		else
		{
			mHud.SetIntermediateTime2( time - bestTime, true );		
		}
	}

	protected override void OnIntermediate3Changed( TTime time )
	{
		TTime bestTime = GetBestIntermediateTime3();
		if ( bestTime.IsZero() || time.IsZero() )
		{
			mHud.SetIntermediateTime3( time, false );
		}
		else
		{
			mHud.SetIntermediateTime3( time - bestTime, true );		
		}
	}
	
	/// <summary>
	/// The counter changes only when the sector number changes, not every frame: a higher sector
	/// resets it, and a lower one adds one, so sectors 10, 9, 8 give 1, 2, 3 and the sign appears
	/// on the third backward change. Off the road it resets and the sign is hidden.
	/// </summary>
	private void UpdateWrongWaySign()
	{
		int roadSector = 0;
		if ( GetCar().GetRoadSector( ref roadSector ) )
		{
			if ( roadSector != mLastRoadSector )
			{
				if ( roadSector > mLastRoadSector )
				{
					mWrongWayCounter = 0;
				}
				else
				{
					mWrongWayCounter++;
					
					// In online races the first time the counter passes 50, input is disabled, a
					// warning opens and the counter drops to 3; passing 50 again, 48 more backward
					// changes later, opens the disqualification dialog with input left disabled.
					if ( mWrongWayCounter > 50 && CRaceParams.Global().OnlineRace() )
					{
						if ( mWrongWayWarningShown )
						{
							mInputReader.EnableGroup( TAction.EGroup.INGAME, false );
							CWindowManager.CloseWindow( "WarningWrongWayDialog" );
							CWindowManager.SetAcceptCallback( "DisqualifiedDialog", OnDisqualifiedResult );
							CWindowManager.OpenWindow( "DisqualifiedDialog" );
						}
						else
						{
							mWrongWayCounter = 3;
							mInputReader.EnableGroup( TAction.EGroup.INGAME, false );
							CWindowManager.SetAcceptCallback( "WarningWrongWayDialog", OnWarningResult );
							CWindowManager.OpenWindow( "WarningWrongWayDialog" );
							mWrongWayWarningShown = true;
						}						
					}
				}
				mHud.EnableWrongWaySign( mWrongWayCounter > 2 );
				mLastRoadSector = roadSector;
			}
		}
		else
		{
			mWrongWayCounter = 0;
			mHud.EnableWrongWaySign( false );
		}
	}

	private void OnWarningResult()
	{
		// Accepting the wrong-way warning gives the player control again.
		mInputReader.EnableGroup( TAction.EGroup.INGAME, true );
	}

	private void OnDisqualifiedResult()
	{
		// Accepting the disqualification dialog sets the disqualified flag in the race parameters.
		CRaceParams.Global().mDisqualified = true;
	}

	protected override void OnLastLapCompleted()
	{
		base.OnLastLapCompleted();
		// The final place text is shown only outside split screen and time trial.
		mHud.EnableCheckeredFlag( true );
		if ( !CRaceParams.Global().SplitScreen() && !CRaceParams.Global().TimeTrial() )
		{
			mHud.EnableFinalPlaceText( true );
		}

		// Put the player in rear camera to see if there are cars comming up from behind
		CCameraManager.ResetLookAround( mPrimaryController );
		CCameraManager.InvertCamera( true, mPrimaryController );
	}

	public override void OnFinishRace()
	{
		base.OnFinishRace();
		mHud.EnableCheckeredFlag( false );
		mHud.EnableFinalPlaceText( false );

		// Update online scoreboard
		if ( CRaceParams.Global().OnlineRace() )
		{
			// The score depends on the final position and the number of players in the race
			int pos, total;
			mHud.GetCurrentPos( out pos, out total );
			if ( total > 1 )
			{
				// The score rises as the finishing position improves: 1st of 4 gives (4-1+1)*10 =
				// 40 and 4th gives 10; a race with one player scores nothing.
				int score = ( total - pos + 1 ) * 10;
				CRankings.Global().AddOnlineScore( GetName(), score );
			}
		}
	}

	public void ApplyUserPreferences()
	{
		// Called after the options change, so speed units and vibration follow the new settings.
		mSpeedInMPH = COptionsMenu.GetSpeedIsMPH();
		mHud.RefreshSpeedFormat();
		GetCar().EnableVibration( COptionsMenu.GetVibrationEnabled() );
	}

	protected override CWindow GetMinimapWindow()
	{
		return CWindowManager.GetChildWindow( mHUDWindowName, "Minimap" );
	}

	public override void HideHUD()
	{
		base.HideHUD();
		mHud.Hide();
	}

	private void UpdateOnline( TTime elapsed )
	{
		// Only every third update sends, and only while connected; the message is cleared before
		// each fill so it carries just the current position data.
		if ( ( mUpdateCount % 3 == 0 ) && CSession.Global().IsConnected() )
		{			
			if ( mPositionMsg == null )
			{
				mPositionMsg = new CCarPositionMessage();
			}
			else
			{
				mPositionMsg.Clear();
			}

			mPositionMsg.AddData( GetOnlinePositionData() );
			CSession.Global().SendMessageToAll( mPositionMsg );
		}
	}

	private void UpdateTimeTrialHUD()
	{
		// The target resets to zero, so a missing or empty scoreboard leaves no target and a rank
		// of -1.
		mTargetLapTime = new TTime();

		int rank = -1;
		CScoreBoard scoreBoard = CRankings.Global().GetScoreBoard( CRaceParams.Global().mTrackIndex );
		if ( scoreBoard != null )
		{
			// Find rank
			if ( scoreBoard.FindEntry( GetName(), ref rank ) )
			{
				// Someone above (maybe same place) is the target
				int targetRank = CMathUtils.Max( rank - 1, 0 );
				mTargetLapTime = new TTime( scoreBoard.GetEntry( targetRank ).mScore );					
			}
			else
			{
				// Last one is the target
				if ( scoreBoard.GetNumEntries() > 0 )
				{
					mTargetLapTime = new TTime( scoreBoard.GetLastEntry().mScore );
				}
			}
		}

		mHud.SetTargetTime( mTargetLapTime );
		mHud.SetRanking( rank );
	}
}
