/*
 * Maps window type names to factory callbacks, so the window loader can build window kinds it has
 * no built-in code for.
 */
using Microsoft.Xna.Framework;

namespace Framework.Gui
{
    public class CWindowCreator
    {
        public delegate CWindow CreationCallback(string name, Rectangle rect, int renderOrder);

		internal CWindowCreator()
		{
            mDict = new CDictionary<string, CreationCallback>();
		}
		
		internal void AddCallback(string windowType, CreationCallback callback)
		{
			mDict.Add(windowType, callback);
		}

		internal CreationCallback GetCallback(string windowType)
		{
			CreationCallback callback = null;
            // An unknown type leaves the callback null, which the loader treats as a signal to
            // skip that element.
            mDict.Get(windowType, out callback);
            return callback;
        }

        private CDictionary<string, CreationCallback> mDict; 
    }
}
