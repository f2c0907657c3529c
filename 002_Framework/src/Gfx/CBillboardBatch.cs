using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    /// <summary>
    /// A fixed-capacity batch of camera-facing quads kept as a ring buffer of slots. Each slot
    /// holds 6 vertices (two triangles), and the whole array is allocated once.
    /// </summary>
    public class CBillboardBatch : CSceneNode
{
    // Number of vertices allocated in the vertex buffers for each billboard.
    const int mNumVertsPerBillboard = 6;

    // Array of billboard vertices to be uploaded to the vertex buffers.
    VertexPositionNormalTexture[] mVertices;

    // Simple for static buffer, DynamicVertexBuffer for dynamic buffer.
    VertexBuffer mVertexBuffer;
    /// <summary>
    /// Aliases mVertexBuffer when dynamic, so rendering always reads mVertexBuffer while uploads
    /// can use the NoOverwrite option on this one.
    /// </summary>
    DynamicVertexBuffer mDynamicVertexBuffer;

    // Declaration of VertexPositionNormalTexture.
    VertexDeclaration mVertexDeclaration;

    // Total number of billboards allocated for this batch.
    // Memory for all of them is always constantly allocated internally.
    int mMaxBillboards;

    // Billboards are index from 0 to mActiveBillboards-1.
    // Total allocated billboards are only mMaxBillboards (no dynamic memory realloc.).
    int mActiveBillboards;

    // Circular buffer of billboards is implemented with mFirstBillboard representing
    // and index of the first billboard. Instead of going from 0 to mActiveBillboards-1,
    // go from mFirstBillboard to mActiveBillboards-1. Indices never go higher than
    // mMaxBillboards-1. Initially mFirstBillboard = 0.
    int mFirstBillboard;

    // Shader used to render all billboards in this batch.
    CShader mShader;

    // Optional bounding box/sphere for the whole batch. Used to cull some of the
    // the whole batch and/or all of its individual billboards. Shouldn't be used
    // with dynamic batches.
    BoundingBox mBBox;
    BoundingSphere mSphere;
    bool mUseBBox;

    // True if vertex data has been modified since the last UpdateVertexBuffer() call.
    bool mModified;

    // ----------------------------------------------------------------------------------------------------

    // Can't create directly, but rather through CScene.
    internal CBillboardBatch(CShader shader, bool dynamic, int maxBillboards, string textureName)
    {
        // For example, 100 billboards need 600 vertices; the buffers never grow, so maxBillboards
        // is a hard limit.
        int numVerts = maxBillboards * mNumVertsPerBillboard;
        mVertices = new VertexPositionNormalTexture[numVerts];
        mVertexDeclaration = new VertexDeclaration(
            VertexPositionNormalTexture.VertexElements);

        // Create the vertex buffer to feed billboard vertices to the GPU.
        if (dynamic)
        {
            mDynamicVertexBuffer = new DynamicVertexBuffer(CEngine.GetDevice(),
                mVertexDeclaration, numVerts, BufferUsage.WriteOnly);
            // Both fields refer to the same GPU buffer, and Release() drops both.
            mVertexBuffer = mDynamicVertexBuffer;
        }
        else
        {
            mDynamicVertexBuffer = null;
            mVertexBuffer = new VertexBuffer(CEngine.GetDevice(),
                mVertexDeclaration, numVerts, BufferUsage.WriteOnly);
        }

        mMaxBillboards = maxBillboards;
        mActiveBillboards = 0;
        mFirstBillboard = 0;
        mModified = false;

        // Clone the shader, set the texture.
        mShader = shader.Clone();
        mShader.SetDiffuseTexture(0, textureName);
        // An inverted, empty box (min huge, max tiny) makes the first added point become both min
        // and max.
        mBBox = new BoundingBox(new Vector3(CMathUtils.LargeFloat()),
            new Vector3(-CMathUtils.LargeFloat()));
        mUseBBox = false;
    }

    // Can't do this in destructor because XNA resources can only be released in the (UI) main thread.
    public void Release()
    {
        // mVertexBuffer is also the dynamic buffer when there is one.
        mVertexBuffer.Dispose();
        mVertexDeclaration.Dispose();
        mVertexBuffer = null;
        mDynamicVertexBuffer = null;
    }

    // ----------------------------------------------------------------------------------------------------

    public CShader GetShader()
    {
        return mShader;
    }

    // ----------------------------------------------------------------------------------------------------

    public override bool IsRenderable()
    {
        return true;
    }

    // ----------------------------------------------------------------------------------------------------

