/*
 * Implements IMessageFactory by creating a plain CMessage with the given code and delivery flags.
 */
namespace Framework.Online
{
    class CDefaultMessageFactory : IMessageFactory
    {
        public CMessage CreateMessage(int code, bool reliable, bool inOrder, bool dispatchToSender)
        {
            return new CMessage(code, reliable, inOrder, dispatchToSender);
        }
    }
}
