/*
 * Keeps every score board in one lazily created shared instance, indexed by EScoreBoardId: sixteen
 * global track time boards, a global online board, sixteen local track time boards and a local
 * online board. New scores go into both the global and local copies and mark that half as changed.
 * SaveToFile writes each changed half to its own file followed by a checksum. LoadFromFile reads
 * both files back and clears a half whose checksum does not match.
 */
using System;
using Framework;
using System.IO;
using Microsoft.Xna.Framework.Storage;

public class CRankings
{
    private const String mGlobalFileName = "GlobalRankings.bin";
    private const String mLocalFileName = "LocalRankings.bin";

    public const int mMaxScoreBoardEntries = 30;
    public const int mMinValidTimeMSec = 10000;
    public const int mMaxValidTimeMSec = 3600000;
    public const int mMinValidScore = 1;
    public const int mMaxValidScore = 1000000;
   
    /// <summary>
    /// Values run 0-15 for global track boards, 16 for global online, 17-32 for local track boards
    /// and 33 for local online, so LAST is 33 and 34 boards exist.
    /// </summary>
    public enum EScoreBoardId
    {
        // The time boards, one for each track
        GLOBAL_TRACK01 = 0,

        // The global online score board
        GLOBAL_ONLINE = GLOBAL_TRACK01 + 16,

        // The local time boards, one for each track
        LOCAL_TRACK01 = GLOBAL_ONLINE + 1,

        // The local online score board
        LOCAL_ONLINE  = LOCAL_TRACK01 + 16,

        LAST = LOCAL_ONLINE,
    };

    // Table of scoreboards
    private CArray<CScoreBoard> mScoreBoards;
    /// <summary>
    /// Set when a board in that half changes; cleared only after that half's file is saved
    /// successfully.
    /// </summary>
    private bool mGlobalChanged;
    private bool mLocalChanged;

    public CRankings()
    {
        mScoreBoards = new CArray<CScoreBoard>();
        mGlobalChanged = false;
        mLocalChanged = false;

        // Boards are added in id order, so each board's index in mScoreBoards equals its id, which
        // GetScoreBoard and Merge rely on. The two online boards get score limits; every other
        // board gets time limits in milliseconds.
        for (int id = (int)EScoreBoardId.GLOBAL_TRACK01; id <= (int)EScoreBoardId.LAST; ++id)
        {
            bool isTimeBoard = (id != (int)EScoreBoardId.GLOBAL_ONLINE) && (id != (int)EScoreBoardId.LOCAL_ONLINE);
            mScoreBoards.Add(new CScoreBoard(id, isTimeBoard, mMaxScoreBoardEntries,
                                             isTimeBoard ? mMinValidTimeMSec : mMinValidScore,
                                             isTimeBoard ? mMaxValidTimeMSec : mMaxValidScore));
        }
    }

    private static CRankings mInstance = null;

    public static CRankings Global()
    {
        if (mInstance == null)
            mInstance = new CRankings();
        return mInstance;
    }

    public void SetGlobalChanged(bool changed)
    {
        mGlobalChanged = changed;
    }

    public void SetLocalChanged(bool changed)
    {
        mLocalChanged = changed;
    }

    public CScoreBoard GetScoreBoard(int id)
    {
        // Out-of-range ids return null instead of throwing.
        if (id < 0 || id >= mScoreBoards.Size())
        {
            return null;
        }
        return mScoreBoards.Get(id);
    }

    // Note: This function is only for updating single player rankings,
    //       it shouldn't be used for online scores.
    public void AddTimeTrialScore(int trackIndex, string name, int score)
    {
        // The track index is the global board id, and it is offset by LOCAL_TRACK01 for the local
        // copy, so track 3 updates boards 3 and 20.
        int scoreboardId = trackIndex;
        CScoreBoard board = GetScoreBoard(scoreboardId);
        if (board != null)
        {
            board.Insert(name, score);
            SetGlobalChanged(true);
        }

        // Fill in the local version of the board too
        scoreboardId = trackIndex + (int)EScoreBoardId.LOCAL_TRACK01;
        board = GetScoreBoard(scoreboardId);
        if (board != null)
        {
            board.Insert(name, score);
            SetLocalChanged(true);
        }
    }

    public void AddOnlineScore(string name, int score)
    {
        // The score entry for the local board needs to have the accumulated
        // score, so initialize it with just the score and change it in the 
        // local board if needed.
        CScoreBoard.TEntry entry = new CScoreBoard.TEntry(name, score);

        // Local board first since this is in-memory we will not have
        // to save it again
        CScoreBoard board = GetScoreBoard((int)EScoreBoardId.LOCAL_ONLINE);
        if (board != null)
        {
            int index = 0;
            if (board.FindEntry(name, ref index))
            {
                // Replace the entry from the local board
                entry = board.GetEntry(index);

                // Update the accumulated score, this is the one that is sent online
                entry.mScore += score;
            }

            board.Insert(entry);
            SetLocalChanged(true);
        }

        board = GetScoreBoard((int)EScoreBoardId.GLOBAL_ONLINE);
        if (board != null)
        {
            board.Insert(entry);
            SetGlobalChanged(true);
        }
    }

    public void Merge(CScoreBoard board)
    {
        if (board != null)
        {
            int id = board.GetId();
            if (id >= 0 && id < mScoreBoards.Size())
            {
                // Boards with an id outside the table are ignored; the merging itself is done by
                // the matching board.
                mScoreBoards.Get(id).Merge(board);
            }
        }
    }

