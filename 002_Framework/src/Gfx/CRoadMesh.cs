/*
 * Builds road meshes along a spline with an evenly divided step, placing a pair of edge vertices
 * at each cross-section. Create then appends a lowered copy and two side walls into the same
 * arrays, and CreateShadow builds only a flat top strip for a decal. Every strip ends on a copy of
 * its first cross-section, so the road forms a closed loop. Both public methods take the
 * parameters by reference and write back the adjusted mSegmentLen; Create also writes mPolyGrid.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace Framework.Gfx
{
    /// <summary>
    /// Mesh for a road
    /// </summary>
    internal static class CRoadMesh
    {
        internal static CEditMesh Create(ref TRoadParams param)
        {
            // Rounds the count up, then shrinks the step so the segments divide the spline
            // exactly. For example, length 105 and step 10 give 11 segments of about 9.55, and the
            // caller's struct keeps the new step.
            int segmentCount = CMathUtils.Ceiling(param.mSpline.GetTotalLength() / param.mSegmentLen);
            param.mSegmentLen = param.mSpline.GetTotalLength() / segmentCount;

            // Two vertices per cross-section plus one closing pair; six indices (two triangles)
            // per segment.
            int vertexCount = (segmentCount + 1) * 2;
            int indexCount = segmentCount * 6;

            // Four equal blocks: top, bottom, left wall, right wall. For example, 10 segments give
            // 88 vertices and 240 indices. Indices are shorts, so 8 * (segmentCount + 1) - 1 must
            // stay at most 32767, which means at most 4095 segments.
            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[vertexCount * 4];
            short[] indices = new short[indexCount * 4];

            CEditMesh mesh = new CEditMesh(vertices.Length, indices.Length, 
                Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 
                VertexPositionColorTexture.VertexElements, VertexPositionColorTexture.SizeInBytes, true);

            
            int segment = 0;
            float offs = 0.0f;

            int elevationSegment = 0;
            float elevationOffs = 0.0f;

            int uOffs = 1;
            float vOffs = 0.0f;
            // With a scale of 1, V grows by one over a road length equal to the width; for
            // example, width 8 and step 4 give 0.5 per cross-section.
            float vStep = param.mTileScaleV * uOffs * param.mSegmentLen / param.mWidth;
            for (int i = 0; i < segmentCount; i++)
            {
                TVector3 point, tangent, perp;
                param.mSpline.GetPoint(ref segment, ref offs, out point, out tangent, out perp);
                offs += param.mSegmentLen;
                // After this scaling, point + perp and point - perp are the two road edges.
                perp *= param.mWidth * 0.5f;

                //Get the elevation height
                TVector3 point2 = new TVector3(), tangent2, perp2;
                // Without an elevation spline, point2 stays the zero vector.
                if (param.mElevationSpline != null)
                {
                    param.mElevationSpline.GetPoint(ref elevationSegment, ref elevationOffs, out point2, out tangent2, out perp2);
                }
                elevationOffs += param.mSegmentLen;

                //Get the terrain height
                float terrainHeightLeft = param.mHeightOffset, terrainHeightRight = param.mHeightOffset;
                // Height comes from the terrain sampled at each edge if there is one, otherwise
                // from the elevation spline's Z for both edges; mHeightOffset is added in every
                // case.
                if (param.mTerrain != null)
                {
                    terrainHeightLeft += param.mTerrain.GetHeightAtPoint(point - perp);
                    terrainHeightRight += param.mTerrain.GetHeightAtPoint(point + perp);
                }
                else if (param.mElevationSpline != null)
                {
                    terrainHeightLeft += point2.mZ;
                    terrainHeightRight += point2.mZ;
                }

                // A start of 0.5 or more gives full alpha from section segmentCount * start
                // onward, and a lower start gives it to the sections before that point. With 10
                // segments, 0.7 marks sections 7 to 9 and 0.3 marks sections 0 to 2.
                float layer1Alpha = 0.0f;
                if ((param.mLayer1Start >= 0.5f && i >= segmentCount * param.mLayer1Start) ||
                    (param.mLayer1Start < 0.5f && i < segmentCount * param.mLayer1Start))
                {
                    layer1Alpha = 1.0f;
                }

                // Even slots hold the point + perp edge with U of 1, odd slots the other edge with
                // U of 0; the spline's Y is replaced by the computed height.
                int offset = i * 2;
                vertices[offset].Position = (point + perp).ToXnaVector3();
                vertices[offset].Position.Y = terrainHeightRight;
                vertices[offset].Color = GetVertexColor(param.mTerrain, point + perp, 1.0f, layer1Alpha);
                vertices[offset].TextureCoordinate = new Vector2(uOffs, vOffs);

                vertices[offset + 1].Position = (point - perp).ToXnaVector3();
                vertices[offset + 1].Position.Y = terrainHeightLeft;
                vertices[offset + 1].Color = GetVertexColor(param.mTerrain, point - perp, 1.0f, layer1Alpha);
                vertices[offset + 1].TextureCoordinate = new Vector2(0, vOffs);

                vOffs += vStep;
            }
            
            // The closing pair copies the first cross-section's positions and colors but takes the
            // accumulated V, so the texture does not jump back to 0 at the seam.
            vertices[vertexCount - 1] = vertices[1];
            vertices[vertexCount - 1].TextureCoordinate = new Vector2(0, vOffs);
            vertices[vertexCount - 2] = vertices[0];
            vertices[vertexCount - 2].TextureCoordinate = new Vector2(uOffs, vOffs);

            // If the road starts on layer 2, set the last vertices to transparent
            if (param.mLayer1Start < 0.5f)
            {
                // In this case the copied first pair can carry full alpha, while the sections just
                // before the seam have none.
                vertices[vertexCount - 1].Color.A = (byte)0;
                vertices[vertexCount - 2].Color.A = (byte)0;
            }

            //Create face indices
            for (int i = 0; i < segmentCount; i++)
            {
                int quadOffs = i * 6;
                int vertOffs = i * 2;

                // Segment i joins cross-section i to i + 1 with triangles (0,1,2) and (1,3,2)
                // relative to vertOffs; the last segment reaches the closing pair.
                indices[quadOffs] =     (short)(vertOffs);
                indices[quadOffs + 1] = (short)(vertOffs + 1);
                indices[quadOffs + 2] = (short)(vertOffs + 2);
                indices[quadOffs + 3] = (short)(vertOffs + 1);
                indices[quadOffs + 4] = (short)(vertOffs + 3);
                indices[quadOffs + 5] = (short)(vertOffs + 2);
            }

            //Create polygrid for simulation
            if (param.mCreatePolyGrid)
            {
                // Uses the top block only and must come before CreateBottom, which doubles
                // vertexCount and indexCount through its ref parameters.
                param.mPolyGrid = CPolyGrid.Create(vertices, vertexCount, indices, indexCount, param.mPolyGridCellSize);
            }

            //Create the bottom of the road
            CreateBottom(param.mThickness, vertices, ref vertexCount, indices, ref indexCount);

            //Create the borders of the road
            CreateBorder(true, param, segmentCount, vertices, ref vertexCount, indices, ref indexCount);
            CreateBorder(false, param, segmentCount, vertices, ref vertexCount, indices, ref indexCount);

            mesh.SetVertices(vertices);
            mesh.SetIndices(indices);
            // A shader is set only when one is named, but the calls below configure shader slot 0
            // either way.
            if (!String.IsNullOrEmpty(param.mShader))
            {
                mesh.SetShader(param.mShader, null);
            }
            mesh.GetShader(0).SetDiffuseTexture(0, param.mDiffuseTexture0);
            mesh.GetShader(0).SetDiffuseTexture(1, param.mDiffuseTexture1);
            mesh.GetShader(0).SetNormalMap(0, param.mNormalTexture);
            mesh.GetShader(0).SetLight(0, param.mLightDir, param.mLightColor);
            mesh.GetShader(0).SetShininess(param.mShininess);
            mesh.GetShader(0).SetSpecularPower(param.mSpecular); 

            return mesh;
        }

        /// <summary>
        /// Walks the spline again from its start with the adjusted step and places two vertices at
        /// each edge point: one at road height and one mThickness below. The strip is closed like
        /// the top surface. Here param is a copy, so nothing is written back.
        /// </summary>
        private static void CreateBorder
        (
            bool left, 
            TRoadParams param, 
            int segmentCount, 
            VertexPositionColorTexture[] vertices, ref int verticesOffs, 
            short[] indices, ref int indicesOffs
        )
        {
            int vertexCount = (segmentCount + 1) * 2;
            int indexCount = segmentCount * 6;

            int segment = 0;
            float offs = 0.0f;
            int elevationSegment = 0;
            float elevationOffs = 0.0f;

            // The wall's U span is its height relative to the road width, for example 0.5 / 8 =
            // 0.0625; the left and right walls swap which end gets it.
            float texCoordU = param.mThickness / param.mWidth;
            float texU1 = left ? texCoordU : 0.0f;
            float texU2 = left ? 0.0f : texCoordU;
            float texVOffs = 0.0f;
            float vStep = param.mTileScaleV * param.mSegmentLen / param.mWidth;
            for (int i = 0; i < segmentCount; i++)
            {
                TVector3 point, tangent, perp;
                param.mSpline.GetPoint(ref segment, ref offs, out point, out tangent, out perp);
                offs += param.mSegmentLen;
                // After the flip, point + perp is the left edge, matching the top surface's odd
                // vertices.
                perp *= left ? -1 : 1;

                TVector3 point2 = new TVector3(), tangent2, perp2;
                if (param.mElevationSpline != null)
                {
                    param.mElevationSpline.GetPoint(ref elevationSegment, ref elevationOffs, out point2, out tangent2, out perp2);
                }
                elevationOffs += param.mSegmentLen;

                // Shading uses perp's Z before scaling, so a wall facing +Z is brightest and no
                // wall drops below 0.5.
                float diffuse = CMathUtils.Clamp(perp.Dot(new TVector3(0, 0, 1)), 0.5f, 1.0f);

                perp *= param.mWidth * 0.5f;
                Color col = GetVertexColor(param.mTerrain, point + perp, diffuse, 0.0f);

                // Height is sampled only at this wall's edge, in the same order as on the top
                // surface: terrain, then elevation, then the offset.
                float terrainHeight = param.mHeightOffset;
                if (param.mTerrain != null)
                {
                    terrainHeight += param.mTerrain.GetHeightAtPoint(point + perp);
                }
                else if (param.mElevationSpline != null)
                {
                    terrainHeight += point2.mZ;
                }

                int offset = verticesOffs + i * 2;
                vertices[offset].Position = (point + perp).ToXnaVector3();
                // Upper and lower vertices swap slots between the two sides, so the shared index
                // pattern winds the opposite-facing walls in opposite directions.
                vertices[offset].Position.Y = terrainHeight - (left ? 0.0f : param.mThickness);
                vertices[offset].Color = col;
                vertices[offset].TextureCoordinate = new Vector2(texU2, texVOffs);

                vertices[offset + 1].Position = (point + perp).ToXnaVector3();
                vertices[offset + 1].Position.Y = terrainHeight - (left ? param.mThickness : 0.0f);
                vertices[offset + 1].Color = col;
                vertices[offset + 1].TextureCoordinate = new Vector2(texU1, texVOffs);

                texVOffs += vStep;
            }

            vertices[verticesOffs + vertexCount - 1] = vertices[verticesOffs + 1];
            vertices[verticesOffs + vertexCount - 1].TextureCoordinate = new Vector2(texU1, texVOffs);
            vertices[verticesOffs + vertexCount - 2] = vertices[verticesOffs];
            vertices[verticesOffs + vertexCount - 2].TextureCoordinate = new Vector2(texU2, texVOffs);

            //Create face indices
            for (int i = 0; i < segmentCount; i++)
            {
                int quadOffs = indicesOffs + i * 6;
                int vertOffs = verticesOffs + i * 2;

                indices[quadOffs] = (short)(vertOffs);
                indices[quadOffs + 1] = (short)(vertOffs + 1);
                indices[quadOffs + 2] = (short)(vertOffs + 2);
                indices[quadOffs + 3] = (short)(vertOffs + 1);
                indices[quadOffs + 4] = (short)(vertOffs + 3);
                indices[quadOffs + 5] = (short)(vertOffs + 2);
            }

            // Advances by one whole block, closing pair included, so the next wall is written
            // after this one.
            verticesOffs += vertexCount;
            indicesOffs += indexCount;
        }

        /// <summary>
        /// Copies everything before verticesOffs, lowers it by thickness and colors it transparent
        /// grey 0.4, then doubles both offsets. It must run while only the top block is filled;
        /// otherwise the copy would not fit the four blocks.
        /// </summary>
        private static void CreateBottom(float thickness, VertexPositionColorTexture[] vertices, ref int verticesOffs, short[] indices, ref int indicesOffs)
        {
            for (int i = 0; i < verticesOffs; i++)
            {
                vertices[verticesOffs + i] = vertices[i];
                vertices[verticesOffs + i].Position.Y -= thickness;
                vertices[verticesOffs + i].Color = GetVertexColor(null, new TVector3(), 0.4f, 0.0f);
            }

            for (int i = 0; i < indicesOffs; i += 3)
            {
                // Swapping the second and third index reverses each triangle's winding relative to
                // the top, and adding the old vertex count points the indices at the copy.
                indices[indicesOffs + i] = (short)(indices[i] + verticesOffs);
                indices[indicesOffs + i + 1] = (short)(indices[i + 2] + verticesOffs);
                indices[indicesOffs + i + 2] = (short)(indices[i + 1] + verticesOffs);
            }
            
            verticesOffs += verticesOffs;
            indicesOffs += indicesOffs;
        }

        /// <summary>
        /// Without terrain the color is a grey of the diffuse value with the given alpha; for
        /// example, diffuse 1 and alpha 0 give transparent white.
        /// </summary>
        private static Color GetVertexColor(CTerrain terrain, TVector3 position, float diffuse, float alpha)
        {
            Color col = Color.White;
            if (terrain != null)
            {
                col = terrain.GetColorAtPoint(position, diffuse, alpha);
            }
            else
            {
                col = new Color(new Vector4(diffuse, diffuse, diffuse, alpha));
            }
            return col;
        }

        /// <summary>
        /// Builds only the top strip, in arrays of exact size, with white vertices at the constant
        /// mShadowHeight and no terrain sampling. It sets the strip up as an alpha-blended,
        /// stencilled decal that does not write depth, and it rewrites the caller's mSegmentLen the
        /// same way Create does.
        /// </summary>
        internal static CEditMesh CreateShadow(ref TRoadParams param)
        {
            int segmentCount = CMathUtils.Ceiling(param.mSpline.GetTotalLength() / param.mSegmentLen);
            param.mSegmentLen = param.mSpline.GetTotalLength() / segmentCount;

            int vertexCount = (segmentCount + 1) * 2;
            int indexCount = segmentCount * 6;

            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[vertexCount];
            short[] indices = new short[indexCount];

            CEditMesh mesh = new CEditMesh(vertices.Length, indices.Length,
                PrimitiveType.TriangleList, VertexPositionColorTexture.VertexElements, 
                VertexPositionColorTexture.SizeInBytes, true);
                
            int segment = 0;
            float offs = 0.0f;
            
            int uOffs = 1;
            float vOffs = 0.0f;
            float vStep = param.mTileScaleV * uOffs * param.mSegmentLen / param.mWidth;
            for (int i = 0; i < segmentCount; i++)
            {
                TVector3 point, tangent, perp;
                param.mSpline.GetPoint(ref segment, ref offs, out point, out tangent, out perp);
                offs += param.mSegmentLen;
                perp *= param.mWidth * 0.5f;

                int offset = i * 2;
                vertices[offset].Position = (point + perp).ToXnaVector3();
                vertices[offset].Position.Y = param.mShadowHeight;
                vertices[offset].Color = Color.White;
                vertices[offset].TextureCoordinate = new Vector2(uOffs, vOffs);

                vertices[offset + 1].Position = (point - perp).ToXnaVector3();
                vertices[offset + 1].Position.Y = param.mShadowHeight;
                vertices[offset + 1].Color = Color.White;
                vertices[offset + 1].TextureCoordinate = new Vector2(0, vOffs);

                vOffs += vStep;
            }

            vertices[vertexCount - 1] = vertices[1];
            vertices[vertexCount - 1].TextureCoordinate = new Vector2(0, vOffs);
            vertices[vertexCount - 2] = vertices[0];
            vertices[vertexCount - 2].TextureCoordinate = new Vector2(uOffs, vOffs);

            //Create face indices
            for (int i = 0; i < segmentCount; i++)
            {
                int quadOffs = i * 6;
                int vertOffs = i * 2;

                indices[quadOffs] = (short)(vertOffs);
                indices[quadOffs + 1] = (short)(vertOffs + 1);
                indices[quadOffs + 2] = (short)(vertOffs + 2);
                indices[quadOffs + 3] = (short)(vertOffs + 1);
                indices[quadOffs + 4] = (short)(vertOffs + 3);
                indices[quadOffs + 5] = (short)(vertOffs + 2);
            }

            mesh.SetVertices(vertices);
            mesh.SetIndices(indices);
            if (!String.IsNullOrEmpty(param.mShader))
            {
                // Unlike Create, this passes the shadow technique.
                mesh.SetShader(param.mShader, param.mShadowTechnique);
            }
            mesh.GetShader(0).SetDiffuseTexture(0, param.mShadowTexture);
            mesh.GetShader(0).EnableAlphaBlend(true);
            mesh.GetShader(0).EnableDepthWrite(false);
            mesh.GetShader(0).EnableStencil(true);
            mesh.SetRenderOrder(10);

            return mesh;
        }
    }
}
