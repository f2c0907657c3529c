/*
 * Turns an incoming message code into the game's message class so the online layer can read typed
 * data; unknown codes fall back to a plain CMessage carrying the given delivery flags.
 */
using Framework;
using Framework.Online;
using AvatarKarting;

public class CMessageFactory : IMessageFactory
{
    public CMessage CreateMessage( int code, bool reliable, bool inOrder, bool dispatchToSender )
    {
        switch ( code )
        {
            case (int)EMessage.RACE_SETUP:
                return new CRaceSetupMessage();
            case (int)EMessage.CAR_SETUP:
                return new CCarSetupMessage();
            case (int)EMessage.CAR_POSITION:
                return new CCarPositionMessage();
            case (int)EMessage.CAR_INPUT:
                return new CCarInputMessage();
            case (int)EMessage.SCOREBOARD:
                return new CScoreBoardMessage();
            case (int)EMessage.PLAYER_SCORE:
                return new CPlayerScoreMessage();
        }

        // Only this fallback receives the reliable, in-order and dispatch-to-sender flags; the
        // known types are built without them.
        return new CMessage( code, reliable, inOrder, dispatchToSender );
    }
}
