using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx {

	/// <summary>
	/// Static graphics engine: owns the device, the content manager and the scenes. Init must run
	/// before any other call. Render draws the enabled scenes that have a render target into it,
	/// then the others onto the back buffer in scene order, their sprites last.
	/// </summary>
	public static class CEngine {

		/// <summary>
		/// Extra drawing into a scene's sprite batch, after the scene's own sprites.
		/// </summary>
		public delegate void DrawSpriteCallback(SpriteBatch batch);

		// Scene ids under the names the callers use; all of them are values of ESceneId.

		public static class ELayer {
			public const int GAME = 2;		// ESceneId.MAIN
		}

		public static class EScene {
			public const int WINDOWS = 2;	// ESceneId.MAIN
		}

		public static class ESceneID {
			public const int SCREEN = 2;	// ESceneId.SCREEN
		}

		/// <summary>
		/// Music ids for CMusicPlayer.Play, the values of EMusic.
		/// </summary>
		public static class ESong {
			public const int MENU = 0;		// EMusic.MENU
		}

		static GraphicsDevice mDevice = null;
		static ContentManager mContent = null;
		static CArray<CScene> mScenes = null;
		static CDictionary<string, CShader> mShaders = null;
		static bool mAlphaTest = false;
		static RasterizerState mNoCulling = null;
		static int mFrameCount = 0;
		static TTime mFrameTime = new TTime();
		static int mFramesToSkip = 0;

		/// <summary>
		/// The back buffer size comes from the game's preferred size; the scenes need a depth
		/// buffer with stencil (shadows draw each pixel once through it).
		/// </summary>
		public static void SelectVideoMode(PresentationParameters pp, GraphicsAdapter adapter) {
			pp.DepthStencilFormat = DepthFormat.Depth24Stencil8;
		}

		public static void Init(GraphicsDevice device, ContentManager content, int sceneCount) {
			mDevice = device;
			mContent = content;
			mShaders = new CDictionary<string, CShader>();
			mAlphaTest = false;
			mNoCulling = new RasterizerState();
			mNoCulling.CullMode = CullMode.None;
			mScenes = new CArray<CScene>();
			for(int i = 0; i < sceneCount; ++i) {
				mScenes.Add(new CScene());
			}
			ResetFrameRateCounter();
		}

		public static GraphicsDevice GetDevice() { return mDevice; }
		public static ContentManager GetContent() { return mContent; }
		public static CScene GetScene(int id) { return mScenes.Get(id); }

		public static bool GetFullScreen() { return mDevice.PresentationParameters.IsFullScreen; }
		public static int GetScreenWidth() { return mDevice.PresentationParameters.BackBufferWidth; }
		public static int GetScreenHeight() { return mDevice.PresentationParameters.BackBufferHeight; }
		public static float GetAspectRatio() { return (float)GetScreenWidth() / GetScreenHeight(); }

		/// <summary>
		/// Scenes with a render target are drawn first, so the others can show those targets as
		/// textures in the same frame.
		/// </summary>
		public static void Render(TTime elapsed) {
			CountFrame(elapsed);
			for(int i = 0; i < mScenes.Size(); ++i) {
				CScene scene = mScenes.Get(i);
				if(scene.IsEnabled() && scene.GetRenderTarget() != null) {
					scene.RenderToTarget();
				}
			}
			mDevice.SetRenderTarget(null);
			mDevice.Clear(Color.Black);
			for(int i = 0; i < mScenes.Size(); ++i) {
				CScene scene = mScenes.Get(i);
				if(scene.IsEnabled() && scene.GetRenderTarget() == null) {
					scene.Render3d();
				}
			}
			// The sprites of every back-buffer scene go over all of their 3D.
			for(int i = 0; i < mScenes.Size(); ++i) {
				CScene scene = mScenes.Get(i);
				if(scene.IsEnabled() && scene.GetRenderTarget() == null) {
					scene.Render2d();
				}
			}
		}

		/// <summary>
		/// Null or empty names give no texture.
		/// </summary>
		public static Texture2D LoadTexture(string name) {
			if(string.IsNullOrEmpty(name)) {
				return null;
			}
			return mContent.Load<Texture2D>(name);
		}

		/// <summary>
		/// One shared shader per effect name, which meshes clone. A name with no effect in the
		/// content gives null (and is remembered, so it is looked up once).
		/// </summary>
		public static CShader CreateShader(string name) {
			CShader shader = null;
			if(!string.IsNullOrEmpty(name) && !mShaders.Get(name, out shader)) {
				try {
					shader = CShader.Create(mContent.Load<Effect>(name));
				}
				catch(ContentLoadException) {
					shader = null;
				}
				mShaders.Add(name, shader);
			}
			return shader;
		}

		/// <summary>
		/// Culling removes counter-clockwise faces, the back faces of XNA models.
		/// </summary>
		public static void EnableBackFaceCulling(bool enable) {
			mDevice.RasterizerState = enable ? RasterizerState.CullCounterClockwise : mNoCulling;
		}

		/// <summary>
		/// MonoGame has no alpha test state; shaders drawn while it is on blend their
		/// transparent texels away instead (see CShader.BeginDraw).
		/// </summary>
		public static void EnableAlphaTest(bool enable) { mAlphaTest = enable; }
		internal static bool IsAlphaTestEnabled() { return mAlphaTest; }

		// frame-rate counter

		/// <summary>
		/// Starts a new average, e.g. after loading, so the load does not count.
		/// </summary>
		public static void ResetFrameRateCounter() {
			mFrameCount = 0;
			mFrameTime = new TTime();
		}

		/// <summary>
		/// Leaves the next frames out of the average, e.g. the ones that unload a race.
		/// </summary>
		public static void DisableFrameRateCounter(int frames) {
			mFramesToSkip = frames;
		}

		static void CountFrame(TTime elapsed) {
			if(mFramesToSkip > 0) {
				--mFramesToSkip;
			}
			else {
				++mFrameCount;
				mFrameTime += elapsed;
			}
		}

		internal static float GetFrameRate() {
			return mFrameTime.IsPositive() ? mFrameCount / mFrameTime.ToFloatSeconds() : 0.0f;
		}
	}

}
