// Stand-in for XNA 3.1's Microsoft.Xna.Framework.GamerServices.GamerPrivilegeException, which
// NetworkSession throws for an Xbox LIVE session type when no signed-in gamer is on LIVE with the
// privilege to play online.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerPrivilegeException : Exception
    {
        public GamerPrivilegeException() : base("The gamer is not signed in to Xbox LIVE or may not play online.")
        {
        }
    }
}