    public override bool IsTransparent()
    {
        return true; /* billboards are assumed to be transparent */
    }

    // ----------------------------------------------------------------------------------------------------

    internal override void Render(CCamera cam)
    {
        // Nothing is drawn with zero active billboards, and no GPU state is changed in that case.
        if (cam != null && mActiveBillboards > 0 && mShader != null)
        {
            GraphicsDevice device = CEngine.GetDevice();
            device.VertexDeclaration = mVertexDeclaration;
            device.Vertices[0].SetSource(mVertexBuffer, 0,
                VertexPositionNormalTexture.SizeInBytes);

            // Culling is off because the quads are expanded in the shader and their winding
            // depends on the view and on flipping.
            CEngine.EnableBackFaceCulling(false);
            mShader.SetMatrices(null, cam);
            mShader.BeginDraw();

            // Active slots run from mFirstBillboard through mFirstBillboard + mActiveBillboards -
            // 1. When that passes the end, two draws are needed. For example, max 10, first 8,
            // active 5 draws slots 8..9, then slots 0..2.
            if (mFirstBillboard + mActiveBillboards <= mMaxBillboards) // Single draw.
            {
                device.DrawPrimitives(PrimitiveType.TriangleList,
                    mFirstBillboard * mNumVertsPerBillboard,
                    mActiveBillboards * 2); // Two triangles for each billboard.
            }
            else // Wrap around - draw twice.
            {
                int count1 = mMaxBillboards - mFirstBillboard;
                device.DrawPrimitives(PrimitiveType.TriangleList,
                    mFirstBillboard * mNumVertsPerBillboard,
                    count1 * 2); // Two triangles for each billboard.

                device.DrawPrimitives(PrimitiveType.TriangleList,
                    0,
                    (mActiveBillboards - count1) * 2); // Two triangles for each billboard.
            }

            mShader.EndDraw();
            CEngine.EnableBackFaceCulling(true);
            // Unbinds the buffer so a later SetData on it is not made while it is still bound as a
            // source.
            device.Vertices[0].SetSource(null, 0, 0);
        }
    }

    // ----------------------------------------------------------------------------------------------------

    internal override bool InCameraFrustum(CCamera cam)
    {
        bool inFrustum = false;
        if (cam != null)
        {
            if (mUseBBox)
                inFrustum = cam.BoundingBoxInFrustum(mBBox);
            else
                inFrustum = cam.BoundingSphereInFrustum(mSphere);
        }
        return inFrustum;
    }

    // ----------------------------------------------------------------------------------------------------
    #region Billboards
    // ----------------------------------------------------------------------------------------------------

    // Sets a new number of active billboards, e.g. with SetActiveBillboards(0) logically
    // deletes all billboards in the batch. This doesn't do anything with the data, it's
    // only a logical operation.
    public void SetActiveBillboards(int count)
    {
        mActiveBillboards = count;
    }

    // ----------------------------------------------------------------------------------------------------

    // Increments count of active billboards.
    public void IncActiveBillboards(int amount)
    {
        mActiveBillboards += amount;
    }

    // ----------------------------------------------------------------------------------------------------

    // Decrements count of active billboards.
    public void DecActiveBillboards(int amount)
    {
        mActiveBillboards -= amount;
    }

    // ----------------------------------------------------------------------------------------------------

    // Sets index of the first billboard, the one with index 0. This is the way to
    // implement circular buffer of billboards.
    public void SetFirstBillboard(int index)
    {
        mFirstBillboard = index;
    }

    // ----------------------------------------------------------------------------------------------------

    // Increments index of the first billboard.
    public void IncFirstBillboard(int amount)
    {
        // Wraps at capacity. For example, first 8 plus 3 with max 10 gives 1. Amounts of capacity
        // or more also wrap correctly, but negative amounts can produce negative indices.
        mFirstBillboard = (mFirstBillboard + amount) % mMaxBillboards;
    }

    // ----------------------------------------------------------------------------------------------------

    public int GetLastBillboardIndex()
    {
        // Slot of the newest billboard. For example, first 8, active 5, max 10 gives 2. With zero
        // active it gives the slot before first (which is -1 when first is 0).
        return (mFirstBillboard + mActiveBillboards - 1) % mMaxBillboards;
    }

    // ----------------------------------------------------------------------------------------------------

    /* Assigns billboard an index, position, dimensions, and minimum and maximum UV texture
       coordinates. Individual billboard vertex data are stored into mVertices array. Buffer
       can then be updated by calling UpdateVertexBuffer(). mActiveBillboards isn't modified
       so it doesn't have to be equal to `index' at any time, neither must it be greater.
       U coordinates are reverted (flipped) if flipU is true, V coordinates are reverted if
       flipV is true. */

