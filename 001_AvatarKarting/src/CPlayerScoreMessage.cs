/*
 * Network message that carries one player's score as a single int, written after the base message
 * fields.
 */
using Framework.Online;

public class CPlayerScoreMessage : CMessage
{
    private int mScore;

    public CPlayerScoreMessage() : base(TCode.PLAYER_SCORE, true, true, true)
    {
    }
    public CPlayerScoreMessage(int score) : base(TCode.PLAYER_SCORE, true, true, true)
    {
        mScore = score;
    }

    public override void Pack()
    {
        base.Pack();
        base.PackInt(mScore);
    }

    public override void Unpack()
    {
        base.Unpack();
        // Reads in the same order that Pack writes: base fields first, then the score.
        mScore = base.UnpackInt();
    }

    public int GetScore()
    {
        return mScore;
    }
}
