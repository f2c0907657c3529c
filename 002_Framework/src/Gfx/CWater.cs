/*
 * Builds a flat, transparent water quad and scrolls its texture each frame. The constructor places
 * four vertices at height mPosY, spanning mSizeX along X and mSizeZ along Z. It then sets an
 * optional named shader and pushes the lighting, specular, fog and texture-repeat settings from
 * TWaterParams into shader 0. Render advances the scroll offset before the base mesh draws.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    class CWater : CEditMesh
    {
        TWaterParams mParams;
        float mScroll;

        /// <summary>
        /// As a triangle strip, vertices 0, 1, 2, 3 form the two triangles (0,1,2) and (1,2,3) that
        /// cover the quad.
        /// </summary>
        internal CWater(TWaterParams param)
            : base(4, 0, PrimitiveType.TriangleStrip, VertexPositionColorTexture.VertexElements, VertexPositionColorTexture.SizeInBytes, true)
        {
            mParams = param;
            mScroll = 0;
 
            mTransparent = true;

            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[4];

            float width = param.mSizeX;
            float depth = param.mSizeZ;

            //lower left.
            vertices[0].Position = new Vector3(0, param.mPosY, 0);
            vertices[0].Color = Color.White;
            // U runs from 1 at X=0 to 0 at X=width, and V runs from 1 at Z=0 to 0 at Z=depth, so
            // the texture is mirrored on both axes relative to world space.
            vertices[0].TextureCoordinate = new Vector2(1, 1);

            //upper left. 
            vertices[1].Position = new Vector3(width, param.mPosY, 0);
            vertices[1].Color = Color.White;
            vertices[1].TextureCoordinate = new Vector2(0, 1);

            //lower right.
            vertices[2].Position = new Vector3(0, param.mPosY, depth);
            vertices[2].Color = Color.White;
            vertices[2].TextureCoordinate = new Vector2(1, 0);

            //upper right.
            vertices[3].Position = new Vector3(width, param.mPosY, depth);
            vertices[3].Color = Color.White;
            vertices[3].TextureCoordinate = new Vector2(0, 0);

            SetVertices(vertices);

            // With no shader name, SetShader is skipped, and the settings below go to whatever
            // shader 0 the mesh already has.
            if (!string.IsNullOrEmpty(param.mShaderName))
            {
                SetShader(param.mShaderName, null);
            }

            GetShader(0).EnableAlphaBlend(true);
            GetShader(0).SetDiffuseTexture(0, param.mMaskTexture);
            GetShader(0).SetNormalMap(0, param.mNormalMap);
            // Both lights share one direction and differ only in colour.
            GetShader(0).SetLight(0, param.mLightDirection, param.mColor1);
            GetShader(0).SetLight(1, param.mLightDirection, param.mColor2);
            GetShader(0).SetSpecularColor(0, param.mSpecularColor);
            GetShader(0).SetShininess(param.mShininess);
            GetShader(0).SetSpecularPower(param.mSpecularPower);
            GetShader(0).SetFogEnabled(param.mFogEnabled);
            GetShader(0).SetFogColor(param.mFogColor);
            GetShader(0).SetFogDistance(param.mFogDistance);
            GetShader(0).SetTexCoordRepeat(param.mTextureRepeatX, param.mTextureRepeatZ);
            GetShader(0).SetTexCoordScale(2);
        }

        internal override void Render(CCamera cam)
        {
            GetShader(0).SetTexCoordScroll(0, mScroll);
            // The offset grows by mScrollSpeed on every Render call, so the speed is per frame
            // rather than per second. The frame uses the value from before the increment, so the
            // first frame scrolls by 0.
            mScroll += mParams.mScrollSpeed;
            // This keeps the offset below 1. For example, 0.95 + 0.1 = 1.05 wraps to 0.05.
            if (mScroll >= 1f)
            {
                mScroll -= 1;
            }

            base.Render(cam);
        }
    }
}
