/*
 * Tracks one championship: an ordered event list read from the short or full XML file, a driver
 * table and the index of the current event. Create loads the events first, then Init either
 * restores single-player progress from the profile or calls Reset; online championships start
 * fresh. Callers add race results by driver name, sort for standings, advance with MoveToNextEvent
 * and persist with SaveProgress. Saved data is stored under the player name plus a file name built
 * from length and category.
 */
using System;
using Framework;
using Framework.Online;

public class CChampionship : CXmlFile
{
    // data members

    private CArray<TDriverInfo> mDrivers;
    private CArray<TEvent> mEvents;

    private int mCurrentEvent;
    private EMode mMode;
    private int mCategory;
    private string mSaveFileName;

    // enums

    public enum ELength
    {
        SHORT,
        FULL,
    }

    public enum EMode
    {
        SINGLE_PLAYER,
        ONLINE,
    }

    // types

    public struct TDriverInfo
    {
        public string mName;
        public bool mHuman;
        public int mPoints;
        public int mTotalTimeMSec;

        public TDriverInfo(string name, bool human)
        {
            mName = name;
            mHuman = human;
            mPoints = 0;
            mTotalTimeMSec = 0;
        }
    }

    private struct TEvent
    {
        public string mTrack;
        public bool mReverse;
    }

    [Serializable]
    public struct TSaveGameData
    {
        public int mEventsCompleted;
        public TDriverInfo[] mDrivers;
    }

    // methods

    // construction

    public static CChampionship Create(EMode mode, ELength length, int category)
    {
        // Length chooses which XML event list is read; category only affects the drivers and the
        // save name.
        string eventsFileName = (length == ELength.SHORT ? "Content\\ShortChampionship.xml" : "Content\\FullChampionship.xml");
        CChampionship championship = new CChampionship(mode, category, eventsFileName);
        // Events must be loaded before Init, because Init checks the saved progress against the
        // event total.
        championship.LoadEvents();
        championship.Init(GetSaveFileName(mode, length, category));
        return championship;
    }

    private static string GetSaveFileName(EMode mode, ELength length, int category)
    {
        // Name depends on length and category (category 0 has none in its name); the profile's
        // player name is prefixed on load and save.
        string fileName = (length == ELength.SHORT ? "_ShortChampionship" : "_FullChampionship") + (category > 0 ? category.ToString() : "") + ".sav";
        // For example, SHORT with category 0 gives _ShortChampionship.sav, and FULL with category
        // 2 gives _FullChampionship2.sav. The mode parameter does not change the name.
        return fileName;
    }

    private CChampionship(EMode mode, int category, string eventsFileName)
    :
        base(eventsFileName)
    {
        mMode = mode;

        mEvents = new CArray<TEvent>();

        mCategory = category;
    }

    /// <summary>
    /// Restarts at event 0 with a new driver table. The local human is always added first, so they
    /// sit at index 0 until a sort. Bots come from the driver database for this category, or remote
    /// players are listed when the mode is online.
    /// </summary>
    public void Reset()
    {
        mCurrentEvent = 0;
        mDrivers = new CArray<TDriverInfo>();

        // This placeholder name is used when no profile can be fetched.
        string name = "(Unknown)";
        if (CProfileManager.Global().CanGetProfile())
        {
            name = CProfileManager.Global().GetProfile().GetPlayerName();
        }
        AddDriver(name, true);

        if (mMode == EMode.ONLINE)
        {
            AddRemoteDrivers();
        }
        else
        {
            AddBotDrivers(mCategory);
        }
    }

    private void Init(string saveFileName)
    {
        mSaveFileName = saveFileName;

        TSaveGameData data = new TSaveGameData();
        // Only single-player loads a save. A save whose completed count has reached the event
        // total, for example 5 of 5 events, is reset instead of resumed.
        if (mMode == EMode.SINGLE_PLAYER && LoadProgress(saveFileName, ref data))
        {
            if (data.mEventsCompleted < mEvents.Size())
            {
                mCurrentEvent = data.mEventsCompleted;
                // The saved array seeds the table, so points and times from earlier events carry
                // on.
                mDrivers = new CArray<TDriverInfo>(data.mDrivers);
            }
            else
            {
                Reset();
            }
        }
        else
        {
            Reset();
        }
    }

    private void AddDriver(string name, bool human)
    {
        mDrivers.Add(new TDriverInfo(name, human));
    }

    private void AddBotDrivers(int category)
    {
        int numDrivers = CDatabaseManager.GetDriverDB().GetDriverCount(category);
        for (int i = 0; i < numDrivers; i++)
        {
            CDriverDatabase.TRecord record = CDatabaseManager.GetDriverDB().GetRecord(category, i);
            AddDriver(record.mName, false);
        }
    }

    private void AddRemoteDrivers()
    {
        // With no connected session, only the local human is listed.
        if  (CSession.Global().IsConnected())
        {
            int numDrivers = CSession.Global().GetRemotePlayersCount();
            for (int i = 0; i < numDrivers; i++)
            {
                AddDriver(CSession.Global().GetRemotePlayerName(i), false);
            }
        }
    }

    public int GetNumDrivers()
    {
        return mDrivers.Size();
    }

    public EMode GetMode()
    {
        return mMode;
    }

    public int GetCurrentEvent()
    {
        return mCurrentEvent;
    }

    public int GetTotalEvents()
    {
        return mEvents.Size();
    }

    public void SortByPoints()
    {
        mDrivers.Sort(CompareDriverPoints);
    }

