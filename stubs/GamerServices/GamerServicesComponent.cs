// Stand-in for XNA 3.1's GamerServicesComponent and GamerServicesDispatcher in
// Microsoft.Xna.Framework.GamerServices (MonoGame has no GamerServices namespace): starting them
// signs the one local offline profile in on the first pad, as the console does at power-on, and
// each update lets the Guide's open message box read the pads.
namespace Microsoft.Xna.Framework.GamerServices
{
    public static class GamerServicesDispatcher
    {
        public static bool IsInitialized { get; private set; }

        internal static void Initialize()
        {
            if (!IsInitialized)
            {
                IsInitialized = true;
                SignedInGamer.SignIn(PlayerIndex.One);
            }
        }

        public static void Update()
        {
            Guide.Update();
        }
    }

    /// <summary>
    /// Starts the gamer services with the game and updates them every frame.
    /// </summary>
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game)
        {
        }

        public override void Initialize()
        {
            GamerServicesDispatcher.Initialize();
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            GamerServicesDispatcher.Update();
            base.Update(gameTime);
        }
    }
}
