using Framework;
using Framework.Online;
using AvatarKarting;

public class CMessageFactory : IMessageFactory
{
    /// <summary>
    /// Known codes get their typed message class; any other code falls back to a plain CMessage
    /// that keeps the reliability, ordering and sender flags.
    /// </summary>
    public CMessage CreateMessage( int code, bool reliable, bool inOrder, bool dispatchToSender )
    {
        switch ( code )
        {
            case 0:
                return new CRaceSetupMessage();
            case 1:
                return new CCarSetupMessage();
            case 9:
                return new CCarPositionMessage();
            case 10:
                return new CCarInputMessage();
            case 11:
                return new CScoreBoardMessage();
            case 2:
                return new CPlayerScoreMessage();
        }

        return new CMessage( code, reliable, inOrder, dispatchToSender );
    }
}
