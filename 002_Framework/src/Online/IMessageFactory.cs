/*
 * Contract that builds a CMessage from a code and delivery flags.
 */
namespace Framework.Online
{
    public interface IMessageFactory
    {
        CMessage CreateMessage(int code, bool reliable, bool inOrder, bool dispatchToSender);
    }
}
