/*
 * Holds one shared set of settings for the next race, such as type, track, laps, and each player's
 * car, colour, flag, gearbox and driving aids, which menus fill in and race setup reads. The
 * constructor is private, so Init is the only way to create the instance; Global returns null
 * until Init has run, and calling Init again replaces it with a fresh instance whose fields are
 * reset.
 */
using Framework;
public class CRaceParams
{
    /// <summary>
    /// The single instance shared by every caller of Global.
    /// </summary>
    private static CRaceParams mInstance = null;

    //--------------------------------------------------
    public enum EType
    {
        TIMETRIAL = 0,
        SINGLE,
        CHAMPIONSHIP,
        SPLITSCREEN,
        ONLINE
    };

    /// <summary>
    /// Decides which of the predicate methods below returns true; exactly one matches for each
    /// defined value.
    /// </summary>
    public EType mType;
    public int mTrackIndex;
    public CTrackDatabase.TRecord mTrackData;
    public int mNumCars;
    public int mNumHumanDrivers;
    public string mSelectedCar;
    /// <summary>
    /// Fields ending in 2 hold the second player's choices.
    /// </summary>
    public string mSelectedCar2;
    public TColor mSelectedColor;
    public TColor mSelectedColor2;
    public string mSelectedFlag;
    public string mSelectedFlag2;
    public int mSecondsToStart;
    public int mSecondsAfterFinish;
    public int mLaps;
    public CChampionship mChampionship;
    public bool mReverseTrack;
    public bool mAutomaticGearbox;
    public bool mAutomaticGearbox2;
    public int mCarSetup;
    public int mCarSetup2;
    public bool mRemotePlayerNamesOn;
    public bool mAutoBrakes;
    public bool mAutoBrakes2;
    public float mSteeringBias;
    public float mSteeringBias2;
    public bool mDisqualified;
    //--------------------------------------------------
    private CRaceParams()
    {
        // Only this field is set explicitly; all others start at their default values (zero, false
        // or null) until a menu fills them in.
        mDisqualified = false;
    }

    //--------------------------------------------------
    public static void Init()
    {
        mInstance = new CRaceParams();
    }

    //--------------------------------------------------
    public static CRaceParams Global()
    {
        return mInstance;
    }

    //--------------------------------------------------
    public bool SingleRace()
    {
        return (mType == EType.SINGLE);
    }

    //--------------------------------------------------
    public bool SplitScreen()
    {
        return (mType == EType.SPLITSCREEN);
    }

    //--------------------------------------------------
    public bool Championship()
    {
        return (mType == EType.CHAMPIONSHIP);
    }

    //--------------------------------------------------
    public bool OnlineRace()
    {
        return (mType == EType.ONLINE);
    }

    //--------------------------------------------------
    public bool TimeTrial()
    {
        return (mType == EType.TIMETRIAL);
    }
};
