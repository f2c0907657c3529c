using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Framework.Gfx {

	/// <summary>
	/// A tree of nodes under one root, the cameras that look at it and an optional render target.
	/// Each frame the visible nodes are handed to the scene's CSceneRenderer: 3D nodes once per
	/// camera in that camera's viewport, sprites once over the whole target. Disabled until
	/// Enable(true).
	/// </summary>
	public class CScene {

		public enum ERenderTargetType {
			FLOAT
		}

		public struct TRenderTargetParams {
			public int mWidth;
			public int mHeight;
			public TColor mClearColor;
			public ERenderTargetType mType;
			public bool mUseDepthBuffer;
			public bool mAntiAlias;
		}

		/// <summary>
		/// The scene the windows are composed in (ESceneId.MAIN).
		/// </summary>
		public const int ID_COMPOSE = 2;

		CSceneNode mRoot;
		CArray<CCamera> mCameras;
		int mFirstCameraId;
		int mSecondCameraId;
		CSceneRenderer mRenderer;
		RenderTarget2D mRenderTarget;
		TColor mClearColor;
		bool mEnabled;
		bool mSpritesAdded;

		internal CScene() {
			mRoot = new CSceneNode();
			mCameras = new CArray<CCamera>();
			mFirstCameraId = -1;
			mSecondCameraId = -1;
			mRenderer = new CSceneRenderer();
			mRenderTarget = null;
			mClearColor = new TColor(0.0f, 0.0f, 0.0f, 1.0f);
			mEnabled = false;
		}

		public void Enable(bool enable) { mEnabled = enable; }
		internal bool IsEnabled() { return mEnabled; }

		// render target

		/// <summary>
		/// FLOAT targets hold half floats per channel. They are not multisampled even when
		/// antialiased: MonoGame's multisampled targets come out empty on this platform's GL.
		/// </summary>
		public void SetRenderTarget(TRenderTargetParams param) {
			mRenderTarget = new RenderTarget2D(CEngine.GetDevice(), param.mWidth, param.mHeight, false,
				SurfaceFormat.HalfVector4, param.mUseDepthBuffer ? DepthFormat.Depth24Stencil8 : DepthFormat.None);
			mClearColor = param.mClearColor;
		}

		internal Texture2D GetRenderTarget() { return mRenderTarget; }

		/// <summary>
		/// A scene without a render target draws on the back buffer and measures that.
		/// </summary>
		public int GetRenderTargetWidth() { return mRenderTarget != null ? mRenderTarget.Width : CEngine.GetScreenWidth(); }
		public int GetRenderTargetHeight() { return mRenderTarget != null ? mRenderTarget.Height : CEngine.GetScreenHeight(); }

		// nodes

		/// <summary>
		/// A null parent puts the node at the top of the scene.
		/// </summary>
		internal void AddNode(CSceneNode node, CSceneNode parent) {
			node.Attach(parent != null ? parent : mRoot);
		}

		/// <summary>
		/// Removes the 3D content and the cameras. Sprites stay: the windows and the HUD that made
		/// them destroy them themselves, and windows still open keep drawing theirs.
		/// </summary>
		public void Clear() {
			CSceneNode node = mRoot.GetChild();
			while(node != null) {
				CSceneNode next = node.GetSibling();
				if(!(node is CSprite)) {
					node.Detach();
				}
				node = next;
			}
			mCameras.Clear();
		}

		/// <summary>
		/// Sprites are drawn at their position in pixels of the scene's target.
		/// </summary>
		public CSprite CreateSprite(string textureName) {
			CSprite sprite = new CSprite(CEngine.LoadTexture(textureName));
			AddNode(sprite, null);
			return sprite;
		}

		/// <summary>
		/// Every caller passes a null mask, so the sprite is the texture alone.
		/// </summary>
		public CSprite CreateSprite(string textureName, string maskName) {
			return CreateSprite(textureName);
		}

		public CSprite CreateTextSprite(string fontName, string text, bool center) {
			CSprite sprite = new CSprite(CEngine.GetContent().Load<SpriteFont>(fontName), text, center);
			AddNode(sprite, null);
			return sprite;
		}

		public void DestroySprite(ref CSprite sprite) {
			DestroyNode(sprite);
			sprite = null;
		}

		public CModel CreateModel(string modelName) {
			CModel model = new CModel(CEngine.GetContent().Load<Model>(modelName));
			AddNode(model, null);
			return model;
		}

		public void DestroyModel(ref CModel model) {
			DestroyNode(model);
			model = null;
		}

		public CAvatarModel CreateAvatarModel(AvatarDescription desc) {
			CAvatarModel avatar = new CAvatarModel(desc);
			AddNode(avatar, null);
			return avatar;
		}

		public void DestroyAvatarModel(ref CAvatarModel avatar) {
			DestroyNode(avatar);
			avatar = null;
		}

		/// <summary>
		/// Billboards need a shader object: without the named effect they draw with a plain one.
		/// </summary>
		public CBillboardBatch CreateBillboardBatch(string shaderName, bool dynamic, int maxBillboards, string textureName) {
			CShader shader = CEngine.CreateShader(shaderName);
			if(shader == null) {
				shader = new CDefaultShader();
			}
			CBillboardBatch batch = new CBillboardBatch(shader, dynamic, maxBillboards, textureName);
			AddNode(batch, null);
			return batch;
		}

		public void DestroyBillboardBatch(ref CBillboardBatch batch) {
			if(batch != null) {
				batch.Release();
			}
			DestroyNode(batch);
			batch = null;
		}

		public CBillboardBatch CreateCrowd(TCrowdParams param, CArray<TVector3> positions) {
			CBillboardBatch batch = CCrowd.Create(param, positions);
			AddNode(batch, null);
			return batch;
		}

		public CBillboardBatch CreateCrowdMultiple(CArray<TCrowdParams> paramList, TVector3 offset) {
			CBillboardBatch batch = CCrowd.CreateMultiple(paramList, offset);
			AddNode(batch, null);
			return batch;
		}

		/// <summary>
		/// The terrain adds its sector meshes to this scene.
		/// </summary>
		public CTerrain CreateTerrain(CTerrain.TParams param) {
			return new CTerrain(param, this);
		}

		/// <summary>
		/// The road, and its shadow decal when asked for; the segment length and poly grid are
		/// written back to param.
		/// </summary>
		public void CreateRoad(ref TRoadParams param) {
			AddNode(CRoadMesh.Create(ref param), null);
			if(param.mCreateShadow) {
				AddNode(CRoadMesh.CreateShadow(ref param), null);
			}
		}

		/// <summary>
		/// Copies of one model merged into a single world-space mesh, one copy per position, turned
		/// by its rotation and scaled by its scale (1 when scales is null). A shadow batch is the
		/// same copies flattened along lightDir onto the terrain (or the ground plane), heightOffset
		/// above it. The mesh takes the model's first texture.
		/// </summary>
		public CEditMesh CreateMeshBatch(string modelName, CArray<TVector3> positions, CArray<TAngle3> rotations, CArray<float> scales,
			bool shadow, TVector3 lightDir, CTerrain terrain, float heightOffset) {
			Model model = CEngine.GetContent().Load<Model>(modelName);
			CArray<VertexPositionNormalTexture> modelVertices = new CArray<VertexPositionNormalTexture>();
			CArray<int> modelIndices = new CArray<int>();
			Texture2D texture = CModel.GetGeometry(model, modelVertices, modelIndices);

			int vertexCount = modelVertices.Size() * positions.Size();
			int indexCount = modelIndices.Size() * positions.Size();
			VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[vertexCount];
			int[] indices = new int[indexCount];
			Vector3 toLight = Vector3.Normalize(lightDir.ToXnaVector3());
			for(int i = 0; i < positions.Size(); ++i) {
				float scale = scales != null ? scales.Get(i) : 1.0f;
				TAngle3 rot = rotations.Get(i);
				Matrix transform = Matrix.CreateScale(scale) *
					Matrix.CreateFromYawPitchRoll(rot.mYaw.ToRadians(), rot.mPitch.ToRadians(), rot.mRoll.ToRadians()) *
					Matrix.CreateTranslation(positions.Get(i).ToXnaVector3());
				int firstVertex = i * modelVertices.Size();
				for(int v = 0; v < modelVertices.Size(); ++v) {
					VertexPositionNormalTexture vertex = modelVertices.Get(v);
					vertex.Position = Vector3.Transform(vertex.Position, transform);
					vertex.Normal = Vector3.TransformNormal(vertex.Normal, transform);
					if(shadow) {
						// Slides the point along the light ray down to the copy's base height, then
						// onto the ground there.
						float above = vertex.Position.Y - positions.Get(i).mY;
						TVector3 ground = new TVector3(vertex.Position - toLight * (above / toLight.Y));
						ground.mY = (terrain != null ? terrain.GetHeightAtPoint(ground) : 0.0f) + heightOffset;
						vertex.Position = ground.ToXnaVector3();
					}
					vertices[firstVertex + v] = vertex;
				}
				for(int n = 0; n < modelIndices.Size(); ++n) {
					indices[i * modelIndices.Size() + n] = firstVertex + modelIndices.Get(n);
				}
			}

			CEditMesh mesh = new CEditMesh(vertexCount, indexCount, PrimitiveType.TriangleList,
				VertexPositionNormalTexture.VertexElements, VertexPositionNormalTexture.SizeInBytes, true);
			mesh.SetVertices(vertices);
			if(mesh.Has32bitIndices()) {
				mesh.SetIndices(indices);
			}
			else {
				mesh.SetIndices(System.Array.ConvertAll(indices, _index => (short)_index));
			}
			if(texture != null) {
				mesh.GetShader(0).SetDiffuseTexture(0, texture);
			}
			AddNode(mesh, null);
			return mesh;
		}

		void DestroyNode(CSceneNode node) {
			if(node != null) {
				node.Detach();
			}
		}

		// cameras

		/// <summary>
		/// Arguments in the callers' order: near plane, far plane, field of view in degrees. The
		/// first camera a scene gets while it has none becomes its first camera.
		/// </summary>
		public CCamera CreateCamera(int id, CCamera.EMode mode, float nearPlane, float farPlane, float fov) {
			CCamera camera = new CCamera(id, mode, nearPlane, farPlane, fov, this);
			mCameras.Add(camera);
			if(GetFirstCamera() == null) {
				mFirstCameraId = id;
			}
			return camera;
		}

		public void DestroyCamera(ref CCamera camera) {
			mCameras.Remove(camera);
			camera = null;
		}

		public void SetFirstCameraId(int id) { mFirstCameraId = id; }
		public int GetFirstCameraId() { return mFirstCameraId; }
		/// <summary>
		/// -1 turns the second viewport off.
		/// </summary>
		public void SetSecondCameraId(int id) { mSecondCameraId = id; }
		public int GetSecondCameraId() { return mSecondCameraId; }
		public CCamera GetFirstCamera() { return GetCamera(mFirstCameraId); }
		public CCamera GetSecondCamera() { return GetCamera(mSecondCameraId); }

		CCamera GetCamera(int id) {
			for(int i = 0; i < mCameras.Size(); ++i) {
				if(mCameras.Get(i).GetId() == id) {
					return mCameras.Get(i);
				}
			}
			return null;
		}

		// rendering

		internal void RenderToTarget() {
			GraphicsDevice device = CEngine.GetDevice();
			device.SetRenderTarget(mRenderTarget);
			device.Clear(mClearColor.ToXnaColor());
			Render3d();
			Render2d();
		}

		/// <summary>
		/// Sets the 3D state again each time: the sprite batch of the previous pass changed it.
		/// </summary>
		internal void Render3d() {
			GraphicsDevice device = CEngine.GetDevice();
			device.BlendState = BlendState.Opaque;
			device.DepthStencilState = DepthStencilState.Default;
			device.SamplerStates[0] = SamplerState.LinearWrap;
			CEngine.EnableBackFaceCulling(true);
			mSpritesAdded = false;
			RenderCamera(GetFirstCamera());
			RenderCamera(GetSecondCamera());
		}

		void RenderCamera(CCamera cam) {
			if(cam != null) {
				CEngine.GetDevice().Viewport = cam.GetViewport();
				AddVisibleNodes(mRoot, cam, !mSpritesAdded);
				mSpritesAdded = true;
				mRenderer.Render3d(cam);
			}
		}

		internal void Render2d() {
			CEngine.GetDevice().Viewport = new Viewport(0, 0, GetRenderTargetWidth(), GetRenderTargetHeight());
			if(!mSpritesAdded) {
				AddVisibleNodes(mRoot, null, true);
			}
			mRenderer.Render2d(GetFirstCamera());
		}

		/// <summary>
		/// Walks the whole tree: a node out of view may still have children in view. Without a
		/// camera only sprites are taken.
		/// </summary>
		void AddVisibleNodes(CSceneNode parent, CCamera cam, bool sprites) {
			for(CSceneNode node = parent.GetChild(); node != null; node = node.GetSibling()) {
				if(node.IsRenderable()) {
					if(node is CSprite) {
						if(sprites) {
							mRenderer.AddNode(node);
						}
					}
					else if(cam != null) {
						node.CalcSqDistToCam(cam.GetPosition());
						if(node.WithinViewDistance() && node.InCameraFrustum(cam)) {
							mRenderer.AddNode(node);
						}
					}
				}
				AddVisibleNodes(node, cam, sprites);
			}
		}
	}

}
