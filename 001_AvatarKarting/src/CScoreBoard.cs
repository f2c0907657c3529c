/*
 * Keeps a ranked, length-limited list of name and score pairs, ordered ascending or descending as
 * set at construction. Insert is the single path for adding entries: it validates, places the
 * entry in rank order, drops later entries with the same name and trims to the maximum size, and
 * both Merge and LoadFromFile go through it. SaveToFile writes the count followed by name and
 * score pairs, which LoadFromFile reads back in the same order. The board can also be formatted as
 * text and reduced to an XOR checksum.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Framework;
using Framework.Audio;
using Framework.Gui;
using Framework.Input;
using Framework.Online;
using Framework.Phys;

/// <summary>
/// Represents a list of scores with associated players.
/// </summary>
public class CScoreBoard
{
    public CScoreBoard(int id, bool ascendingOrder, int maxEntries, int minScore, int maxScore) { mId = id; mAscendingOrder = ascendingOrder; mMinScore = minScore; mMaxScore = maxScore; mMaxEntries = maxEntries; mEntries = new CArray<TEntry>(); }

    public int              GetId()              { return mId;              }
    public bool             GetAscendingOrder()  { return mAscendingOrder;  }

    /// <summary>
    /// Accepts a name of 1 to 15 characters made only of letters, digits and whitespace, with a
    /// score inside the inclusive range given to the constructor.
    /// </summary>
    private bool ValidEntry(TEntry entry)
    {
        bool name_valid = !String.IsNullOrEmpty(entry.mName) && (entry.mName.Length <= 15);
        if (name_valid) for (int i = 0, h = entry.mName.Length; (i < h) && name_valid; i++)
        {
            char letter = entry.mName[i];
            name_valid = Char.IsLetterOrDigit(letter) || Char.IsWhiteSpace(letter);
        }
        return (name_valid && (entry.mScore >= mMinScore) && (entry.mScore <= mMaxScore));
    }

    /// <summary>
    /// Invalid entries are ignored without any error.
    /// </summary>
    public void Insert(TEntry entry)
    {
        if (ValidEntry(entry))
        {
            if (mEntries.Size() > 0)
            {
                bool inserted = false;
                for (int i = 0; (i < mEntries.Size())  &&  !inserted; i++)
                {
                    TEntry current = mEntries.Get(i);

                    // The comparison is strict, so a tied score goes after the existing equal
                    // ones; ascending with scores 10 and 20 puts a new 15 at index 1 and a new 20
                    // after the old 20.
                    inserted = (mAscendingOrder  &&  (entry.mScore < current.mScore))  ||  (!mAscendingOrder  &&  (entry.mScore > current.mScore));
                    if (inserted) mEntries.Insert(entry, i);
                }

                if (!inserted) mEntries.Add(entry);
                // Runs after placement so that an earlier, better-ranked entry for the same name
                // is kept and later ones are removed.
                RemoveDuplicates(entry.mName);
                // Trimming last drops the worst-ranked entries beyond the maximum size.
                mEntries.Trim(mMaxEntries);
            }
            else
            {
                mEntries.Add(entry);
            }
        }
    }

    public void Insert(string name, int score)
    {
        Insert(new TEntry(name, score));
    }

    public int GetNumEntries()
    {
        return mEntries.Size();
    }

    public TEntry GetEntry(int index)
    {
        return mEntries.Get(index);
    }

    public TEntry GetLastEntry()
    {
        return mEntries.GetLast();
    }

    public void Clear()
    {
        mEntries.Clear();
    }

    /// <summary>
    /// Each entry is reinserted, so the other board's entries are revalidated, reranked,
    /// deduplicated and trimmed against this board's settings.
    /// </summary>
    public void Merge(CScoreBoard other)
    {
        int num_entries = other.GetNumEntries();
        for (int i = 0; i < num_entries; i++)
        {
            Insert(other.GetEntry(i));
        }
    }

    /// <summary>
    /// Finds the first entry with this name and removes later entries that share it.
    /// </summary>
    private void RemoveDuplicates(string name)
    {
        bool found = false;
        for (int i = 0; (i < GetNumEntries())  &&  !found; i++)
        {
            TEntry entry_1 = GetEntry(i);
            found = entry_1.mName.Equals(name);
            if (found)
            {
                for (int j = i + 1; j < GetNumEntries(); j++)
                {
                    TEntry entry_2 = GetEntry(j);
                    if (entry_1.mName.Equals(entry_2.mName))
                    {
                        mEntries.RemoveAt(j);
                    }
                }
            }
        }
    }

    public void SaveToFile(BinaryWriter writer)
    {
        if (writer != null)
        {
            int num_entries = GetNumEntries();
            writer.Write(num_entries);
            for (int i = 0; i < num_entries; i++)
            {
                TEntry entry = GetEntry(i);
                writer.Write(entry.mName);
                writer.Write(entry.mScore);
            }
        }
    }

    /// <summary>
    /// Clears the board before reading, and loads through Insert, so entries that fail validation
    /// are dropped and order is rebuilt from the scores.
    /// </summary>
    public void LoadFromFile(BinaryReader reader)
    {
        if (reader != null)
        {
            mEntries.Clear();
            int num_entries = reader.ReadInt32();
            for (int i = 0; i < num_entries; i++)
            {
                TEntry entry = new TEntry();
                entry.mName = reader.ReadString();
                entry.mScore = reader.ReadInt32();
                Insert(entry);
            }
        }
    }

    /// <summary>
    /// Builds a string with all the entries in the list.
    /// </summary>
    /// <param name="firstEntry">Index of the first entry to add to the string</param>
    /// <param name="lastEntry">Index of the last entry to add to the string</param>
    /// <param name="scoreAsTime">If true then scores are formatted as minutes:seconds.milleseconds, otherwise as an integer.</param>
    /// <returns>The resulting string.</returns>
    public string BuildString(int firstEntry, int lastEntry, bool scoreAsTime)
    {
        // The range is inclusive and ranks are shown from 1; a null or empty board yields an empty
        // string.
        string result = "";
        int num_entries = mEntries.Size();
        if (num_entries > 0)
        {
            for (int i = 0; i < num_entries; i++)
            {
                if ((i >= firstEntry)  &&  (i <= lastEntry))
                {
                    TEntry entry = GetEntry(i);
                    if (scoreAsTime)
                    {
                        int minutes, seconds, milliseconds;
                        TTime time = new TTime(entry.mScore);
                        time.GetAsStopWatch(out minutes, out seconds, out milliseconds);
                        result += String.Format("{0,2:D}  {1,-18}  {2:D2}:{3:D2}.{4:D3}\n", i + 1, entry.mName, minutes, seconds, milliseconds);
                    }
                    else
                    {
                        // Rank takes two columns, the name is left-aligned in eighteen, and the
                        // score is right-aligned in four, each line ending in a newline.
                        result += String.Format("{0,2:D}  {1,-18}  {2,4:D}\n", i + 1, entry.mName, entry.mScore);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Index is written only when a match is found, and then holds the first matching position;
    /// otherwise it keeps the caller's value and false is returned.
    /// </summary>
    public bool FindEntry(string name, ref int index)
    {
        bool found = false;
        int num_entries = mEntries.Size();
        if (!String.IsNullOrEmpty(name)  &&  (num_entries > 0))
        {
            for (int i = 0; (i < num_entries)  &&  !found; i++)
            {
                found = mEntries.Get(i).mName.Equals(name);
                if (found) index = i;
            }
        }
        return found;
    }

    /// <summary>
    /// XOR makes the result independent of entry order, and two identical entries cancel each other
    /// out.
    /// </summary>
    public int ComputeChecksum()
    {
        int checksum = 0;
        int num_entries = GetNumEntries();
        for (int i = 0; i < num_entries; i++)
        {
            checksum ^= ComputeEntryChecksum(GetEntry(i));
        }
        return checksum;
    }

    /// <summary>
    /// XORs the character codes of the name with the score; for name "AB" and score 5 this gives 65
    /// ^ 66 = 3, then 3 ^ 5 = 6. An empty name gives 0 whatever the score.
    /// </summary>
    private int ComputeEntryChecksum(TEntry entry)
    {
        int checksum = 0;
        if (!String.IsNullOrEmpty(entry.mName))
        {
            for (int i = 0, h = entry.mName.Length; i < h; i++)
            {
                checksum ^= (int) entry.mName[i];
            }
            checksum ^= entry.mScore;
        }
        return checksum;
    }

    public struct TEntry
    {
        public TEntry(string name, int score)
        {
            mName = name;
            mScore = score;
        }

        public string mName;
        public int mScore;
    }

    private int mId;
    /// <summary>
    /// True means lower scores rank first.
    /// </summary>
    private bool mAscendingOrder;
    private int mMinScore;
    private int mMaxScore;
    private int mMaxEntries;
    private CArray<TEntry> mEntries;
}
