///////////////////////////////////////////////////////////////////////////////////////
///COptionsMenu class that shows and manages the Options menu
///Creation date: 24/11/2008
///Last Updated: 24/11/2008
///////////////////////////////////////////////////////////////////////////////////////
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Framework.Gfx;
using Framework.Gui;
using Framework.Online;
using Framework.Audio;
using Framework;

///////////////////////////////////////////////////////////////////////////////////////
/// OPTIONS MENU IMPLEMENTATION
///////////////////////////////////////////////////////////////////////////////////////

public class COptionsMenu : CWindow
{
	///////////////////////////////////////////////////////////////////////////////////
	/// private variables
	///////////////////////////////////////////////////////////////////////////////////
	private CPlayerProfile.TPreferences mPreferences;

	///////////////////////////////////////////////////////////////////////////////////
	/// public static functions
	///////////////////////////////////////////////////////////////////////////////////
	public static CWindow Create(string name, Rectangle rect, int renderOrder)
	{
		return new COptionsMenu(name, rect, renderOrder);
	}

	public COptionsMenu(string name, Rectangle rect, int renderOrder) :
		base(name, rect, Framework.Gfx.CEngine.GetScene(Framework.Gfx.CScene.ID_COMPOSE), renderOrder, true)
	{
	}

	///////////////////////////////////////////////////////////////////////////////////
	/// public methods
	///////////////////////////////////////////////////////////////////////////////////
	protected override void OnOpen()
	{
		// The local player is marked not ready while options are open; OnClose marks the player
		// ready again.
		CSession.Global().NotifyLocalPlayerReady(false);

		SetAcceptCallback("Controls", OnShowControls);

		// Spinner change callbacks apply the volumes immediately, before anything is saved.
		CSpinner spin = GetSpinner("SoundVolume", "SoundVolumeSpinner");
		if(spin != null)
		{
			spin.SetChangeValueCallback(OnSoundVolumeChanged);
		}

		spin = GetSpinner("MusicVolume", "MusicVolumeSpinner");
		if(spin != null)
		{
			spin.SetChangeValueCallback(OnMusicVolumeChanged);
		}

		// Settings snapshot taken at open. OnCancel compares the current spinners against it and
		// saves only when something changed.
		mPreferences = GetPreferences();

	}

	protected override void OnClose()
	{
		CSession.Global().NotifyLocalPlayerReady(true);
	}

	protected override void OnUpdate(TTime elapsed)
	{
		//Do nothing
	}

	private void OnShowControls()
	{
		CWindowManager.OpenWindow("ControlsWindow");
	}

	public override void OnCancel()
	{
		base.OnCancel();

        CPlayerProfile.TPreferences data = GetPreferences();
        // Saving needs a change, a profile with saving enabled, and a connected storage device. If
        // the device is missing, a dialog is shown and saving is turned off for the profile, so
        // later attempts skip the save.
        if(!mPreferences.Equals(data))
        {
            if(CProfileManager.Global().CanGetProfile() && 
                CProfileManager.Global().GetProfile().IsSavingEnabled())
            {
                if(CProfileManager.Global().GetProfile().StorageDeviceConnected())
                {
                    CProfileManager.Global().GetProfile().SetPreferences(data);
                    CProfileManager.Global().GetProfile().SavePreferences();
                }
                else
                {
                    CWindowManager.OpenWindow("DeviceDisconnectedDialog");
                    CProfileManager.Global().GetProfile().EnableSaving(false);
                }
            }
        }

		// The menu closes whether or not anything was saved.
		CloseThis();
	}

	private void OnSoundVolumeChanged(int value)
	{
		// The 0 to 10 spinner value is mapped to a 0 to 1 group volume, so 7 gives 0.7. Unlike the
		// music volume, this value is not clamped.
		Framework.Audio.CEngine.SetGroupVolume("FX", value / 10.0f);
	}

	private void OnMusicVolumeChanged(int value)
	{
		// Clamped to [0, 1], so a value of 12 gives 1.0.
		float volume = CMathUtils.Clamp(value / 10.0f, 0.0f, 1.0f);
		CMusicPlayer.Global().SetVolume(volume);
	}

	/// <summary>
	/// A spinner value of 0 means MPH. If the window or spinner is missing, value stays 0, so MPH
	/// is the fallback.
	/// </summary>
	public static bool GetSpeedIsMPH()
	{
		int value = 0;

		COptionsMenu options = CWindowManager.GetWindow("OptionsMenu") as COptionsMenu;
		if(options != null)
		{
			CSpinner spinner = options.GetSpinner("Speed", "SpeedSpinner");
			if(spinner != null)
			{
				value = spinner.GetValue();
			}
		}

		return value == 0;
	}

