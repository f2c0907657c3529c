/*
 * Draws one scene's render target into a rectangle at the origin with the given size, optionally
 * through a shader that can also sample a second scene's render target. The constructor keeps the
 * copy returned by Clone and turns off its depth test and depth write. GetShader hands out that
 * copy so callers can set its parameters before Render. Render draws nothing unless the first
 * scene has a render target and a sprite batch is passed in.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    class CPostProcessor
    {
        CScene mSourceScene1;
        CScene mSourceScene2;
        Rectangle mDestRect;
        CShader mShader;

        internal CPostProcessor(CScene source1, CScene source2, int destWidth, int destHeight, CShader shader)
        {
            mSourceScene1 = source1;
            mSourceScene2 = source2;

            mDestRect = new Rectangle();
            mDestRect.X = 0;
            mDestRect.Y = 0;
            mDestRect.Width = destWidth;
            mDestRect.Height = destHeight;
            
            mShader = shader.Clone();
            mShader.EnableDepthTest(false);
            mShader.EnableDepthWrite(false);
        }

        internal void Render(SpriteBatch batch)
        {
            Texture2D texture = mSourceScene1.GetRenderTarget();
            if (texture != null && batch != null)
            {
                GraphicsDevice device = CEngine.GetDevice();

                // Immediate sort mode draws the sprite during the Draw call itself, so the shader
                // started by BeginDraw between Begin and Draw applies to it. SaveState restores
                // the device state at End.
                batch.Begin(SpriteBlendMode.None, SpriteSortMode.Immediate, SaveStateMode.SaveState);

                device.SamplerStates[0] = SamplerState.LinearClamp;

                if (mShader != null)
                {
                    if (mSourceScene2 != null)
                    {
                        Texture2D texture2 = mSourceScene2.GetRenderTarget();
                        if (texture2 != null)
                        {
                            // Slot 1 is where the shader can read the second scene, while the
                            // sprite batch binds the first scene's texture to slot 0.
                            device.Textures[1] = texture2;
                            device.SamplerStates[1] = SamplerState.LinearClamp;

                        }
                    }

                    mShader.BeginDraw();
                }

                batch.Draw(texture, mDestRect, Color.White);

                if (mShader != null)
                {
                    mShader.EndDraw();
                }

                //make sure to clear texture1 so we don't infect the HUD or other things.
                device.Textures[1] = null;

                batch.End();
            }
        }

        /// <summary>
        /// Returns the cloned shader, not the one passed to the constructor.
        /// </summary>
        internal CShader GetShader()
        {
            return mShader;
        }
    }
}
