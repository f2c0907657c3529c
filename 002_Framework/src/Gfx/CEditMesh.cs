using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx {

	/// <summary>
	/// Mesh built from caller-filled vertex and optional index buffers, drawn with a single shader.
	/// </summary>
	public class CEditMesh : CMesh {

		VertexDeclaration mVertexDeclaration;
		VertexBuffer mVertexBuffer;		
		IndexBuffer mIndexBuffer;
		int mVertexCount;
		int mIndexCount;
		PrimitiveType mPrimType;
		int mPrimCount;
		BoundingBox mBBox;
		CShader mShader;
		bool mWorldSpaceVertices;

		internal CEditMesh(int vertexCount, int indexCount, PrimitiveType primType, VertexElement[] vertexElements, int vertexSize, bool worldSpaceVertices) {
			mVertexCount = vertexCount;
			mIndexCount = indexCount;
			mPrimType = primType;
			// Indexed meshes assume a triangle list (3 indices per primitive); non-indexed meshes
			// assume a strip, e.g. 6 vertices give 4 triangles.
			mPrimCount = indexCount > 0 ? (indexCount / 3) : (vertexCount - 2);
			mWorldSpaceVertices = worldSpaceVertices;
			
			mVertexDeclaration = new VertexDeclaration(vertexSize, vertexElements);
			mVertexBuffer = new VertexBuffer(CEngine.GetDevice(), mVertexDeclaration, vertexCount, BufferUsage.WriteOnly);

			if(mIndexCount > 0) {
				int maxIndexValue = vertexCount - 1;
				// 16-bit indices suffice while the highest vertex index fits in 65535; above that
				// 32-bit indices are used.
				IndexElementSize indexSize = maxIndexValue > 65535 ? IndexElementSize.ThirtyTwoBits : IndexElementSize.SixteenBits;
				mIndexBuffer = new IndexBuffer(CEngine.GetDevice(), indexSize, indexCount, BufferUsage.WriteOnly);
			}

			mShader = new CDefaultShader();

			// Starts inverted (min huge, max negative huge) so the first added point sets both
			// bounds.
			mBBox = new BoundingBox(
				new Vector3(CMathUtils.LargeFloat()),
				new Vector3(-CMathUtils.LargeFloat())
			);
		}

		/// <summary>
		/// Clones the shader so meshes sharing a shader name do not share parameters, and carries
		/// over the current parameters.
		/// </summary>
		protected override void SetShader(CShader shader, string technique) {
			CShader newShader = shader.Clone();
			CShader.CopyParameters(mShader, newShader);
			mShader = newShader;
			if(!String.IsNullOrEmpty(technique)) {
				mShader.SelectTechnique(technique);
			}
		}

		public override int GetShaderCount() {
			return 1;
		}

		public override CShader GetShader(int index) {
			return mShader;
		}

		internal override void Render(CCamera cam) {
			if(cam != null) {
				GraphicsDevice device = CEngine.GetDevice();

				device.VertexDeclaration = mVertexDeclaration;
				// Stride is derived from buffer size, e.g. 3200 bytes over 100 vertices gives 32
				// bytes.
				device.Vertices[0].SetSource(mVertexBuffer, 0, mVertexBuffer.SizeInBytes / mVertexCount);
				device.Indices = mIndexBuffer;
				
				// World-space vertices get no object transform, so no node is passed.
				mShader.SetMatrices(mWorldSpaceVertices ? null : this, cam);
				mShader.BeginDraw();

				if(mIndexBuffer != null) {
					device.DrawIndexedPrimitives(mPrimType, 0, 0, mVertexCount, 0, mPrimCount);
				}
				else {
					device.DrawPrimitives(mPrimType, 0, mPrimCount);
				}

				mShader.EndDraw();
			}
		}

		// known vertex formats
		
		public void SetVertices(VertexPositionNormalTexture[] vertices) {
			mVertexBuffer.SetData<VertexPositionNormalTexture>(vertices);
			// build the bbox
			for(int i = 0; i < vertices.Length; ++i) {
				CMathUtils.AddPointToBBox(ref mBBox, vertices[i].Position);
			}
			// we can now define a position. Since we don't know anything about a mesh object which we are to create above,
			// we just put the center of its bbox at the center of its world
			SetPosition(new TVector3((mBBox.Min + mBBox.Max) * 0.5f));
		}
		
		public void SetVertices(VertexPositionColorTexture[] vertices) {
			mVertexBuffer.SetData<VertexPositionColorTexture>(vertices);
			// build the bbox
			for(int i = 0; i < vertices.Length; ++i) {
				CMathUtils.AddPointToBBox(ref mBBox, vertices[i].Position);
			}
			// we can now define a position. Since we don't know anything about a mesh object which we are to create above,
			// we just put the center of its bbox at the center of its world
			SetPosition(new TVector3((mBBox.Min + mBBox.Max) * 0.5f));
		}

		// kown index formats

		public void SetIndices(short[] indices) { mIndexBuffer.SetData<short>(indices); }
		public void SetIndices(int[] indices) { mIndexBuffer.SetData<int>(indices); }

		public int GetVertexCount() { return mVertexCount; }
		public int GetIndexCount() { return mIndexCount; }
		public bool Has32bitIndices() { return mIndexBuffer != null ? (mIndexBuffer.IndexElementSize == IndexElementSize.ThirtyTwoBits) : false; }		

		internal override bool InCameraFrustum(CCamera cam) {			
			// we do this trick with mesh positions which are world-space vertices
			// (for example, for fog volumes or guis) and we do not want to transform those vertices according to our position
			// becaue they are already world-space
			BoundingBox bbox = GetBoundingBox();
			// Object-space bounds are shifted to the node position; world-space bounds are already
			// placed.
			if(!mWorldSpaceVertices) {
				Vector3 pos = GetPosition().ToXnaVector3();
				bbox.Max += pos;
				bbox.Min += pos;
			}
			// With no camera the mesh counts as visible.
			return cam != null ? cam.BoundingBoxInFrustum(bbox) : true;
		}
		
		internal BoundingBox GetBoundingBox() {
			return mBBox;
		}
	}

}
