/*
 * Tests the graphics layer. The two rendering tests each run in a child process of their own
 * through GameProcess.Run. CGfxGame sets up three scenes the way the game does, renders every
 * frame through CEngine and keeps a copy of the back buffer. The script steps run inside that
 * game: they sample a background pixel before anything is created, add sprites, models and a
 * render-target preview, yield frames so the engine draws them, and then compare pixels. The
 * PolyGrid test needs no game and checks the triangle lookup and the height lookup on a hand-built
 * mesh.
 */
using System.Collections;
using System.Reflection;
using Framework;
using Framework.Gfx;
using Framework.Logic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

public class GfxTests
{
    const string TestModel = "cars\\models\\kart";

    /// <summary>
    /// Starts the graphics engine the way Game1.Initialize and InitScenes do. Draw renders
    /// through the engine and keeps the back buffer of the last frame; each update is followed by
    /// a draw.
    /// </summary>
    class CGfxGame : Game
    {
        /// <summary>
        /// Replaced on every Draw by the back buffer of that frame. It stays null until the first
        /// draw, so the steps yield frames before they call Pixel.
        /// </summary>
        public Color[] mPixels;

        public CGfxGame()
        {
            GraphicsDeviceManager graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;
            // With a variable time step each tick does one update and one draw, so the frame
            // counts that CScript waits on are frames that were actually drawn.
            IsFixedTimeStep = false;
            Content.RootDirectory = "Content";
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Makes three scenes: 0 and 1 get off-screen targets below, and 2 is the scene whose
            // output the tests read back, at the full 1280 width.
            CEngine.Init(GraphicsDevice, Content, 3);

            // Scene 0 clears to opaque black and scene 1 to fully transparent black. Both use
            // float targets with a depth buffer, and anti-aliasing is on only when CPlatform
            // reports an Xbox.
            CScene.TRenderTargetParams params1;
            params1.mWidth = 450;
            params1.mHeight = 540;
            params1.mClearColor = new TColor(0.0f, 0.0f, 0.0f, 1f);
            params1.mType = CScene.ERenderTargetType.FLOAT;
            params1.mUseDepthBuffer = true;
            params1.mAntiAlias = CPlatform.IsXbox();
            CEngine.GetScene(0).SetRenderTarget(params1);
            CScene.TRenderTargetParams params2;
            params2.mWidth = 1024;
            params2.mHeight = 128;
            params2.mClearColor = new TColor(0f, 0f, 0f, 0f);
            params2.mType = CScene.ERenderTargetType.FLOAT;
            params2.mUseDepthBuffer = true;
            params2.mAntiAlias = CPlatform.IsXbox();
            CEngine.GetScene(1).SetRenderTarget(params2);
            // Only scene 2 is enabled here; the first test turns scene 0 on itself when it needs
            // the preview.
            CEngine.GetScene(2).Enable(true);
            // Text is drawn at the GUI's scale.
            Framework.Input.CReader.Init();
            Framework.Gui.CWindowManager.Init(1280, 720, "menu_select", "menu_enter");
        }

        /// <summary>
        /// The array must hold exactly the 1280×720 back buffer set in the constructor; changing
        /// that size also means changing this array and Pixel.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            CEngine.Render(new TTime(gameTime.ElapsedGameTime));
            mPixels = new Color[1280 * 720];
            GraphicsDevice.GetBackBufferData(mPixels);
            base.Draw(gameTime);
        }