	/// <summary>
	/// Returns the speed spinner's label text, or null when the window or spinner is missing.
	/// </summary>
	public static string GetSpeedFormat()
	{
		string value = null;

		COptionsMenu options = CWindowManager.GetWindow("OptionsMenu") as COptionsMenu;
		if(options != null)
		{
			CSpinner spinner = options.GetSpinner("Speed", "SpeedSpinner");
			if(spinner != null)
			{
				value = spinner.GetValueLabel();
			}
		}

		return value;
	}

	/// <summary>
	/// A spinner value of 0 means vibration is on; a missing window or spinner gives false.
	/// </summary>
	public static bool GetVibrationEnabled()
	{
		bool enabled = false;

		COptionsMenu options = CWindowManager.GetWindow("OptionsMenu") as COptionsMenu;
		if(options != null)
		{
			CSpinner spinner = options.GetSpinner("Vibration", "VibrationSpinner");
			if(spinner != null)
			{
				enabled = spinner.GetValue() == 0;
			}
		}

		return enabled;
	}

	/// <summary>
	/// Copies the profile's preferences into the spinners and the audio volumes. Nothing happens if
	/// there is no profile.
	/// </summary>
	public static void ApplyProfilePreferences()
	{
		COptionsMenu options = CWindowManager.GetWindow("OptionsMenu") as COptionsMenu;
		if(options != null)
		{
			if(CProfileManager.Global().CanGetProfile())
			{
				options.ApplyChanges(CProfileManager.Global().GetProfile().GetPreferences());
			}
		}
	}

	public static void ApplyDefaultPreferences()
	{
		COptionsMenu options = CWindowManager.GetWindow("OptionsMenu") as COptionsMenu;
		if(options != null)
		{
			CPlayerProfile.TPreferences data = new CPlayerProfile.TPreferences();
			data.SetDefaults();

			options.ApplyChanges(data);
		}
	}

    /// <summary>
    /// Both volumes are applied even when their spinner is missing. Vibration is stored inverted:
    /// true becomes spinner value 0.
    /// </summary>
    private void ApplyChanges(CPlayerProfile.TPreferences data)
    {
		CSpinner spinner = GetSpinner("SoundVolume", "SoundVolumeSpinner"); 
		if(spinner != null)
		{
			spinner.SetValue(data.mSoundVolume);
		}
		OnSoundVolumeChanged(data.mSoundVolume);
		
		spinner = GetSpinner("MusicVolume", "MusicVolumeSpinner");
		if(spinner != null)
		{
			spinner.SetValue(data.mMusicVolume);
		}
		OnMusicVolumeChanged(data.mMusicVolume);

		spinner = GetSpinner("Speed", "SpeedSpinner");
		if(spinner != null)
		{
			spinner.SetValue(data.mSpeedFormat);
		}

		spinner = GetSpinner("Vibration", "VibrationSpinner"); 
		if(spinner != null)
		{
			spinner.SetValue(data.mVibration ? 0 : 1);
		}
    }

    /// <summary>
    /// Starts from the profile's stored preferences so that fields this menu does not show carry
    /// through, then overrides them with the spinner values. This keeps the Equals check in
    /// OnCancel limited to what this menu can change.
    /// </summary>
    private CPlayerProfile.TPreferences GetPreferences()
    {
        CPlayerProfile.TPreferences data = new CPlayerProfile.TPreferences();

        if(CProfileManager.Global().CanGetProfile())
        {
            data = CProfileManager.Global().GetProfile().GetPreferences();
        }

		CSpinner spinner = GetSpinner("SoundVolume", "SoundVolumeSpinner"); 
		if(spinner != null)
		{
			data.mSoundVolume = spinner.GetValue();
		}
		
		spinner = GetSpinner("MusicVolume", "MusicVolumeSpinner");
		if(spinner != null)
		{
			data.mMusicVolume = spinner.GetValue();
		}

		spinner = GetSpinner("Speed", "SpeedSpinner");
		if(spinner != null)
		{
			data.mSpeedFormat = spinner.GetValue();
		}

		spinner = GetSpinner("Vibration", "VibrationSpinner"); 
		if(spinner != null)
		{
			data.mVibration = spinner.GetValue() == 0;
		}

        return data;
    }
}

///////////////////////////////////////////////////////////////////////////////////////
/// END Of FILE
///////////////////////////////////////////////////////////////////////////////////////
