/*
 * Base mesh node that always counts as renderable and takes its transparency from mTransparent,
 * which subclasses may set. By default it has no shaders. Choosing a shader by name creates it
 * through CEngine and hands it to the protected overload, which subclasses override to apply it.
 */
using Microsoft.Xna.Framework;

namespace Framework.Gfx {
	public class CMesh : CSceneNode {
		
		protected bool mTransparent;
		float mDepthBias;
		
		protected CMesh() {
			mTransparent = false;
			mDepthBias = 0;
		}		

		public virtual int GetShaderCount() {
			return 0;
		}

		public virtual CShader GetShader(int index) {
			return null;
		}

		public virtual void ReplaceMainColor(TColor col) {}

		public void SetShader(string shaderName, string technique) {
			CShader shader = CEngine.CreateShader(shaderName);
			if(shader != null) {
				// When no shader is created for the name, the current shader stays unchanged.
				SetShader(shader, technique);
			}
		}

		protected virtual void SetShader(CShader shader, string technique) {}
		
		public void SetDepthBias(float bias) { mDepthBias = bias; }
		public float GetDepthBias() { return mDepthBias; }
	
		public override bool IsRenderable() {
			return true;
		}

		public override bool IsTransparent() {
			return mTransparent;
		}

		internal virtual BoundingSphere GetBoundingSphere() {
			return new BoundingSphere();
		}

	}

}
