/*
 * Runs the car setup menu for one local player. Spinners pick the car, color, flag, steering and
 * autobrakes, a preview child window shows the choice, and each visual change is broadcast to the
 * online session. The window named exactly "CarSetupWindow" belongs to the primary player, loads
 * and saves profile preferences, and is the one SendCarSetupMsg reads. Any other instance belongs
 * to a second player: on Xbox it takes over the CAR_MENU input group while open, and it reopens
 * the primary window when it closes. SetAvailableCars must be called before the window opens,
 * because OnOpen sizes the car spinner from that list.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Input;
using Framework.Gfx;
using Framework.Gui;
using Framework.Online;
using AvatarKarting;
 
public class CCarSetupWindow : CWindow
{
    /// <summary>
    /// Car identifiers offered by the car spinner and indexed by its value; null until
    /// SetAvailableCars is called.
    /// </summary>
    private CArray<string> mAvailableCars;
    
    // To locate preferences
    private bool mPrimaryPlayer;
    // Avatar shown in the car preview
    private AvatarDescription mAvatar;
    
    // Current options
    private int mSelectedFlag;
    /// <summary>
    /// Steering spinner index; the default 1 maps to the neutral bias 1.0 in GetSteeringBias.
    /// </summary>
    private int mSelectedSteering;
	/// <summary>
	/// Last color spinner value, compared with the stored preference on close.
	/// </summary>
	private int mSelectedColor;
    public CCarSetupWindow(string name, Rectangle rect, int renderOrder) 
        : base(name, rect, CEngine.GetScene(CScene.ID_COMPOSE), renderOrder, true)
    {
        mAvailableCars = null;
        // Only an exact name match marks the primary player; every other name is treated as the
        // second player.
        mPrimaryPlayer = (name.CompareTo("CarSetupWindow") == 0);
        
        // Defaults
        mSelectedFlag = 0;
        mSelectedSteering = 1;
		mSelectedColor = 0;
    }

    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {  
        return new CCarSetupWindow(name, rect, renderOrder);
    }
     
    protected override void OnOpen()
	{
        if ( !mPrimaryPlayer && CPlatform.IsXbox() )
        {
            // Assign reader to second player.
            CReader.First().EnableGroup(TAction.EGroup.CAR_MENU, false);
            CReader.Second().EnableGroup(TAction.EGroup.CAR_MENU, true);
        }
        
        // Notify session that player is not ready.
        CSession.Global().NotifyLocalPlayerReady(false);

        // Setup car preview window
        CCarPreviewWindow previewWindow = GetChild("CarPreviewWindow") as CCarPreviewWindow;
        if( previewWindow != null )
        {
            if (mPrimaryPlayer)
            {
                // The primary player uses the signed-in profile's avatar. Without a profile, a new
                // random avatar is created each time the window opens.
                mAvatar = CProfileManager.Global().CanGetProfile() ? CProfileManager.Global().GetProfile().GetAvatarDescription() : 
                                                                     AvatarDescription.CreateRandom();
            }
            else
            {
                // The second player's avatar comes from whichever controller the second reader is
                // bound to.
                mAvatar = CProfileManager.Global().GetAvatar(CReader.Second().GetCurrentPlayerIndex());
            }
            previewWindow.SetAvatar(mAvatar);
        }
        
        // Setup callbacks
        SetAcceptCallback("Done", OnDone);
        // Setup callback for changing car
        CSpinner spinner = GetSpinner("ChangeCar", "ChangeCarSpinner");
        if( spinner != null )
        {
            spinner.SetChangeValueCallback(OnCarSelection);
            // The spinner range is 0 to count-1, so 5 cars give 0 to 4. This reads mAvailableCars,
            // so the list must already be set.
            spinner.SetMaxValue(mAvailableCars.Size()-1);
        }
        else
        {
            // Without a car spinner, the first car is selected directly so the preview still shows
            // one.
            OnCarSelection(0);
        }
		// Setup callback for changing color
        spinner = GetSpinner("ChangeColor", "ChangeColorSpinner");
        if( spinner != null )
        {
			spinner.SetChangeValueCallback(OnColorSelection);
        }
        // Setup callback for changing flag
        spinner = GetSpinner("ChangeFlag", "ChangeFlagSpinner");
        if( spinner != null )
        {
			spinner.SetChangeValueCallback(OnFlagSelection);
        }
        // Setup callback for steering options
        spinner = GetSpinner("Steering", "SteeringSpinner");
        if( spinner != null )
        {
            spinner.SetChangeValueCallback(OnSteeringSelection);
        }
    }
    
    protected override void OnClose()
	{
        // Only the primary player's choices are written to the profile.
        if( mPrimaryPlayer ) { SavePreferences(); }

        if ( !mPrimaryPlayer && CPlatform.IsXbox() )
        {
            // Reassign reader to first player.
            CReader.First().EnableGroup(TAction.EGroup.CAR_MENU, true);
            CReader.Second().EnableGroup(TAction.EGroup.CAR_MENU, false);
        }

        // Notify session that player is ready to be updated.
        CSession.Global().NotifyLocalPlayerReady(true);
        
        if( !mPrimaryPlayer )
        {
            // Open the menu back if second player closes
            CWindowManager.OpenWindow("CarSetupWindow");
        }
    }
    
    protected override void OnUpdate(TTime elapsed)
    {
    }
    
    public override void OnCancel()
    {
        base.OnCancel();
    }
    
    private void OnDone()
    {
        CloseThis();
    }
    
    private void OnCarSelection(int value)
    {
        // Values outside the list, or a list not yet set, are ignored: nothing is previewed or
        // sent.
        if ((mAvailableCars != null) && (value >= 0) && (value < mAvailableCars.Size()))
        {
            // Update car
            CCarPreviewWindow window = GetChild("CarPreviewWindow") as CCarPreviewWindow;
            if (window != null)
            {
                window.SetCar(mAvailableCars.Get(value));
            }
            // Sends the primary window's selections, which are not necessarily this window's.
            SendCarSetupMsg();
        }
    }
    
    // Callback to change the color of the selected car
    private void OnColorSelection(int value)
    {
        mSelectedColor = value;
        CCarPreviewWindow window = GetChild("CarPreviewWindow") as CCarPreviewWindow;
        if (window != null)
        {
            window.SetColor(value);
        }
        SendCarSetupMsg();
    }

    // Callback to change the flag on the car
    private void OnFlagSelection(int value)
    {
        mSelectedFlag = value;        
        CCarPreviewWindow window = GetChild("CarPreviewWindow") as CCarPreviewWindow;
        if (window != null)
        {
            window.SetFlagTexture(value);
        }
        SendCarSetupMsg();
    }
    
    // Callback when the user selects an option for steering
    private void OnSteeringSelection(int value)
    {
        // Steering is neither previewed nor broadcast; it only feeds SavePreferences.
        mSelectedSteering = value;
    }



    //********************************************
    // Car Selection
    
    // Sets the array of cars available for selection
    public static void SetAvailableCars(string windowName, CArray<string> cars)
    {
        CCarSetupWindow window = CWindowManager.GetWindow(windowName) as CCarSetupWindow;
        if (window != null)
        {
            // The list is only stored here and is read when the window opens. An unknown name or a
            // window of another type is silently ignored.
            window.mAvailableCars = cars;
        }
    }
    
    //**************************************************
    // Public Static Methods
    //  These methods are used by CDriverManager to know which car is selected.
    public static string GetSelectedCar(string windowName)
    {
        // Returned when the preview window cannot be found.
        string selected = "00";
        CCarPreviewWindow window = CWindowManager.GetChildWindow(windowName, "CarPreviewWindow") as CCarPreviewWindow;
        if (window != null)
        {
            selected = window.GetCar();
        }
        return selected;
    }

    // Returns the color in the preview window
    public static TColor GetSelectedColor(string windowName)
    {
        // Fallback color when no preview window exists.
        TColor c = new TColor(1.0f);
        CCarPreviewWindow window = CWindowManager.GetChildWindow(windowName, "CarPreviewWindow") as CCarPreviewWindow;
        if (window != null)
        {
            return window.GetColor();
        }
        return c;
    }


     // Returns the flag in the preview window
    public static string GetSelectedFlag(string windowName)
    {
        // Empty file name returned when no preview window exists.
        string filename = "";
        CCarPreviewWindow window = CWindowManager.GetChildWindow(windowName, "CarPreviewWindow") as CCarPreviewWindow;
        if (window != null)
        {
            return window.GetFlagTexture();
        }
        return filename;
    }

    // Returns true if the player has autobrakes on
    public static bool GetAutobrakes(string windowName)
    {
        bool autobrakes = false;
        CCarSetupWindow window = CWindowManager.GetWindow(windowName) as CCarSetupWindow;
        if (window != null)
        {
            CSpinner spinner = window.GetSpinner("Autobrakes", "AutobrakesSpinner");
            if (spinner != null)
            {
                // Any nonzero spinner value means autobrakes on; a missing window or spinner means
                // off.
                autobrakes = (spinner.GetValue() != 0)? true : false;
            }
        }
        return autobrakes;
    }
    
    // Returns the steering bias to apply from the steering spinner
    public static float GetSteeringBias(string windowName)
    {
        float steering = 1.0f;
        CCarSetupWindow window = CWindowManager.GetWindow(windowName) as CCarSetupWindow;
        if (window != null)
        {
            CSpinner spinner = window.GetSpinner("Steering", "SteeringSpinner");
            if (spinner != null)
            {
                // Index 0 gives 0.8 and 2 gives 1.2; 1, any other value, or a missing spinner
                // keeps 1.0.
                switch (spinner.GetValue())
                {
                    case 0:
                        steering = 0.8f;
                    break;
                    
                    case 2:
                        steering = 1.2f;
                    break;
                    
                    default:
                    break;
                }
            }
        }
        return steering;
    }

    public static AvatarDescription GetAvatar(string windowName)
    {
        CCarSetupWindow window = CWindowManager.GetWindow(windowName) as CCarSetupWindow;
        // Null when the named window does not exist or is not a setup window. mAvatar is only set
        // once OnOpen has found a preview child.
        if (window == null) return null;
        return window.mAvatar;
    }

    //*******************************
    //Netcode Messaging
    public static void SendCarSetupMsg() //Need to be static accessible
    {
        // Does nothing when there is no connection. The message always reads the primary window
        // "CarSetupWindow", whichever window triggered it.
        if (CSession.Global().IsConnected()) 
        {
            // Without a profile, a fresh random avatar is created for each message.
            CCarSetupMessage msg = new CCarSetupMessage(GetSelectedCar("CarSetupWindow"), GetSelectedColor("CarSetupWindow"), GetSelectedFlag("CarSetupWindow"), 
                CProfileManager.Global().CanGetProfile() ? CProfileManager.Global().GetProfile().GetAvatarDescription() : AvatarDescription.CreateRandom());
            CSession.Global().SendMessageToAll(msg);
        }
    }
    
    //*******************************
    //Preferences
    private void SavePreferences()
    {
        if( CProfileManager.Global().CanGetProfile() )
        {
            CPlayerProfile profile = CProfileManager.Global().GetProfile();
            CPlayerProfile.TPreferences prefs = profile.GetPreferences();
            bool needToSave = false; // To avoid unnecessary changes
            
            if( mSelectedSteering != prefs.mSteering )
            {
                prefs.mSteering = mSelectedSteering;
                needToSave = true;
            }
            if( mSelectedFlag != prefs.mCountryFlag )
            {
                prefs.mCountryFlag = mSelectedFlag;
                needToSave = true;
            }
            // Autobrakes has no field, so its current value is read back from the spinner.
            bool autobrakes = GetAutobrakes(GetName());
            if( autobrakes != prefs.mAutoBrakes )
            {
                prefs.mAutoBrakes = autobrakes;
                needToSave = true;
            }
			if( mSelectedColor != prefs.mColor )
            {
                prefs.mColor = mSelectedColor;
                needToSave = true;
            }
            // Nothing is written when all four values already match the stored preferences.
            if( needToSave )
            {
                profile.SetPreferences(prefs);
                if( profile.IsSavingEnabled() )
                {
                    // Save only if there is a device connected.
                    if( profile.StorageDeviceConnected() )
                    {
                        profile.SavePreferences();
                    }
                    else
                    {
                        // Disable saving, then open disconnected window.
                        CWindowManager.OpenWindow("DeviceDisconnectedDialog");
                        // With saving turned off, later closes update the preferences in memory
                        // but skip the save and the dialog until saving is enabled again.
                        profile.EnableSaving(false);
                    }
                }
            }
        }
    }
    
    public static void ApplyProfilePreferences()
    {
        // Only the primary window is updated; a second player's window keeps its own spinner
        // values.
        CCarSetupWindow window = CWindowManager.GetWindow("CarSetupWindow") as CCarSetupWindow;
        if( window != null && CProfileManager.Global().CanGetProfile() )
        {
            CPlayerProfile.TPreferences prefs = CProfileManager.Global().GetProfile().GetPreferences();
            CSpinner spinner = window.GetSpinner("Steering", "SteeringSpinner");
            if (spinner != null)
            {
                spinner.SetValue(prefs.mSteering);
            }
            spinner = window.GetSpinner("ChangeFlag", "ChangeFlagSpinner");
            if (spinner != null)
            {
                spinner.SetValue(prefs.mCountryFlag);
            }
            spinner = window.GetSpinner("Autobrakes", "AutobrakesSpinner");
            if (spinner != null)
            {
                // The autobrakes bool is stored as spinner index 1 for on and 0 for off, matching
                // GetAutobrakes.
                spinner.SetValue(prefs.mAutoBrakes? 1 : 0);
            }
            spinner = window.GetSpinner("ChangeColor", "ChangeColorSpinner");
            if (spinner != null)
            {
                spinner.SetValue(prefs.mColor);
            }
        }
    }
}