    public void SaveToFile()
    {
        // Nothing is written unless a profile is available, saving is enabled and a storage device
        // is connected; otherwise the changed flags stay set.
        CPlayerProfile playerProfile = CProfileManager.Global().CanGetProfile() ? CProfileManager.Global().GetProfile() : null;

        if (playerProfile != null && playerProfile.IsSavingEnabled() && playerProfile.StorageDeviceConnected())
        {
            if (mGlobalChanged)
            {
                // The flag stays set if the save fails, so the next SaveToFile tries again.
                mGlobalChanged = !SaveScoreBoards(playerProfile, EScoreBoardId.GLOBAL_TRACK01, EScoreBoardId.GLOBAL_ONLINE, mGlobalFileName);
            }

            if (mLocalChanged)
            {
                mLocalChanged =!SaveScoreBoards(playerProfile, EScoreBoardId.LOCAL_TRACK01, EScoreBoardId.LOCAL_ONLINE, mLocalFileName);
            }
        }
    }

    /// <summary>
    /// Writes the boards from first to last in id order, then three ints: checksum / 2, checksum
    /// and checksum * 2, where checksum is the XOR of every board's ComputeChecksum.
    /// FileMode.Create replaces any existing file. Returns false if the container or file cannot be
    /// opened or any write throws.
    /// </summary>
    private bool SaveScoreBoards(CPlayerProfile profile, EScoreBoardId firstScoreBoard, EScoreBoardId lastScoreBoard, String fileName)
    {
        bool saved = false;
        StorageContainer container = profile.SafeOpenContainer();
        if (container != null)
        {
            string path = Path.Combine(container.Path, fileName);
            FileStream file = profile.SafeOpenFile(path, FileMode.Create, FileAccess.Write);
            if (file != null)
            {
                saved = true;
                BinaryWriter writer = new BinaryWriter(file); 

                int checksum = 0;
                try
                {
                    for (int id = (int)firstScoreBoard; id <= (int)lastScoreBoard; ++id)
                    {
                        mScoreBoards.Get(id).SaveToFile(writer);
                        checksum ^= mScoreBoards.Get(id).ComputeChecksum();
                    }
                }
                catch
                {
                    saved = false;
                }
                
                if (saved)
                {
                    try
                    {
                        writer.Write(checksum / 2); // Some extra to decoy hack
                        writer.Write(checksum);
                        writer.Write(checksum * 2); // Some more just on case
                    }
                    catch
                    {
                        saved = false;
                    }
                }
                
                // Closing the writer also closes the file stream, and it happens whether or not
                // the writes succeeded.
                writer.Close();
            }
            container.Dispose();
        }
        return saved;
    }

    public void LoadFromFile()
    {
        CPlayerProfile playerProfile = CProfileManager.Global().CanGetProfile() ? CProfileManager.Global().GetProfile() : null;

        if (playerProfile != null && playerProfile.IsSavingEnabled() && playerProfile.StorageDeviceConnected())
        {
            LoadScoreBoards(playerProfile, EScoreBoardId.GLOBAL_TRACK01, EScoreBoardId.GLOBAL_ONLINE, mGlobalFileName);
            LoadScoreBoards(playerProfile, EScoreBoardId.LOCAL_TRACK01, EScoreBoardId.LOCAL_ONLINE, mLocalFileName);
        }
    }

    /// <summary>
    /// Reads the boards in the order SaveScoreBoards wrote them and recomputes the XOR checksum
    /// from the loaded contents. Only the middle of the three trailing ints is compared; the first
    /// and third are read and ignored.
    /// </summary>
    private void LoadScoreBoards(CPlayerProfile profile, EScoreBoardId firstScoreBoard, EScoreBoardId lastScoreBoard, String fileName)
    {
        StorageContainer container = profile.SafeOpenContainer();
        if (container != null)
        {
            string path = Path.Combine(container.Path, fileName);
            FileStream file = profile.SafeOpenFile(path, FileMode.Open, FileAccess.Read);
            if (file != null)
            {
                BinaryReader reader = new BinaryReader(file);

                bool loaded = true;
                int checksum = 0;
                int id;
                try
                {
                    for (id = (int)firstScoreBoard; id <= (int)lastScoreBoard; ++id)
                    {
                        mScoreBoards.Get(id).LoadFromFile(reader);
                        checksum ^= mScoreBoards.Get(id).ComputeChecksum();
                    }
                }
                catch
                {
                    loaded = false;
                }

                bool rankingsValid = false;
                if (loaded)
                {
                    try
                    {
                        reader.ReadInt32(); // Decoy
                        rankingsValid = (checksum == reader.ReadInt32());
                        reader.ReadInt32();
                    }
                    catch (EndOfStreamException)
                    {
                        // A file that ends right after the boards has no checksum to check.
                        rankingsValid = false;
                    }
                }

                // Any read failure or checksum mismatch clears every board in the range, so partly
                // loaded data is not kept; if the file cannot be opened, the boards are left as
                // they were.
                if (!rankingsValid)
                {
                    for (id = (int)firstScoreBoard; id <= (int)lastScoreBoard; ++id)
                    {
                        mScoreBoards.Get(id).Clear();                        
                    }
                }

                reader.Close();
            }
            container.Dispose();
        }
    }
}
