/*
 * Draws the first part of the first mesh of a model as a backdrop that follows the camera across
 * the ground plane at a fixed height. The constructor turns off lighting, vertex colour, depth
 * testing and depth writes on its single shader, so the box neither hides nor is hidden by other
 * geometry through the depth buffer. The overrides keep it out of frustum culling and parent
 * transforms, and let a replacement shader take over its settings.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
	internal class CSkyBox : CMesh
	{
		//--------------------------------------------------------------------------------------------------------------
		private ModelMesh mMesh;
		private CShader mShader;
		private float mPosY;

		//--------------------------------------------------------------------------------------------------------------
		internal CSkyBox(Model model, float posY)
		{
			mMesh = model.Meshes[0];
			mShader = CShader.Create(mMesh.Effects[0]);
			mPosY = posY;
			mShader.EnableLighting(false, false);
			mShader.EnableVertexColor(false);
			mShader.EnableDepthTest(false);
			mShader.EnableDepthWrite(false);
		}

		//--------------------------------------------------------------------------------------------------------------
		internal override void Render(CCamera cam)
		{
			if(cam != null)
			{
				GraphicsDevice _device = CEngine.GetDevice();

				// change position to camera position
				TVector3 _newpos = cam.GetPosition(); _newpos.mY = mPosY;
				// Only X and Z follow the camera: a camera at (10, 5, -3) with posY 2 puts the box
				// at (10, 2, -3).
				this.SetPosition(_newpos);
				mShader.SetMatrices(this, cam);

				// Culling is off while drawing so faces seen from inside the box are drawn; it is
				// set back to enabled right after, whatever it was before.
				CEngine.EnableBackFaceCulling(false);
				ModelMeshPart _part = mMesh.MeshParts[0];
				_device.VertexDeclaration = _part.VertexDeclaration;
				_device.Vertices[0].SetSource(mMesh.VertexBuffer, 0, _part.VertexStride);
				_device.Indices = mMesh.IndexBuffer;
				mShader.BeginDraw();
				_device.DrawIndexedPrimitives(PrimitiveType.TriangleList, _part.BaseVertex, 0, _part.NumVertices, _part.StartIndex, _part.PrimitiveCount);
				mShader.EndDraw();
				CEngine.EnableBackFaceCulling(true);
			}
		}

		//--------------------------------------------------------------------------------------------------------------
		protected override bool InheritTransforms()
		{
			return false;
		}

		//--------------------------------------------------------------------------------------------------------------
		internal override bool InCameraFrustum(CCamera cam)
		{
			return true;
		}

        //--------------------------------------------------------------------------------------------------------------
        protected override void SetShader(CShader shader, string technique) 
        {
            // Carries the current shader's parameters over before replacing it, so settings made
            // on the old shader still apply.
            CShader.CopyParameters(mShader, shader);
            mShader = shader;
        }

        //--------------------------------------------------------------------------------------------------------------
        public override int GetShaderCount() 
        {
            return 1;
        }

        //--------------------------------------------------------------------------------------------------------------
        public override CShader GetShader(int index) 
        {
            return mShader;
        }
	}
}
