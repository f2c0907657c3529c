/*
 * Network message describing a race: track name, reverse flag, lap count and game mode. Pack and
 * Unpack handle these fields in the same order after the base header, and that order must match on
 * both ends. The parameterless constructor gives an empty message to unpack into.
 */
using Framework.Online;

public class CRaceSetupMessage : CMessage
{
    private string mTrackName;
    private bool mReverse;
    private int mNumLaps;
    /// <summary>
    /// The game mode is carried as a plain integer.
    /// </summary>
    private int mGameMode;

    public CRaceSetupMessage() : base(EType.RACE_SETUP, true, true, false)
    {
        mTrackName = null;
        mReverse = false;
        mNumLaps = 0;
        mGameMode = 0;
    }

    public CRaceSetupMessage(string trackName, bool reverse, int numLaps, int gameMode) : base(EType.RACE_SETUP, true, true, false)
    {
        mTrackName = trackName;
        mReverse = reverse;
        mNumLaps = numLaps;
        mGameMode = gameMode;
    }

    public override void Pack()
    {
        base.Pack();
        PackString(mTrackName);
        PackBool(mReverse);
        PackInt(mNumLaps);
        PackInt(mGameMode);
    }

    public override void Unpack()
    {
        base.Unpack();
        mTrackName = UnpackString();
        mReverse = UnpackBool();
        mNumLaps = UnpackInt();
        mGameMode = UnpackInt();
    }

    public string GetTrackName()
    {
        return mTrackName;
    }

    public bool GetReverse()
    {
        return mReverse;
    }

    public int GetNumLaps()
    {
        return mNumLaps;
    }

    public int GetGameMode()
    {
        return mGameMode;
    }
}
