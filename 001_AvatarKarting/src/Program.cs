using System;
using Microsoft.Xna.Framework;
using AvatarKarting;

/// <summary>
/// The main class.
/// </summary>
static class Program
{
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main(string[] args)
    {
        // The crash screen below is a second game: SDL unloads the GL library with the first game's
        // window, while MonoGame keeps the addresses of a few GL functions from it, so the library
        // is held for the whole run.
        System.Runtime.InteropServices.NativeLibrary.TryLoad("libGL.so.1", out _);

        // With a debugger attached, exceptions are left uncaught so they break in the debugger.
        if( System.Diagnostics.Debugger.IsAttached)
        {
            using (Game1 game = new Game1())
            {
                game.Run();
            }
        }
        else
        {
            try
            {
                using (Game1 game = new Game1())
                {
                    game.Run();
                }
            }
            catch (System.Exception e)
            {
                // The physics engine is stopped first so the crash screen can run a second game
                // loop.
                Framework.Phys.CEngine.End();
                
                // Get current player index to be used by the exception handling game
                Framework.Input.CReader readerP1 = Framework.Input.CReader.First();
                // Falls back to player one when no reader exists.
                Microsoft.Xna.Framework.PlayerIndex index = (readerP1 != null) ? readerP1.GetCurrentPlayerIndex() : PlayerIndex.One;

                using (CExceptionHandler game = new CExceptionHandler(e, index))
                {
                    game.Run();
                }
            }
     	}
    }
}