        /// <summary>
        /// Row-major lookup: pixel (640, 420) is element 640 + 420 × 1280 = 538240.
        /// </summary>
        public Color Pixel(int x, int y) { return mPixels[x + y * 1280]; }
    }

    /// <summary>
    /// A target-mode camera placed 5 units out on z and 1 up, aimed at a point 0.5 up. The pixel
    /// checks expect the kart to cover the middle of each view this camera sees.
    /// </summary>
    static CCamera LookAtKart(CScene scene)
    {
        CCamera camera = scene.CreateCamera(0, CCamera.EMode.TARGET, 0.5f, 100.0f, 45.0f);
        camera.SetPosition(new TVector3(0, 1, 5));
        camera.SetTarget(new TVector3(0, 0.5f, 0));
        return camera;
    }

    [Fact]
    public void RenderTargetScenesGetTargetsAndTheMainSceneDrawsATextSpriteAndAModel()
    {
        GameProcess.Run(() =>
        {
            CGfxGame game = new CGfxGame();
            CScript.Play(game, Steps(game));
        });
    }

    /// <summary>
    /// The asserts before the first yield run in the first Update, after Initialize has set the
    /// render targets.
    /// </summary>
    static IEnumerable Steps(CGfxGame game)
    {
        Assert.Equal(450, CEngine.GetScene(0).GetRenderTargetWidth());
        Assert.Equal(128, CEngine.GetScene(1).GetRenderTargetHeight());
        CScene scene = CEngine.GetScene(2);
        Assert.Equal(1280, scene.GetRenderTargetWidth());
        // Two frames with nothing created yet, so the sampled pixel is the bare clear colour where
        // the kart will later appear.
        yield return 2;
        Color background = game.Pixel(640, 420);

        CSprite text = scene.CreateTextSprite("fonts\\gui", "WWWWWWWW", false);
        text.SetPosition(20, 20, 0);
        LookAtKart(scene);
        CModel model = scene.CreateModel(TestModel);
        // Scene 0 draws the kart into its target, which a sprite of scene 2 shows (the car
        // preview's way).
        CScene preview = CEngine.GetScene(0);
        preview.Enable(true);
        LookAtKart(preview);
        preview.CreateModel(TestModel);
        // The preview target is 450×540, so this sprite covers x 800–1249 and y 100–639 on screen.
        CSprite window = scene.CreateSprite(null);
        window.SetTexture(preview.GetRenderTarget());
        window.SetPosition(800, 100, 0);
        yield return 2;

        // Checks the kart in the main view, then the centre of the preview sprite (1025, 400). The
        // preview's corner (805, 105) shows scene 0's clear colour, which must equal the main
        // background.
        Assert.NotEqual(background, game.Pixel(640, 420));
        Assert.NotEqual(background, game.Pixel(800 + 225, 100 + 300));
        Assert.Equal(background, game.Pixel(800 + 5, 100 + 5));
        // Any pixel in row 30, x 20 to 119, that differs from the background means the text was
        // drawn.
        bool textDrawn = false;
        for (int x = 20; x < 120; ++x)
            textDrawn |= game.Pixel(x, 30) != background;
        Assert.True(textDrawn);

        // Turned and drawn at half size, the sprite stays in its rectangle: the kart in its middle.
        CSprite turned = scene.CreateSprite(null);
        turned.SetTexture(preview.GetRenderTarget());
        turned.SetPosition(100, 100, 0);
        turned.SetDestWidth(225);
        turned.SetDestHeight(270);
        turned.SetSpriteRotation(new TAngle(180f));
        yield return 2;
        // At half size the sprite spans 225×270 from (100, 100), so its centre is (212, 235); the
        // check looks 15 pixels above it, at (212, 220).
        Assert.NotEqual(background, game.Pixel(100 + 112, 100 + 135 - 15));

        // The cars' smoke, 30 a second, comes out at 60 frames a second too; released, its
        // buffer goes with it.
        CDatabaseManager.Init(null);
        CParticleEmitter.TParams smoke = new CParticleEmitter.TParams();
        CDatabaseManager.GetParticleEmitterDB().GetRecord("Smoke").CopyToEmitterParams(ref smoke);
        smoke.mSceneId = 2;
        // The emitter has room for 300 particles, far more than one second of smoke needs.
        CParticleEmitter emitter = new CParticleEmitter(300, smoke);
        emitter.Enable(true);
        // 60 updates of 16 come to about 0.96 s. At 30 a second that is roughly 29 billboards, and
        // the range allows one more or several fewer.
        for (int i = 0; i < 60; i++) emitter.Update(new TTime(16));
        // These private fields are read by reflection, so renaming them breaks this test only when
        // it runs.
        CBillboardBatch batch = (CBillboardBatch)typeof(CParticleEmitter).GetField("mBatch", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(emitter);
        Assert.InRange(batch.GetActiveBillboards(), 27, 30);
        VertexBuffer buffer = (VertexBuffer)typeof(CBillboardBatch).GetField("mVertexBuffer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(batch);
        // The buffer is fetched before Release so the check is made on the very object the batch
        // held.
        emitter.Release();
        Assert.True(buffer.IsDisposed);

        // Destroyed, they leave the frame.
        scene.DestroyModel(ref model);
        // DestroyModel and DestroySprite take the reference by ref and clear it, as the null check
        // on model shows.
        scene.DestroySprite(ref text);
        Assert.Null(model);
        yield return 2;
        Assert.Equal(background, game.Pixel(640, 420));
        Assert.Equal(background, game.Pixel(24, 30));
    }

    [Fact]
    public void AMissingEffectLeavesTheMeshShaderAndTheModelCarriesItsOwnShaders()
    {
        GameProcess.Run(() =>
        {
            CGfxGame game = new CGfxGame();
            CScript.Play(game, ShaderSteps());
        });
    }

    /// <summary>
    /// Model1 and model2 load the same asset, which lets the test see whether their materials are
    /// shared.
    /// </summary>
    static IEnumerable ShaderSteps()
    {
        CScene scene = CEngine.GetScene(2);
        CModel model1 = scene.CreateModel(TestModel);
        CModel model2 = scene.CreateModel(TestModel);
        CMesh mesh = model1.GetMesh("mesh_body");
        Assert.Null(model1.GetMesh("mesh_wings"));
        CShader shader = mesh.GetShader(0);

        // The effect named here doesn't load (CreateShader returns null for it), so the mesh must
        // keep the shader it had.
        mesh.SetShader("shaders\\Car", "Reflection");
        Assert.Same(shader, mesh.GetShader(0));
        Assert.Null(CEngine.CreateShader("shaders\\Car"));

        // A colour given to one car does not paint the other.
        float blue = model2.GetMesh("mesh_body").GetShader(0).GetMaterialColor().GetBlue();
        mesh.ReplaceMainColor(new TColor(1, 0, 0));
        // The new main colour is pure red, so its blue part is 0. The other car's blue, read
        // before the change, must stay the same.
        Assert.Equal(0f, mesh.GetShader(0).GetMaterialColor().GetBlue());
        Assert.Equal(blue, model2.GetMesh("mesh_body").GetShader(0).GetMaterialColor().GetBlue());
        // The method is still an iterator so that it runs inside the first Update with the engine
        // started; the script then ends at once and the game exits.
        yield break;
    }

    [Fact]
    public void PolyGridFindsTheTriangleUnderAPointAndItsHeight()
    {
        // Two triangles over the square (0..2, 0..2), rising from y=0 at z=0 to y=1 at z=2.
        VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[6];
        vertices[0].Position = new Vector3(0, 0, 0);
        vertices[1].Position = new Vector3(2, 0, 0);
        vertices[2].Position = new Vector3(0, 1, 2);
        vertices[3].Position = new Vector3(2, 1, 2);
        // Only the first 6 indices are counted (the count passed is 6): triangle 0 is (0, 1, 2)
        // and triangle 1 is (1, 3, 2).
        short[] indices = { 0, 1, 2, 1, 3, 2, 0, 0, 0 };
        CPolyGrid grid = CPolyGrid.Create(vertices, 4, indices, 6, 1.0f);

        Assert.Equal(2, grid.GetNumTriangles());
        int triangle = -1;
        // The 2D point is (x, z). Triangle 0 covers x + z ≤ 2, and 1.8 + 1.8 = 3.6 falls outside
        // it, so triangle 1 is found.
        Assert.True(grid.PointInsideTriangle(new TVector2(1.8f, 1.8f), ref triangle));
        Assert.Equal(1, triangle);
        float height = -1;
        // On this slope y = z / 2, so at z = 1.0 the height is 0.5, to three decimals.
        Assert.True(grid.GetHeightAtPoint(new TVector2(0.5f, 1.0f), ref height));
        Assert.Equal(0.5f, height, 3);
        // Outside the road the height is left alone.
        height = -1;
        Assert.False(grid.GetHeightAtPoint(new TVector2(3.0f, 1.0f), ref height));
        Assert.Equal(-1f, height);
    }
}
