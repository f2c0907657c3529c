/*
 * Carries a scoreboard as a network message. One constructor copies each entry out of a
 * CScoreBoard. Pack writes the id, order flag and count, then a name and score per entry, and
 * Unpack reads them back in that same order, so the two must change together. GetScoreBoard
 * rebuilds a board on the receiving side by inserting the entries into a fresh CScoreBoard.
 */
using Framework;
using Framework.Online;

public class CScoreBoardMessage : CMessage
{
	/// <summary>
	/// Cap on the entry count accepted by Unpack, and the capacity of the board that GetScoreBoard
	/// builds.
	/// </summary>
	private const int kMaxEntries = 30;

	private int mScoreBoardId;
	private bool mAscendingOrder;
	private int mNumEntries;
	private CScoreBoard.TEntry[] mEntries;

	/// <summary>
	/// Empty message for receiving; Unpack fills it in.
	/// </summary>
	public CScoreBoardMessage() 
		: base(CMessageEngine.EType.eType_ScoreBoard, true, false, false)
	{
		mScoreBoardId = 0;
		mAscendingOrder = true;
		mNumEntries = 0;
		mEntries = null;
	}

	public CScoreBoardMessage(CScoreBoard board)
		: base(CMessageEngine.EType.eType_ScoreBoard, true, false, false)
	{
		mScoreBoardId = board.GetId();
		mAscendingOrder = board.GetAscendingOrder();
		mNumEntries = board.GetNumEntries();
		if (mNumEntries > 0)
		{
			mEntries = new CScoreBoard.TEntry[mNumEntries];
			for (int i = 0; i < mNumEntries; ++i)
			{
				mEntries[i] = board.GetEntry(i);
			}
		}
	}

	override public void Pack()
	{
		base.Pack();
	
		PackInt(mScoreBoardId);
		PackBool(mAscendingOrder);
		PackInt(mNumEntries);
		if (mNumEntries > 0 && mEntries != null)
		{
			for (int i = 0; i < mNumEntries; ++i)
			{
				PackString(mEntries[i].mName);
				PackInt(mEntries[i].mScore);
			}
		}
	}

	override public void Unpack()
	{
		base.Unpack();

		mScoreBoardId = UnpackInt();
		mAscendingOrder = UnpackBool();
		mNumEntries = UnpackInt();
		// A count above 30 read from the message is cut to 30; a count of zero or less allocates
		// no entries.
		if (mNumEntries > kMaxEntries)
			mNumEntries = kMaxEntries;
		if (mNumEntries > 0)
		{
			mEntries = new CScoreBoard.TEntry[mNumEntries];
			for (int i = 0; i < mNumEntries; ++i)
			{
				mEntries[i].mName = UnpackString();
				mEntries[i].mScore = UnpackInt();
			}
		}
	}

	public CScoreBoard GetScoreBoard()
	{
		// Ascending boards get the time limits from CRankings and descending boards the score
		// limits, so the order flag also decides which range the board is given.
		CScoreBoard board = new CScoreBoard(mScoreBoardId, mAscendingOrder, kMaxEntries, mAscendingOrder ? CRankings.mMinValidTimeMSec : CRankings.mMinValidScore, mAscendingOrder ? CRankings.mMaxValidTimeMSec : CRankings.mMaxValidScore);
		if (mNumEntries > 0 && mEntries != null)
		{
			for (int i = 0; i < mNumEntries; ++i)
			{
				board.Insert(mEntries[i]);
			}
		}
		return board;
	}
}
