using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx {

	/// <summary>
	/// A loaded model as a scene node with one child mesh per model mesh, found by name or walked
	/// in order. Each model gets its own copies of the effects, so its shaders are its own.
	/// </summary>
	public class CModel : CSceneNode {

		CArray<CModelMesh> mMeshes;
		int mNextMesh;

		internal CModel(Model model) {
			mMeshes = new CArray<CModelMesh>();
			mNextMesh = 0;
			Matrix[] bones = new Matrix[model.Bones.Count];
			model.CopyAbsoluteBoneTransformsTo(bones);
			for(int i = 0; i < model.Meshes.Count; ++i) {
				CModelMesh mesh = new CModelMesh(model.Meshes[i], bones[model.Meshes[i].ParentBone.Index]);
				mesh.Attach(this);
				mMeshes.Add(mesh);
			}
		}

		/// <summary>
		/// Null when the model has no mesh of that name.
		/// </summary>
		public CMesh GetMesh(string name) {
			for(int i = 0; i < mMeshes.Size(); ++i) {
				if(mMeshes.Get(i).GetName() == name) {
					return mMeshes.Get(i);
				}
			}
			return null;
		}

		/// <summary>
		/// Starts a walk over the meshes; GetNextMesh gives the rest, then null.
		/// </summary>
		public CMesh GetFirstMesh() {
			mNextMesh = 0;
			return GetNextMesh();
		}

		public CMesh GetNextMesh() {
			if(mNextMesh < mMeshes.Size()) {
				return mMeshes.Get(mNextMesh++);
			}
			return null;
		}

		/// <summary>
		/// All triangles of the model in model space, appended to vertices and indices; gives the
		/// texture of the first part that has one.
		/// </summary>
		internal static Texture2D GetGeometry(Model model, CArray<VertexPositionNormalTexture> vertices, CArray<int> indices) {
			Texture2D texture = null;
			Matrix[] bones = new Matrix[model.Bones.Count];
			model.CopyAbsoluteBoneTransformsTo(bones);
			foreach(ModelMesh mesh in model.Meshes) {
				Matrix bone = bones[mesh.ParentBone.Index];
				foreach(ModelMeshPart part in mesh.MeshParts) {
					int first = vertices.Size();
					VertexPositionNormalTexture[] partVertices = ReadVertices(part);
					for(int v = 0; v < partVertices.Length; ++v) {
						partVertices[v].Position = Vector3.Transform(partVertices[v].Position, bone);
						partVertices[v].Normal = Vector3.TransformNormal(partVertices[v].Normal, bone);
						vertices.Add(partVertices[v]);
					}
					int[] partIndices = ReadIndices(part);
					for(int n = 0; n < partIndices.Length; ++n) {
						indices.Add(first + partIndices[n]);
					}
					BasicEffect basic = part.Effect as BasicEffect;
					if(texture == null && basic != null) {
						texture = basic.Texture;
					}
				}
			}
			return texture;
		}

		/// <summary>
		/// Position, normal and first texture coordinate of each vertex, whatever else the format
		/// holds; missing elements stay zero.
		/// </summary>
		static VertexPositionNormalTexture[] ReadVertices(ModelMeshPart part) {
			VertexDeclaration declaration = part.VertexBuffer.VertexDeclaration;
			byte[] data = new byte[part.NumVertices * declaration.VertexStride];
			part.VertexBuffer.GetData(part.VertexOffset * declaration.VertexStride, data, 0, data.Length, 1);
			VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[part.NumVertices];
			foreach(VertexElement element in declaration.GetVertexElements()) {
				for(int v = 0; v < vertices.Length; ++v) {
					int offset = v * declaration.VertexStride + element.Offset;
					if(element.VertexElementUsage == VertexElementUsage.Position) {
						vertices[v].Position = ReadVector3(data, offset);
					}
					else if(element.VertexElementUsage == VertexElementUsage.Normal) {
						vertices[v].Normal = ReadVector3(data, offset);
					}
					else if(element.VertexElementUsage == VertexElementUsage.TextureCoordinate && element.UsageIndex == 0) {
						vertices[v].TextureCoordinate = new Vector2(System.BitConverter.ToSingle(data, offset), System.BitConverter.ToSingle(data, offset + 4));
					}
				}
			}
			return vertices;
		}

		static Vector3 ReadVector3(byte[] data, int offset) {
			return new Vector3(System.BitConverter.ToSingle(data, offset), System.BitConverter.ToSingle(data, offset + 4), System.BitConverter.ToSingle(data, offset + 8));
		}

		/// <summary>
		/// The part's triangle-list indices, counted from its first vertex.
		/// </summary>
		static int[] ReadIndices(ModelMeshPart part) {
			int[] indices = new int[part.PrimitiveCount * 3];
			if(part.IndexBuffer.IndexElementSize == IndexElementSize.SixteenBits) {
				short[] shorts = new short[indices.Length];
				part.IndexBuffer.GetData(part.StartIndex * 2, shorts, 0, shorts.Length);
				for(int i = 0; i < indices.Length; ++i) {
					indices[i] = (ushort)shorts[i];
				}
			}
			else {
				part.IndexBuffer.GetData(part.StartIndex * 4, indices, 0, indices.Length);
			}
			return indices;
		}
	}

	/// <summary>
	/// One mesh of a CModel: a child node placed at its bone, with a shader per mesh part. Its own
	/// rotation turns it about that point (the wheels); the rest of the bone transform is applied
	/// before it.
	/// </summary>
	internal class CModelMesh : CMesh {

		ModelMesh mMesh;
		Matrix mBoneRotation;
		CShader[] mShaders;

		internal CModelMesh(ModelMesh mesh, Matrix bone) {
			mMesh = mesh;
			mBoneRotation = bone;
			mBoneRotation.Translation = Vector3.Zero;
			SetPosition(new TVector3(bone.Translation));
			mShaders = new CShader[mesh.MeshParts.Count];
			for(int i = 0; i < mShaders.Length; ++i) {
				ModelMeshPart part = mesh.MeshParts[i];
				mShaders[i] = CShader.Create(part.Effect.Clone());
				// Model vertices have normals, so their meshes are lit.
				if(HasElement(part, VertexElementUsage.Normal)) {
					mShaders[i].EnableLighting(true, false);
				}
				mTransparent = mTransparent || mShaders[i].HasTransparency();
			}
		}

		static bool HasElement(ModelMeshPart part, VertexElementUsage usage) {
			foreach(VertexElement element in part.VertexBuffer.VertexDeclaration.GetVertexElements()) {
				if(element.VertexElementUsage == usage) {
					return true;
				}
			}
			return false;
		}

		internal string GetName() { return mMesh.Name; }

		public override int GetShaderCount() { return mShaders.Length; }
		public override CShader GetShader(int index) { return mShaders[index]; }

		/// <summary>
		/// As CEditMesh: each part gets its own clone, with the parameters set so far.
		/// </summary>
		protected override void SetShader(CShader shader, string technique) {
			for(int i = 0; i < mShaders.Length; ++i) {
				CShader newShader = shader.Clone();
				CShader.CopyParameters(mShaders[i], newShader);
				mShaders[i] = newShader;
				if(!string.IsNullOrEmpty(technique)) {
					newShader.SelectTechnique(technique);
				}
			}
		}

		/// <summary>
		/// The main colour is the material colour of every part.
		/// </summary>
		public override void ReplaceMainColor(TColor col) {
			for(int i = 0; i < mShaders.Length; ++i) {
				BasicEffect basic = mShaders[i].GetEffect() as BasicEffect;
				if(basic != null) {
					basic.DiffuseColor = col.ToXnaColor().ToVector3();
				}
			}
		}

		protected override bool InheritTransforms() {
			return true;
		}

		Matrix GetWorld() {
			return mBoneRotation * GetWorldMatrix().ToXnaMatrix();
		}

		internal override BoundingSphere GetBoundingSphere() {
			return mMesh.BoundingSphere.Transform(GetWorld());
		}

		internal override bool InCameraFrustum(CCamera cam) {
			return cam.BoundingSphereInFrustum(GetBoundingSphere());
		}

		internal override void Render(CCamera cam) {
			if(cam != null) {
				GraphicsDevice device = CEngine.GetDevice();
				for(int i = 0; i < mShaders.Length; ++i) {
					ModelMeshPart part = mMesh.MeshParts[i];
					device.SetVertexBuffer(part.VertexBuffer, part.VertexOffset);
					device.Indices = part.IndexBuffer;
					mShaders[i].SetMatrices(this, cam);
					IEffectMatrices matrices = mShaders[i].GetEffect() as IEffectMatrices;
					if(matrices != null) {
						matrices.World = GetWorld();
					}
					mShaders[i].BeginDraw();
					device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, part.StartIndex, part.PrimitiveCount);
					mShaders[i].EndDraw();
				}
			}
		}
	}

}