    /// <summary>
    /// Sorts by points, highest first. For example, driver1 with 10 and driver2 with 25 gives 15,
    /// which places driver2 first.
    /// </summary>
    private static int CompareDriverPoints(TDriverInfo driver1, TDriverInfo driver2)
    {
        return driver2.mPoints - driver1.mPoints;
    }

    public void SortByTime()
    {
        mDrivers.Sort(CompareDriverTime);
    }

    /// <summary>
    /// Sorts by total time, lowest first.
    /// </summary>
    private static int CompareDriverTime(TDriverInfo driver1, TDriverInfo driver2)
    {
        return driver1.mTotalTimeMSec - driver2.mTotalTimeMSec;
    }

    public string GetDriverName(int index)
    {
        return mDrivers.Get(index).mName;
    }

    public int GetDriverPoints(int index)
    {
        return mDrivers.Get(index).mPoints;
    }

    public TTime GetDriverTime(int index)
    {
        return new TTime(mDrivers.Get(index).mTotalTimeMSec);
    }

    public bool IsDriverHuman(int index)
    {
        return mDrivers.Get(index).mHuman;
    }

    /// <summary>
    /// Returns the name of the index-th driver whose human flag matches, counting only matching
    /// drivers. For example, with [human, bot A, bot B], the call (1, false) gives bot B. Returns
    /// null when there are not enough matches.
    /// </summary>
    public string GetDriverName(int index, bool human)
    {
        string driverName = null;

        for (int i = 0; i < mDrivers.Size() && driverName == null; ++i)
        {
            TDriverInfo info = mDrivers.Get(i);
            if (info.mHuman == human)
            {
                if (index == 0)
                {
                    driverName = info.mName;
                }
                else
                {
                    index--;
                }
            }
        }

        return driverName;
    }

    /// <summary>
    /// Uses a linear search for an exact name and stops at the first match, so a duplicate name
    /// resolves to the earliest entry. Returns -1 when the name is absent.
    /// </summary>
    private int FindDriver(string name)
    {
        int index = -1;

        for (int i = 0; i < mDrivers.Size() && index < 0; ++i)
        {
            if (mDrivers.Get(i).mName == name)
            {
                index = i;
            }
        }

        return index;
    }

    /// <summary>
    /// Returns the one-based position of the first human in the current order, so it reflects
    /// standings only after a sort. Returns 0 when there is no human.
    /// </summary>
    public int GetHumanDriverPos()
    {
        int pos = 0;

        for (int i = 0; i < mDrivers.Size() && pos == 0; ++i)
        {
            if (mDrivers.Get(i).mHuman)
            {
                pos = i + 1;
            }
        }

        return pos;
    }

    /// <summary>
    /// The arrays are parallel and indexed by names, so points and times need at least as many
    /// entries. Names not in the table are skipped.
    /// </summary>
    public void UpdateDriverResults(string[] names, int[] points, TTime[] times)
    {
        for (int i = 0; i < names.Length; i++)
        {
            int driverIdx = FindDriver(names[i]);
            if (driverIdx >= 0)
            {
                TDriverInfo info = mDrivers.Get(driverIdx);
                info.mPoints += points[i];
                info.mTotalTimeMSec += times[i].ToMilliseconds();
                // TDriverInfo is a struct, so the changed copy has to be written back.
                mDrivers.Set(driverIdx, info);
            }
        }
    }

    // event loading

    private void LoadEvents()
    {
        // OnReadNode appends one event per Event node, so the file order sets the event order.
        base.Read("Event");
    }

    protected override void OnReadNode()
    {
        TEvent entry = new TEvent();

        entry.mTrack = GetStringAttrib("Track");
        // Reverse defaults to false when the attribute is missing.
        entry.mReverse = GetBoolAttrib("Reverse", false);

        mEvents.Add(entry);
    }

    public string GetCurrentTrackName()
    {
        return mEvents.Get(mCurrentEvent).mTrack;
    }

    public bool GetCurrentTrackReverse()
    {
        return mEvents.Get(mCurrentEvent).mReverse;
    }

    /// <summary>
    /// At the last event, for example index 4 of 5, the method returns false and leaves the index
    /// unchanged.
    /// </summary>
    public bool MoveToNextEvent()
    {
        if (mCurrentEvent < mEvents.Size() - 1)
        {
            mCurrentEvent++;
            return true;
        }
        else
        {
            return false;
        }
    }

    public bool CanMoveToNextEvent()
    {
        return (mCurrentEvent < mEvents.Size() - 1);
    }

    /// <summary>
    /// Fails without a profile. The key is the player name followed by the file name.
    /// </summary>
    private bool LoadProgress(string fileName, ref TSaveGameData data)
    {
        bool opened = false;

        if (CProfileManager.Global().CanGetProfile())
        {
            CPlayerProfile profile = CProfileManager.Global().GetProfile();
            opened = profile.LoadData<TSaveGameData>(profile.GetPlayerName() + fileName, ref data);
        }

        return opened;
    }

    public bool SaveProgress()
    {
        bool saved = false;
        TSaveGameData data;
        // The current index is stored as the completed count, so a reload resumes at this event.
        data.mEventsCompleted = mCurrentEvent;
        data.mDrivers = mDrivers.ToArray();

        if (CProfileManager.Global().CanGetProfile())
        {
            CPlayerProfile profile = CProfileManager.Global().GetProfile();
            saved = profile.SaveData<TSaveGameData>(profile.GetPlayerName() + mSaveFileName, data);
        }

        return saved;
    }
}
