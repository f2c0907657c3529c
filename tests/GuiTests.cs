/*
 * Tests the GUI and the audio engine, each in a child process. CGuiGame starts graphics, input and
 * the window manager as the game does. Each frame it runs its components (the script first), then
 * polls and dispatches the first pad reader, then updates the windows. The window test writes a
 * window description to a temporary file, loads and opens it, and drives it with a virtual pad.
 * The sound test sets OpenAL Soft up to write a wave file, has the child play sounds, and then
 * checks that the file holds non-silent samples.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using Framework;
using Framework.Gui;
using Framework.Input;
using Microsoft.Xna.Framework;
using Xunit;

public class GuiTests
{
    // Starts the engines as Game1.Initialize does, and runs input, windows and drawing each frame.
    class CGuiGame : Game
    {
        public CGuiGame()
        {
            // The manager is kept by the game itself as a service, so no field needs to hold it.
            new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            // One update a frame, as on the Xbox, so each frame polls a fresh pad state.
            IsFixedTimeStep = false;
        }

        protected override void Initialize()
        {
            base.Initialize();
            Framework.Gfx.CEngine.Init(GraphicsDevice, Content, 3);
            CReader.Init();
            // Both action groups are turned on, so pad input is dispatched to the windows.
            CReader.First().EnableGroup(TAction.EGroup.GENERAL, true);
            CReader.First().EnableGroup(TAction.EGroup.RACE, true);
            CWindowManager.Init(1280, 720, "menu_select", "menu_enter");
            // Window sounds are off, so menu moves need no audio.
            CWindowManager.EnableSounds(false);
            Framework.Gfx.CEngine.GetScene(2).Enable(true);
        }

        protected override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            CReader.First().Poll();
            CReader.First().Dispatch();
            CWindowManager.Update(new TTime(gameTime.ElapsedGameTime));
        }

        protected override void Draw(GameTime gameTime)
        {
            Framework.Gfx.CEngine.Render(new TTime(gameTime.ElapsedGameTime));
            base.Draw(gameTime);
        }
    }

    [Fact]
    public void LoadedWindowMovesFocusDownAcceptsOnAAndClosesOnB()
    {
        GameProcess.Run(() =>
        {
            string file = Path.GetTempFileName();
            // Attributes shared by both buttons: the same size, fonts, textures and X, with only Y
            // and the text set per button.
            string button = " Font=\"fonts\\gui\" Color=\"255,255,255\" SelectedColor=\"255,200,0\" Width=\"400\" Height=\"40\" X=\"100\""
                + " BackgroundTexture=\"gui\\textures\\button\" SelectedBackgroundTexture=\"gui\\textures\\button_selected\"";
            // CloseOnCancel lets B close the root window; the label isn't a button, so focus moves
            // only between First and Second.
            File.WriteAllText(file,
                "<Window Name=\"Test\" X=\"0\" Y=\"0\" Width=\"1280\" Height=\"720\" RenderOrder=\"10\" CloseOnCancel=\"true\" BackgroundTexture=\"gui\\textures\\panel\">" +
                "<Window Type=\"Label\" Name=\"Title\" X=\"100\" Y=\"20\" Width=\"400\" Height=\"40\" Font=\"fonts\\gui\" Text=\"Title\" Color=\"255,255,255\"/>" +
                "<Window Type=\"Button\" Name=\"First\" Y=\"100\" Text=\"First\"" + button + "/>" +
                "<Window Type=\"Button\" Name=\"Second\" Y=\"200\" Text=\"Second\"" + button + "/>" +
                "</Window>");
            string accepted = "";
            VirtualPad pad = null;
            CWindow window = null;
            IEnumerable Steps()
            {
                yield return 1;
                pad = new VirtualPad();
                // The window is loaded after one frame, from inside the running game.
                window = CWindowManager.LoadWindow(file, 2);
                CWindowManager.SetAcceptCallback("Test", "First", () => accepted += "First");
                CWindowManager.SetAcceptCallback("Test", "Second", () => accepted += "Second");
                CWindowManager.OpenWindow("Test");
                Assert.Equal(CWindow.EState.OPEN, window.GetState());
                yield return 10;
                // Focus starts on First, so one press down lands on Second, and A fires only
                // Second's callback. Accepting leaves the window open.
                yield return pad.Press(VirtualPad.DPAD_DOWN);
                yield return pad.Press(VirtualPad.A);
                Assert.Equal("Second", accepted);
                Assert.Equal(CWindow.EState.OPEN, window.GetState());
                yield return pad.Press(VirtualPad.B);
                Assert.Equal(CWindow.EState.CLOSED, window.GetState());
            }
            CScript.Play(new CGuiGame(), Steps());
        });
    }

    [Fact]
    public void SoundNamedInSoundsXmlPlaysThroughTheAudioEngine()
    {
        // OpenAL Soft in the game process mixes into a wave file, as the game's sound would reach
        // a speaker.
        string wav = Path.GetTempFileName();
        string conf = Path.GetTempFileName();
        File.WriteAllText(conf, "[general]\ndrivers = wave\n[wave]\nfile = " + wav + "\n");
        // Set in this process so that the child inherits it; GameProcess.Run writes its null
        // driver only when ALSOFT_DRIVERS is absent.
        Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "wave");
        Environment.SetEnvironmentVariable("ALSOFT_CONF", conf);
        try
        {
            PlaySounds();
        }
        finally
        {
            // Cleared again so later tests get the null audio driver.
            Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", null);
            Environment.SetEnvironmentVariable("ALSOFT_CONF", null);
        }
        byte[] data = File.ReadAllBytes(wav);
        // "data" starts the sample chunk of a WAV file. Adding 8 skips the four-byte tag and the
        // four-byte size field.
        int samples = data.AsSpan().IndexOf("data"u8) + 8;
        Assert.Contains(data.Skip(samples), b => b != 0);
    }

    /// <summary>
    /// Public and named, because the child process finds the method to run by its name; the
    /// environment setup in the test method therefore runs only in the parent.
    /// </summary>
    public void PlaySounds()
    {
        GameProcess.Run(() =>
        {
            // There's no Game here: a content manager with an empty service container is enough to
            // load the sounds.
            var content = new Microsoft.Xna.Framework.Content.ContentManager(new GameServiceContainer(), "Content");
            Framework.Audio.CEngine.Init(content, 2, 2.0f);
            Framework.Audio.CEngine.LoadSampleDictionary("Content\\sounds\\sounds.xml");
            Framework.Audio.CEngine.PlaySound("menu_enter");
            Framework.Audio.CSource crowd = Framework.Audio.CEngine.CreateSoundSource("crowd", Framework.Audio.CSource.EFilter.PULSE_MID, true);
            crowd.Play();
            // Half a second of playback gives the wave driver audio to write. The looping crowd
            // source must still report playing afterwards.
            Thread.Sleep(500);
            Assert.True(crowd.IsPlaying());
        });
    }
}
