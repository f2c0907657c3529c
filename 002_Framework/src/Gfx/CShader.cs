using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx {

	/// <summary>
	/// A mesh's material: an effect (given by the subclass) plus the lights, fog and render states
	/// set here. They are kept as parameters, so CopyParameters can carry them to another shader,
	/// and given to the effect and the device in BeginDraw; EndDraw puts the device back.
	/// </summary>
	public abstract class CShader {

		const int NUM_LIGHTS = 3;

		// parameters
		TVector3[] mLightDir;
		TColor[] mLightColor;
		TColor?[] mLightSpecular;
		TColor? mAmbientColor;
		float mShininess;
		float mSpecularPower;
		bool? mFogEnabled;
		TColor? mFogColor;
		float mFogDistance;
		bool mAlphaTest;
		bool mAlphaBlend;
		bool mAdditiveAlpha;
		bool mDepthTest;
		bool mDepthWrite;
		bool mStencil;

		// Stencil lets a blended decal cover each pixel once: a pixel already drawn fails the test.
		static DepthStencilState[] mDepthStates = new DepthStencilState[8];

		protected CShader() {
			mLightDir = new TVector3[NUM_LIGHTS];
			mLightColor = new TColor[NUM_LIGHTS];
			mLightSpecular = new TColor?[NUM_LIGHTS];
			mAmbientColor = null;
			mShininess = -1.0f;
			mSpecularPower = -1.0f;
			mFogEnabled = null;
			mFogColor = null;
			mFogDistance = -1.0f;
			mAlphaTest = false;
			mAlphaBlend = false;
			mAdditiveAlpha = false;
			mDepthTest = true;
			mDepthWrite = true;
			mStencil = false;
		}

		/// <summary>
		/// The shader for an effect: every effect this build can load is a BasicEffect (models
		/// come with them).
		/// </summary>
		internal static CShader Create(Effect effect) {
			return new CDefaultShader((BasicEffect)effect);
		}

		/// <summary>
		/// A shader of its own over a copy of the effect, with the same parameters.
		/// </summary>
		internal CShader Clone() {
			CShader shader = Create(GetEffect().Clone());
			CopyParameters(this, shader);
			return shader;
		}

		internal static void CopyParameters(CShader from, CShader to) {
			to.mLightDir = (TVector3[])from.mLightDir.Clone();
			to.mLightColor = (TColor[])from.mLightColor.Clone();
			to.mLightSpecular = (TColor?[])from.mLightSpecular.Clone();
			to.mAmbientColor = from.mAmbientColor;
			to.mShininess = from.mShininess;
			to.mSpecularPower = from.mSpecularPower;
			to.mFogEnabled = from.mFogEnabled;
			to.mFogColor = from.mFogColor;
			to.mFogDistance = from.mFogDistance;
			to.mAlphaTest = from.mAlphaTest;
			to.mAlphaBlend = from.mAlphaBlend;
			to.mAdditiveAlpha = from.mAdditiveAlpha;
			to.mDepthTest = from.mDepthTest;
			to.mDepthWrite = from.mDepthWrite;
			to.mStencil = from.mStencil;
		}

		/// <summary>
		/// A name the effect has no technique for leaves the current one.
		/// </summary>
		internal void SelectTechnique(string name) {
			EffectTechnique technique = GetEffect().Techniques[name];
			if(technique != null) {
				GetEffect().CurrentTechnique = technique;
			}
		}

		// overridables

		internal abstract Effect GetEffect();
		public abstract bool HasTransparency();
		internal abstract bool HasSpecular();
		internal abstract void SetMatrices(CSceneNode node, CCamera cam);
		internal abstract void EnableLighting(bool enable, bool perPixel);
		internal abstract void EnableVertexColor(bool enable);
		public abstract TColor GetMaterialColor();
		internal abstract TColor GetSpecularColor();
		public abstract void SetDiffuseTexture(int index, string textureName);
		internal abstract void SetDiffuseTexture(int index, Texture2D tex);
		internal abstract Texture2D GetDiffuseTexture(int index);

		/// <summary>
		/// Alpha test has no device state in MonoGame: transparent texels are blended away instead.
		/// </summary>
		internal virtual void BeginDraw() {
			GraphicsDevice device = CEngine.GetDevice();
			if(mAdditiveAlpha) {
				device.BlendState = BlendState.Additive;
			}
			else if(mAlphaBlend || mAlphaTest || CEngine.IsAlphaTestEnabled()) {
				device.BlendState = BlendState.NonPremultiplied;
			}
			device.DepthStencilState = GetDepthState(mDepthTest, mDepthWrite, mStencil);
			ApplyParameters();
		}

		internal virtual void EndDraw() {
			GraphicsDevice device = CEngine.GetDevice();
			device.BlendState = BlendState.Opaque;
			device.DepthStencilState = DepthStencilState.Default;
		}

		static DepthStencilState GetDepthState(bool test, bool write, bool stencil) {
			int index = (test ? 1 : 0) + (write ? 2 : 0) + (stencil ? 4 : 0);
			if(mDepthStates[index] == null) {
				DepthStencilState state = new DepthStencilState();
				state.DepthBufferEnable = test;
				state.DepthBufferWriteEnable = write;
				state.StencilEnable = stencil;
				state.StencilFunction = CompareFunction.Equal;
				state.StencilPass = StencilOperation.Increment;
				state.ReferenceStencil = 0;
				mDepthStates[index] = state;
			}
			return mDepthStates[index];
		}

		/// <summary>
		/// Lights and fog go through XNA's effect interfaces; what was never set is left as the
		/// effect has it. The shaders take a light's direction towards the light, XNA's lights
		/// the way the light travels.
		/// </summary>
		void ApplyParameters() {
			IEffectLights lights = GetEffect() as IEffectLights;
			if(lights != null) {
				DirectionalLight[] xnaLights = { lights.DirectionalLight0, lights.DirectionalLight1, lights.DirectionalLight2 };
				for(int i = 0; i < NUM_LIGHTS; ++i) {
					if(!mLightDir[i].IsZero()) {
						xnaLights[i].Direction = -mLightDir[i].GetNormalized().ToXnaVector3();
						xnaLights[i].DiffuseColor = mLightColor[i].ToXnaColor().ToVector3();
						TColor specular = mLightSpecular[i].HasValue ? mLightSpecular[i].Value : mLightColor[i];
						xnaLights[i].SpecularColor = (specular * (mShininess >= 0.0f ? mShininess : 1.0f)).ToXnaColor().ToVector3();
						xnaLights[i].Enabled = true;
					}
				}
				if(mAmbientColor.HasValue) {
					lights.AmbientLightColor = mAmbientColor.Value.ToXnaColor().ToVector3();
				}
			}
			if(mSpecularPower >= 0.0f && GetEffect().Parameters["SpecularPower"] != null) {
				GetEffect().Parameters["SpecularPower"].SetValue(mSpecularPower);
			}
			IEffectFog fog = GetEffect() as IEffectFog;
			if(fog != null) {
				if(mFogEnabled.HasValue) {
					fog.FogEnabled = mFogEnabled.Value;
				}
				if(mFogColor.HasValue) {
					fog.FogColor = mFogColor.Value.ToXnaColor().ToVector3();
				}
				if(mFogDistance > 0.0f) {
					fog.FogStart = 0.0f;
					fog.FogEnd = mFogDistance;
				}
			}
		}

		// parameters

		/// <summary>
		/// Lights 0 to 2; dir points towards the light.
		/// </summary>
		public void SetLight(int index, TVector3 dir, TColor color) {
			mLightDir[index] = dir;
			mLightColor[index] = color;
		}

		public void SetAmbientColor(TColor color) { mAmbientColor = color; }
		public void SetSpecularColor(int index, TColor color) { mLightSpecular[index] = color; }
		/// <summary>
		/// Strength of the highlights; -1 keeps the default.
		/// </summary>
		public void SetShininess(float shininess) { mShininess = shininess; }
		/// <summary>
		/// Sharpness of the highlights; -1 keeps the default.
		/// </summary>
		public void SetSpecularPower(float power) { mSpecularPower = power; }
		public void SetFogEnabled(bool enable) { mFogEnabled = enable; }
		public void SetFogColor(TColor color) { mFogColor = color; }
		/// <summary>
		/// Where the fog is full; -1 keeps the default.
		/// </summary>
		public void SetFogDistance(float distance) { mFogDistance = distance; }

		public void EnableAlphaTest(bool enable) { mAlphaTest = enable; }
		public void EnableAlphaBlend(bool enable) { mAlphaBlend = enable; }
		public void EnableAdditiveAlpha(bool enable) { mAdditiveAlpha = enable; }
		public void EnableDepthTest(bool enable) { mDepthTest = enable; }
		public void EnableDepthWrite(bool enable) { mDepthWrite = enable; }
		public void EnableStencil(bool enable) { mStencil = enable; }

		// Parameters of the game's own effects (reflection, normal maps, texture-coordinate
		// transforms, bloom, particles). BasicEffect has nothing they could set, and no other
		// effect can be built for this platform, so they set nothing.

		public void SetReflectivity(float reflectivity) {}
		public void SetEnvironmentMap(string textureName) {}
		public void SetNormalMap(int index, string textureName) {}
		public void SetTexCoordScale(float scale) {}
		public void SetTexCoordRepeat(float repeatX, float repeatZ) {}
		public void SetTexCoordScroll(int index, float scroll) {}
		public void SetBloomIntensity(float intensity) {}
		public void SetCurrentTime(float time) {}
		public void SetGravity(float gravity) {}
		public void SetParticleScale(float scale) {}
		public void SetParticleDuration(float duration) {}
	}

}
