// XNA 3.1 graphics compatibility over MonoGame: the 3.1 types and members of
// Microsoft.Xna.Framework.Graphics that MonoGame (XNA 4.0 style) lacks, each doing what the 3.1
// member did with MonoGame's own calls. Only the members the game and its framework call.
namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>3.1 sprite blending; AlphaBlend there blends non-premultiplied colours.</summary>
    public enum SpriteBlendMode
    {
        None,
        AlphaBlend,
    }

    /// <summary>3.1 device-state saving around a sprite batch. MonoGame has no state block: a
    /// caller that needs its 3D state back sets it again before drawing.</summary>
    public enum SaveStateMode
    {
        SaveState,
    }

    /// <summary>3.1 multisampling, numbered by sample count.</summary>
    public enum MultiSampleType
    {
        FourSamples = 4,
    }

    /// <summary>3.1 swap effect; MonoGame always discards the back buffer on present.</summary>
    public enum SwapEffect
    {
        Discard,
    }

    /// <summary>3.1 texture that receives a copy of the back buffer.</summary>
    public class ResolveTexture2D : Texture2D
    {
        public ResolveTexture2D(GraphicsDevice device, int width, int height, int numberLevels, SurfaceFormat format)
            : base(device, width, height, numberLevels > 1, format)
        {
        }
    }

    /// <summary>3.1 vertex stream: SetSource binds a vertex buffer for the next draws.</summary>
    public struct VertexStream
    {
        readonly GraphicsDevice mDevice;

        internal VertexStream(GraphicsDevice device)
        {
            mDevice = device;
        }

        /// <summary>The offset in bytes becomes a vertex offset; a null buffer unbinds.</summary>
        public void SetSource(VertexBuffer buffer, int offsetInBytes, int stride)
        {
            if (buffer == null)
            {
                mDevice.SetVertexBuffer(null);
            }
            else
            {
                mDevice.SetVertexBuffer(buffer, offsetInBytes / stride);
            }
        }
    }

    /// <summary>3.1 GraphicsDevice.Vertices; the game only uses stream 0, the one MonoGame's
    /// SetVertexBuffer binds.</summary>
    public struct VertexStreamCollection
    {
        readonly GraphicsDevice mDevice;

        internal VertexStreamCollection(GraphicsDevice device)
        {
            mDevice = device;
        }

        public VertexStream this[int index]
        {
            get { return new VertexStream(mDevice); }
        }
    }

    public static class Xna31GraphicsExtensions
    {
        extension(GraphicsDevice device)
        {
            /// <summary>Copies the back buffer into the texture.</summary>
            public void ResolveBackBuffer(ResolveTexture2D texture)
            {
                Color[] pixels = new Color[texture.Width * texture.Height];
                device.GetBackBufferData(pixels);
                texture.SetData(pixels);
            }

            /// <summary>In MonoGame the declaration travels with the vertex buffer, so setting it
            /// on the device has nothing left to do.</summary>
            public VertexDeclaration VertexDeclaration
            {
                set { }
            }

            public VertexStreamCollection Vertices
            {
                get { return new VertexStreamCollection(device); }
            }
        }

        extension(PresentationParameters pp)
        {
            public MultiSampleType MultiSampleType
            {
                get { return (MultiSampleType)pp.MultiSampleCount; }
                set { pp.MultiSampleCount = (int)value; }
            }

            /// <summary>MonoGame has no quality levels.</summary>
            public int MultiSampleQuality
            {
                set { }
            }

            public SwapEffect SwapEffect
            {
                set { }
            }

            /// <summary>MonoGame creates a depth-stencil buffer whenever its format is not None.</summary>
            public bool EnableAutoDepthStencil
            {
                set
                {
                    if (!value)
                    {
                        pp.DepthStencilFormat = DepthFormat.None;
                    }
                }
            }

            public DepthFormat AutoDepthStencilFormat
            {
                get { return pp.DepthStencilFormat; }
                set { pp.DepthStencilFormat = value; }
            }
        }

        extension(VertexPositionNormalTexture)
        {
            public static VertexElement[] VertexElements
            {
                get { return VertexPositionNormalTexture.VertexDeclaration.GetVertexElements(); }
            }

            public static int SizeInBytes
            {
                get { return VertexPositionNormalTexture.VertexDeclaration.VertexStride; }
            }
        }
    }

    /// <summary>Apart from the other class: static extension members of two types with the same
    /// names would clash in one class.</summary>
    public static class Xna31VertexColorExtensions
    {
        extension(VertexPositionColorTexture)
        {
            public static VertexElement[] VertexElements
            {
                get { return VertexPositionColorTexture.VertexDeclaration.GetVertexElements(); }
            }

            public static int SizeInBytes
            {
                get { return VertexPositionColorTexture.VertexDeclaration.VertexStride; }
            }
        }
    }

    public static class Xna31GraphicsObjectExtensions
    {
        extension(VertexBuffer buffer)
        {
            public int SizeInBytes
            {
                get { return buffer.VertexCount * buffer.VertexDeclaration.VertexStride; }
            }
        }

        /// <summary>3.1 effects were begun and ended around their passes; MonoGame applies a pass
        /// right before drawing and needs no bracket.</summary>
        extension(Effect effect)
        {
            public void Begin() { }
            public void End() { }
        }

        extension(EffectPass pass)
        {
            public void Begin() { pass.Apply(); }
            public void End() { }
        }

        extension(SpriteBatch batch)
        {
            /// <summary>3.1 AlphaBlend is non-premultiplied; None draws opaque.</summary>
            public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode)
            {
                batch.Begin(sortMode, blendMode == SpriteBlendMode.AlphaBlend ? BlendState.NonPremultiplied : BlendState.Opaque);
            }
        }

        /// <summary>A 3.1 mesh held one vertex and index buffer for all its parts; in MonoGame each
        /// part holds its own, so the mesh's are its first part's.</summary>
        extension(ModelMesh mesh)
        {
            public VertexBuffer VertexBuffer
            {
                get { return mesh.MeshParts[0].VertexBuffer; }
            }

            public IndexBuffer IndexBuffer
            {
                get { return mesh.MeshParts[0].IndexBuffer; }
            }
        }

        extension(ModelMeshPart part)
        {
            public VertexDeclaration VertexDeclaration
            {
                get { return part.VertexBuffer.VertexDeclaration; }
            }

            public int VertexStride
            {
                get { return part.VertexBuffer.VertexDeclaration.VertexStride; }
            }

            public int BaseVertex
            {
                get { return part.VertexOffset; }
            }
        }
    }
}
