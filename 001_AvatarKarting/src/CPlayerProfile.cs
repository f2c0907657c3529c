/*
 * Holds one local player's sign-in, storage device and preferences, and saves or loads XML files
 * in that device's container. The device is chosen by polling StorageDeviceSelectionCompleted
 * until it returns true; SaveData, LoadData and the preference helpers then do nothing unless a
 * device is connected. Each storage step catches its own failures and reports them as null or
 * false instead of throwing. Without a signed-in gamer, saving is disabled and device selection
 * completes at once with no device.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;
using System.Xml.Serialization;

public class CPlayerProfile
{
    private string mTitleName;

    private SignedInGamer mPlayer;
    private PlayerIndex mIndex;

    /// <summary>
    /// Pending result of the device selector UI; null when no selection is in progress.
    /// </summary>
    private IAsyncResult mDeviceSelector;
    private StorageDevice mDevice;

    private bool mSavingEnabled;

    private const string mPreferencesFileName = "_Preferences.sav";

    /// <summary>
    /// Serialized with XmlSerializer as the preferences file; SetDefaults supplies the values used
    /// when no file can be loaded.
    /// </summary>
    [Serializable]
    public struct TPreferences
    {
        public int mSoundVolume;
        public int mMusicVolume;
        public int mSpeedFormat;
        public bool mVibration;
        public int mSteering;
        public int mCountryFlag;
        public bool mAutoBrakes;
        public int mColor;
        public int mCamera;

        public void SetDefaults()
        {
            mSoundVolume = 10;
            mMusicVolume = 6;
            mSpeedFormat = 0;
            mVibration = false;
            mSteering = 1;
            mCountryFlag = 0;
            mAutoBrakes = false;
            mColor = 0;
            mCamera = 0;
        }
    }
    private TPreferences mPreferences;

    public CPlayerProfile(PlayerIndex index, string titleName)
    {
        mDevice = null;
        mDeviceSelector = null;
        mSavingEnabled = true;

        mTitleName = titleName;

        mIndex = index;
        // Null when no gamer is signed in at this index.
        mPlayer = Gamer.SignedInGamers[index];

        if (mPlayer == null)
        {
            this.EnableSaving(false);
        }
    }

    /// <summary>
    /// Meant to be polled. The first call starts the selector UI when the Guide is hidden and
    /// returns false, and later calls return false until it completes; then one call collects the
    /// device and returns true. If starting the selector throws, the next poll tries again; if
    /// ending it throws, selection still completes with no device.
    /// </summary>
    public bool StorageDeviceSelectionCompleted()
    {
        bool selectionCompleted = false;

        if (mPlayer == null)
        {
            selectionCompleted = true;
        }
        else if (mDeviceSelector == null)
        {
            if (!Guide.IsVisible)
            {                
                try
                {
                    mDeviceSelector = Guide.BeginShowStorageDeviceSelector(null, null);
                } 
                catch
                {
                    // will catch NotAvaliable and NotSupportedException
                }               
            }
        }
        else if (mDeviceSelector.IsCompleted)
        {
            selectionCompleted = true;

            try
            {
                mDevice = Guide.EndShowStorageDeviceSelector(mDeviceSelector);
            }
            catch
            {
            }

            // Cleared, so a later poll would start a new selection.
            mDeviceSelector = null;
        }

        return selectionCompleted;
    }

    public bool StorageDeviceSelected()
    {
        return mDevice != null;
    }

    public bool StorageDeviceConnected()
    {
        return mDevice != null && mDevice.IsConnected;       
    }

    public bool IsSignedIn()
    {
        return mPlayer != null;
    }

    public PlayerIndex GetIndex()
    {
        return mIndex;
    }

    public string GetPlayerName()
    {
        if (mPlayer == null)
        {
            return "PLAYER";
        }
        return mPlayer.Gamertag;
    }

    public AvatarDescription GetAvatarDescription()
    {
        // A new random avatar is made on every call on PC, without a signed-in gamer, or when the
        // avatar is invalid.
        if (Framework.CPlatform.IsXbox() && (mPlayer != null) && mPlayer.Avatar.IsValid)
        {
            return mPlayer.Avatar;
        }
        else
        {
            return AvatarDescription.CreateRandom();
        }
    }

    public void EnableSaving(bool enable)
    {
        mSavingEnabled = enable;
    }

    public bool IsSavingEnabled()
    {
        return mSavingEnabled;
    }

    public bool PurchaseAllowed()
    {
        if (mPlayer == null)
        {
            return false;
        }
        else
        {
            return mPlayer.Privileges.AllowPurchaseContent;
        }
    }

    public bool OnlineAllowed()
    {
        if (mPlayer == null)
        {
            return false;
        }
        else
        {
            return mPlayer.Privileges.AllowOnlineSessions;
        }
    }

    public StorageContainer SafeOpenContainer()
    {
        StorageContainer c = null;
        try
        {
            // A null device throws here and the exception is caught, so the caller gets null.
            c = mDevice.OpenContainer(mTitleName);
        }
        catch
        {
        }

        return c;
    }

    /// <summary>
    /// Returns null instead of throwing when the file is missing or cannot be opened.
    /// </summary>
    public FileStream SafeOpenFile(string path, FileMode mode, FileAccess access)
    {
        FileStream fs = null;
        try
        {
            fs = File.Open(path, mode, access);
        }
        catch
        {
        }

        return fs;
    }

    /// <summary>
    /// Writes data as XML under fileName in the title's container, replacing any existing file. It
    /// returns false when saving is disabled, no device is connected, or opening or writing fails.
    /// </summary>
    public bool SaveData<T>(string fileName, T data)
    {
        bool saveDone = false;

        if (mSavingEnabled && this.StorageDeviceConnected())
        {
            StorageContainer container = this.SafeOpenContainer();

            if (container != null)
            {
                string filePath = Path.Combine(container.Path, fileName);

                FileStream stream = this.SafeOpenFile(filePath, FileMode.Create, FileAccess.Write);
                if (stream != null)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    try
                    {
                        // A serialization failure is swallowed and the save is not done.
                        serializer.Serialize(stream, data);
                        saveDone = true;
                    }
                    catch
                    {
                    }

                    stream.Close();
                }
                // The container is opened and disposed around each save and is not kept between
                // calls.
                container.Dispose();
            }
        }

        return saveDone;
    }

    /// <summary>
    /// Mirrors SaveData: data is replaced only when the whole read succeeds.
    /// </summary>
    public bool LoadData<T>(string fileName, ref T data)
    {
        bool loadDone = false;

        if (mSavingEnabled && this.StorageDeviceConnected())
        {
            StorageContainer container = this.SafeOpenContainer();

            if (container != null)
            {
                string filePath = Path.Combine(container.Path, fileName);

                FileStream stream = this.SafeOpenFile(filePath, FileMode.Open, FileAccess.Read);
                if (stream != null)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));

                    try
                    {
                        // If deserializing fails, data keeps its old value and the load is not
                        // done, so callers apply their defaults.
                        data = (T)serializer.Deserialize(stream);
                        loadDone = true;
                    }
                    catch
                    {
                    }

                    stream.Close();
                }
                container.Dispose();
            }
        }

        return loadDone;
    }

    /// <summary>
    /// Unlike SaveData and LoadData, deletion checks only the device connection and ignores the
    /// saving flag.
    /// </summary>
    public void DeleteFile(string fileName)
    {
        if (this.StorageDeviceConnected())
        {
            StorageContainer container = this.SafeOpenContainer();

            if (container != null)
            {
                string filePath = Path.Combine(container.Path, fileName);

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                container.Dispose();
            }
        }
    }

    public TPreferences GetPreferences()
    {
        return mPreferences;
    }

    public void SetPreferences(TPreferences pref)
    {
        mPreferences = pref;
    }

    private string GetPreferencesFileName()
    {
        if (mPlayer != null)
        {
            // Each gamer gets a separate file: gamertag "ABC" uses "ABC_Preferences.sav", while
            // without a gamer the bare name is used.
            return mPlayer.Gamertag + mPreferencesFileName;
        }
        else
        {
            return mPreferencesFileName;
        }
    }

    public bool SavePreferences()
    {
        return this.SaveData<TPreferences>(this.GetPreferencesFileName(), mPreferences);
    }

    public void LoadPreferences()
    {
        // Defaults apply only when the load returns false: saving is disabled, no device is
        // connected, the file or container is missing, or the file cannot be read.
        if (!this.LoadData<TPreferences>(this.GetPreferencesFileName(), ref mPreferences))
        {
            mPreferences.SetDefaults();
        }
    }

    public void DeletePreferences()
    {
        this.DeleteFile(this.GetPreferencesFileName());
    }

    /// <summary>
    /// Does nothing without a signed-in gamer.
    /// </summary>
    public void SetPresenceMode(GamerPresenceMode mode)
    {
        if (mPlayer != null)
        {
            mPlayer.Presence.PresenceMode = mode;
        }
    }
}
