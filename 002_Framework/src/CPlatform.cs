/*
 * Hard-codes the platform checks: IsXbox always answers true and IsPC always answers false.
 */
namespace Framework
{
	using Microsoft.Xna.Framework;

	public static class CPlatform
	{
        public static bool IsXbox()
        {
            return true;
        }

        public static bool IsPC()
        {
            return false;
        }

	}

}