    public void SetBillboardData(int index, TVector3 pos, TVector2 dimensions, TVector2 uvMin,
        TVector2 uvMax, float color, float normalY, bool flipU, bool flipV)
    {
        mModified = true;
        // index is a raw slot in the array, not relative to mFirstBillboard; callers do the ring
        // arithmetic themselves.
        int verti = index * mNumVertsPerBillboard;

        // pos is center of the bottom edge.
        Vector3 posMin = pos.ToXnaVector3();
        Vector3 posMax = posMin + new Vector3(0f, dimensions.mY, 0f);

        // The normal is not a surface normal. It carries the width in X, normalY and the color in
        // Z for the shader to unpack.
        Vector3 normal = new Vector3(dimensions.mX, normalY, color);

        // UV - depending on flipping.
        float umin = flipU ? uvMax.mX : uvMin.mX;
        float umax = flipU ? uvMin.mX : uvMax.mX;
        float vmin = flipV ? uvMax.mY : uvMin.mY;
        float vmax = flipV ? uvMin.mY : uvMax.mY;

        // Vertex pairs share a position (the top or bottom center). The U coordinate tells the
        // shader which side to push each vertex toward by the width.
        mVertices[verti + 0].Position = posMax;
        mVertices[verti + 0].Normal = normal;
        mVertices[verti + 0].TextureCoordinate = new Vector2(umin, vmin);

        mVertices[verti + 1].Position = posMax;
        mVertices[verti + 1].Normal = normal;
        mVertices[verti + 1].TextureCoordinate = new Vector2(umax, vmin);

        mVertices[verti + 2].Position = posMin;
        mVertices[verti + 2].Normal = normal;
        mVertices[verti + 2].TextureCoordinate = new Vector2(umin, vmax);

        mVertices[verti + 3].Position = posMin;
        mVertices[verti + 3].Normal = normal;
        mVertices[verti + 3].TextureCoordinate = new Vector2(umin, vmax);

        mVertices[verti + 4].Position = posMax;
        mVertices[verti + 4].Normal = normal;
        mVertices[verti + 4].TextureCoordinate = new Vector2(umax, vmin);

        mVertices[verti + 5].Position = posMin;
        mVertices[verti + 5].Normal = normal;
        mVertices[verti + 5].TextureCoordinate = new Vector2(umax, vmax);
    }

    // ----------------------------------------------------------------------------------------------------

    public int GetMaxBillboards()
    {
        return mMaxBillboards;
    }

    // ----------------------------------------------------------------------------------------------------

    public int GetActiveBillboards()
    {
        return mActiveBillboards;
    }

    // ----------------------------------------------------------------------------------------------------

    public int GetFirstBillboard()
    {
        return mFirstBillboard;
    }

    // ----------------------------------------------------------------------------------------------------

    // Note: only makes sense to call after all billboard positions are set.
    // Note that it's inefficient to do this every frame because if the billboard becomes
    // bigger, all billboards in the batch must be re-rendered.
    public void UpdateBoundingBox(float boxMargin)
    {
        mUseBBox = true;
        mBBox = new BoundingBox(new Vector3(CMathUtils.LargeFloat()),
            new Vector3(-CMathUtils.LargeFloat()));
        for (int billbIndex = 0; billbIndex < mActiveBillboards; billbIndex++)
        {
            // Only take bottom edge vertices into the bounding box because
            // the top edge vertices are expanded by normal in rendering.
            int vertIndex = (billbIndex + mFirstBillboard) % mMaxBillboards * mNumVertsPerBillboard;
            // Vertex 0 holds the top center and vertex 2 the bottom center of the quad.
            Vector3 pos1 = mVertices[vertIndex].Position;
            Vector3 pos2 = mVertices[vertIndex + 2].Position;
            CMathUtils.AddPointToBBox(ref mBBox, pos1);
            CMathUtils.AddPointToBBox(ref mBBox, pos2);
        }
        // The margin is added in X and Z only; it has to cover the half-widths the shader adds,
        // which are not in the stored positions.
        mBBox.Max += new Vector3(boxMargin, 0f, boxMargin);
        mBBox.Min -= new Vector3(boxMargin, 0f, boxMargin);
        // The node position is moved to the box center so SetBoundingSphereFromBoundingBox() can
        // use it.
        SetPosition(new TVector3((mBBox.Min + mBBox.Max) * 0.5f));
    }

    // ----------------------------------------------------------------------------------------------------

