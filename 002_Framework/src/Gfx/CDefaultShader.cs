/*
 * Adapts an XNA BasicEffect to the engine's CShader interface. Material, lighting, texture and
 * transform calls are mapped straight onto the effect's properties. BeginDraw and EndDraw bracket
 * drawing: the first begins the effect and then its first pass, and the second ends them in the
 * reverse order, so the two must be called in pairs around draw calls.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    internal class CDefaultShader : CShader
    {
        internal CDefaultShader()
        {
            mBasic = new BasicEffect(CEngine.GetDevice());
        }

        internal CDefaultShader(BasicEffect basic)
        {
            mBasic = basic;
        }
		
        internal override Effect GetEffect()
        {
            return mBasic;
        }
		
        public override bool HasTransparency()
        {
            // Any alpha below 1 counts as transparent; even 0.99 routes the material through
            // transparent handling.
            return mBasic.Alpha < 1.0f;
        }

        internal override bool HasSpecular()
        {
            // This compares the length of the RGB vector. For example, (0.1, 0.1, 0.1) has length
            // about 0.173 and gives false, and (0.2, 0, 0) equals the threshold and also gives
            // false, because the test is strictly greater.
            return mBasic.SpecularColor.Length() > 0.2f; // arbitrary
        }

        internal override void SetMatrices(CSceneNode node, CCamera cam)
        {
            // A null node draws with the identity world matrix, so the geometry is placed at the
            // world origin.
            mBasic.World = node != null ? node.GetWorldMatrix().ToXnaMatrix() : Microsoft.Xna.Framework.Matrix.Identity;
            mBasic.View = cam.GetViewMatrix();
            mBasic.Projection = cam.GetProjectionMatrix();
        }

        internal override void EnableLighting(bool enable, bool perPixel)
        {
            mBasic.LightingEnabled = enable;
            mBasic.PreferPerPixelLighting = perPixel;
            if (enable)
            {
                mBasic.EnableDefaultLighting();
                // This assignment must follow EnableDefaultLighting, because that call sets its
                // own ambient color. For example, diffuse (0.8, 0.4, 0.2) gives ambient (0.4, 0.2,
                // 0.1).
                mBasic.AmbientLightColor = 0.5f * mBasic.DiffuseColor;
            }
        }

        internal override void EnableVertexColor(bool enable)
        {
            mBasic.VertexColorEnabled = enable;
        }

        public override TColor GetMaterialColor()
        {
            TColor color = new TColor(mBasic.DiffuseColor);
            // DiffuseColor carries no alpha, so the effect's separate Alpha is copied into the
            // returned color.
            color.SetAlpha(mBasic.Alpha);
            return color;
        }

        internal override TColor GetSpecularColor()
        {
            return new TColor(mBasic.SpecularColor);
        }

		public override void SetDiffuseTexture(int index, string textureName)
		{
			// ignore index
			mBasic.Texture = CEngine.LoadTexture(textureName);
			// Assigning a texture always enables texturing; nothing in this class switches it off
			// again.
			mBasic.TextureEnabled = true;
		}
		
        internal override void SetDiffuseTexture(int index, Texture2D tex)
        {
			// ignore index
            mBasic.Texture = tex;
            mBasic.TextureEnabled = true;
        }
		
        internal override Texture2D GetDiffuseTexture(int index)
        {
			// ignore index
            return mBasic.Texture;
        }
		
		// used for transparency to set correct shader parameters
		// you may call additional methods here (ex. set additional parameters)
		internal override void BeginDraw()
		{
			base.BeginDraw();
			mBasic.Begin();
			// The effect is begun before its pass; EndDraw ends them in the opposite order.
			mBasic.CurrentTechnique.Passes[0].Begin();
		}

		// used for transparency to set correct shader parameters
		// you may call additional methods here (ex. reset additional parameters)
		internal override void EndDraw()
		{
			mBasic.CurrentTechnique.Passes[0].End();
			mBasic.End();
			base.EndDraw();
		}
    
        BasicEffect mBasic;
    }
}
