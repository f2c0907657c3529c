/*
 * Callback contract that receives each CMessage along with a CPlayer.
 */
namespace Framework.Online
{
    public interface IMessageReceiver
    {
        void OnMessage(CMessage msg, CPlayer player);
    }
}
