// Stand-in for XNA 3.1's GamerServicesComponent and GamerServicesDispatcher in
// Microsoft.Xna.Framework.GamerServices (MonoGame has no GamerServices namespace): starting them
// signs the one local offline profile in on the first pad, as the console does at power-on, and
// each update lets the Guide's open message box read the pads. The Guide draws its open message box
// over the game that is running (MonoGame names that game only internally, Game.Instance, read here
// by reflection) in that game's own font, Content/fonts/gui; a box left open by a game that has
// ended goes with that game.
using System;
using System.Reflection;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class GamerServicesDispatcher
    {
        private static PropertyInfo mRunningGame = typeof(Game).GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static);
        private static Game mGame;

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
            Game game = (Game)mRunningGame.GetValue(null);
            if (game != mGame)
            {
                // Another game runs now: a box the last one left open goes with it.
                Guide.CloseMessageBox();
                mGame = game;
                game.Components.Add(new GuideScreen(game));
            }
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

    /// <summary>
    /// Draws the open message box over everything else: the title, the text, then the buttons, the
    /// focused one on a light bar.
    /// </summary>
    internal class GuideScreen : DrawableGameComponent
    {
        private SpriteBatch mBatch;
        private SpriteFont mFont;
        private Texture2D mWhite;

        internal GuideScreen(Game game) : base(game)
        {
            DrawOrder = int.MaxValue;
        }

        /// <summary>
        /// What is loaded here goes with the game's device.
        /// </summary>
        protected override void LoadContent()
        {
            mFont = new ContentManager(Game.Services, "Content").Load<SpriteFont>("fonts\\gui");
            mBatch = new SpriteBatch(GraphicsDevice);
            mWhite = new Texture2D(GraphicsDevice, 1, 1);
            mWhite.SetData(new Color[] { Color.White });
        }

        public override void Draw(GameTime gameTime)
        {
            GuideMessageBox box = Guide.OpenMessageBox;
            if (box == null)
            {
                return;
            }

            int line = mFont.LineSpacing;
            Vector2 size = mFont.MeasureString(box.Title + "\n" + box.Text);
            foreach (string button in box.Buttons)
            {
                size.X = Math.Max(size.X, mFont.MeasureString(button).X);
            }
            size.Y += line * (box.Buttons.Length + 1);
            PresentationParameters pp = GraphicsDevice.PresentationParameters;
            GraphicsDevice.Viewport = new Viewport(0, 0, pp.BackBufferWidth, pp.BackBufferHeight);
            Rectangle panel = new Rectangle((int)(pp.BackBufferWidth - size.X) / 2, (int)(pp.BackBufferHeight - size.Y) / 2, (int)size.X, (int)size.Y);

            mBatch.Begin();
            mBatch.Draw(mWhite, new Rectangle(panel.X - line, panel.Y - line, panel.Width + 2 * line, panel.Height + 2 * line), new Color(40, 40, 48));
            mBatch.DrawString(mFont, box.Title, new Vector2(panel.X, panel.Y), Color.Gold);
            mBatch.DrawString(mFont, box.Text, new Vector2(panel.X, panel.Y + line), Color.White);
            for (int i = 0; i < box.Buttons.Length; i++)
            {
                Rectangle bar = new Rectangle(panel.X, panel.Bottom - line * (box.Buttons.Length - i), panel.Width, line);
                if (i == box.FocusButton)
                {
                    mBatch.Draw(mWhite, bar, Color.White);
                }
                mBatch.DrawString(mFont, box.Buttons[i], new Vector2(bar.X, bar.Y), (i == box.FocusButton) ? Color.Black : Color.White);
            }
            mBatch.End();
        }
    }
}
