using Microsoft.Xna.Framework;

namespace Framework.Input
{
    // The index of a controller, interchangeable with XNA's PlayerIndex
    public struct CPlayerIndex
    {
        PlayerIndex mIndex;

        public static implicit operator CPlayerIndex(PlayerIndex index)
        {
            CPlayerIndex playerIndex;
            playerIndex.mIndex = index;
            return playerIndex;
        }

        public static implicit operator PlayerIndex(CPlayerIndex playerIndex)
        {
            return playerIndex.mIndex;
        }
    }
}