    public void SetBoundingSphere(TVector3 center, float radius)
    {
        mUseBBox = false;
        mSphere.Center = center.ToXnaVector3();
        mSphere.Radius = radius;
        SetPosition(center);
    }
    
    // ----------------------------------------------------------------------------------------------------

    public void SetBoundingSphereFromBoundingBox()
    {
        mUseBBox = false;
        mSphere.Center = GetPosition().ToXnaVector3();
        // The radius is half the box diagonal, so the sphere encloses the box. It uses whatever
        // box was last computed.
        mSphere.Radius = (mBBox.Max - mBBox.Min).Length() * 0.5f;
    }

    // ----------------------------------------------------------------------------------------------------

    // Puts CPU vertex data of all billboards to GPU (uploads).
    public void UpdateVertexBuffer()
    {
        if (mModified)
        {
            if (mDynamicVertexBuffer != null)
            {
                // Uploads every slot, including inactive ones, because a plain SetData can discard
                // the previous contents.
                mDynamicVertexBuffer.SetData<VertexPositionNormalTexture>(mVertices, 0,
                    mMaxBillboards * mNumVertsPerBillboard, SetDataOptions.None);
            }
            else
            {
                mVertexBuffer.SetData<VertexPositionNormalTexture>(mVertices);
            }
            // The flag is cleared after any upload, including a partial one, so other modified
            // slots outside the range are not re-sent.
            mModified = false;
        }
    }

    // ----------------------------------------------------------------------------------------------------

    // Uploads only the given range of billboards, wrapping around the end of the buffer if needed.
    public void UpdateVertexBuffer(int firstIndex, int lastIndex)
    {
        if (mModified)
        {
            int vertStructSize = VertexPositionNormalTexture.SizeInBytes;
            int firstVert = firstIndex * mNumVertsPerBillboard;

            if (mDynamicVertexBuffer != null)
            {
                // The range is inclusive. For example, first 8, last 1, max 10 uploads slots 8..9,
                // then 0..1.
                if (lastIndex >= firstIndex)
                {
                    // NoOverwrite promises the GPU that slots it may still be drawing are
                    // untouched, so only changed slots may be in the range.
                    mDynamicVertexBuffer.SetData<VertexPositionNormalTexture>(
                        firstVert * vertStructSize, mVertices, firstVert,
                        (lastIndex - firstIndex + 1) * mNumVertsPerBillboard,
                        vertStructSize, SetDataOptions.NoOverwrite);
                }
                else // Wrap around.
                {
                    mDynamicVertexBuffer.SetData<VertexPositionNormalTexture>(
                        firstVert * vertStructSize, mVertices, firstVert,
                        (mMaxBillboards - firstIndex) * mNumVertsPerBillboard,
                        vertStructSize, SetDataOptions.NoOverwrite);

                    mDynamicVertexBuffer.SetData<VertexPositionNormalTexture>(
                        0, mVertices, 0, (lastIndex + 1) * mNumVertsPerBillboard,
                        vertStructSize, SetDataOptions.NoOverwrite);
                }
            }
            else // Static buffer (can't pass an option of not overwriting existing data).
            {
                if (lastIndex >= firstIndex)
                {
                    mVertexBuffer.SetData<VertexPositionNormalTexture>(
                        firstVert * vertStructSize, mVertices, firstVert,
                        (lastIndex - firstIndex + 1) * mNumVertsPerBillboard,
                        vertStructSize);
                }
                else // Wrap around.
                {
                    mVertexBuffer.SetData<VertexPositionNormalTexture>(
                        firstVert * vertStructSize, mVertices, firstVert,
                        (mMaxBillboards - firstIndex) * mNumVertsPerBillboard,
                        vertStructSize);

                    mVertexBuffer.SetData<VertexPositionNormalTexture>(
                        0, mVertices, 0, (lastIndex + 1) * mNumVertsPerBillboard,
                        vertStructSize);
                }
            }

            mModified = false;
        }
    }

    // ----------------------------------------------------------------------------------------------------
    #endregion
    // ----------------------------------------------------------------------------------------------------
    #region Texture

    // Takes a render target from specified scene and makes it the diffuse texture.
    public void SetTextureFromRenderTarget(CScene scene)
    {
        if (scene != null && mShader != null)
        {
            Texture2D tex = scene.GetRenderTarget();
            if (tex != null)
                mShader.SetDiffuseTexture(0, tex);
        }
    }

    // ----------------------------------------------------------------------------------------------------
    #endregion

    // ----------------------------------------------------------------------------------------------------
    }
}
