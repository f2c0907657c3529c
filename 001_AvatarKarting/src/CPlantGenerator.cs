/*
 * Places vegetation along the track's Bezier splines. Init reads each spline's label as a
 * comma-separated list of plant database names. A record marked for single instance becomes one
 * model at the spline's start, while multi-instance records add scattered points into shared
 * position, rotation and scale lists through InitVegetation. After all splines are scanned, those
 * lists become one mesh batch (with an optional shadow batch) and/or one billboard batch, with
 * heights taken from the terrain when one is given and 0 otherwise.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using Framework;
using Framework.Gfx;
using Framework.Logic;

public static class CPlantGenerator
{
    public static void Init(CArray<CBezierSpline> splineList, CTerrain.TParams terrainParam, CTerrain terrain, Random randGen)
    {
        CArray<TVector3> posList = new CArray<TVector3>();
        CArray<TAngle3> rotList = new CArray<TAngle3>();
        CArray<float> scaleList = new CArray<float>();
        
        CPlantDatabase.TRecord dbRecord = new CPlantDatabase.TRecord();

        // Starts at index 1, so the first spline in the list never produces vegetation.
        for (int i = 1; i < splineList.Size(); i++)
        {
            // Multiple vegetation types could be separated by a comma
            String groupString = splineList.Get(i).GetLabel();
            // Names are not trimmed, so a label like "a, b" looks up "a" and " b".
            String[] groupNames = groupString.Split(new char[] { ',' });
            for (int j = 0; j < groupNames.Length; j++)
            {
                CPlantDatabase.TRecord record = CDatabaseManager.GetPlantDB().GetRecord(groupNames[j]);
                if (record.IsValid())
                {
                    if (record.mMultipleInstances)
                    {
                        // Each multi-instance match overwrites dbRecord, so the batches built
                        // below use the model, shader and billboard settings of the last such
                        // record found, even for points added by earlier groups.
                        dbRecord = record;
                        InitVegetation(splineList.Get(i), record, terrainParam, terrain, randGen, posList, rotList, scaleList);
                    }
                    else
                    {
                        // Single instance objects don't need to be batched
                        CreateModel(CEngine.GetScene(EScene.TRACK), record, splineList.Get(i), terrain);
                    }
                }
            }
        }

        // dbRecord changes from its default only when a valid multi-instance record was seen,
        // which is also the only case in which the shared lists get filled.
        if (dbRecord.IsValid())
        {
            CScene scene = CEngine.GetScene(EScene.TRACK);
            
            if (!String.IsNullOrEmpty(dbRecord.mModel))
            {
                // Create mesh batch
                if (dbRecord.mShadow && CPlatform.IsXbox())
                {
                    // Shadows are built only on Xbox and only for records that ask for them, from
                    // the same lists and before the main batch.
                    CreateShadows(scene, dbRecord, posList, rotList, scaleList, terrain);
                }
                CreateMeshBatch(scene, dbRecord, posList, rotList, scaleList);
            }

            // Billboards reuse the mesh batch's positions, so a record with both a model and a
            // billboard name gets both at every point.
            if (!String.IsNullOrEmpty(dbRecord.mBillboardName))
            {   
                // Create billboard batch
                CreateBillboards(scene, dbRecord, posList, terrain);
            }
        }
    }

    /// <summary>
    /// Appends points for one spline to the three lists and keeps them index-aligned: every Add to
    /// posList is paired with one to rotList and one to scaleList. Yaw advances 60 degrees after
    /// every added point, so neighbouring plants cycle through six headings.
    /// </summary>
    private static void InitVegetation(CBezierSpline spline, CPlantDatabase.TRecord record, CTerrain.TParams param, CTerrain terrain, Random randGen, CArray<TVector3> posList, CArray<TAngle3> rotList, CArray<float> scaleList)
    {
        TVector3[] points, tangents, normals, forks, forkTangents, forkNormals;
        TAngle3 angle = new TAngle3();
        TAngle radiansBetweenInstances = new TAngle(60.0f, true); // 6 instances per section

        bool closed = false;
        int sectionCount = spline.GetSectionCount();
        // With 10 sections, sectionCount becomes (10 - 2) / 2 = 4, so sections 0 to 3 are walked,
        // and each is paired below with section 10 - 2 - i, giving 8, 7, 6 and 5. With fewer than
        // 4 sections, every section is walked on its own.
        if (sectionCount >= 4)
        {
            // The track is closed, all sections but the 2 at each end will lie on both sides of the track
            sectionCount = (spline.GetSectionCount() - 2) / 2;
            closed = true;
        }

        for (int i = 0; i < sectionCount; i++)
        {
            // At each fixed interval along the section obtain the point, tangent and normal
            if (record.mMultipleInstances)
            {
                spline.GetSectionPoints(i, record.mSpacing, out points, out tangents, out normals);
            }
            else
            {
                // A single instance exactly in the middle of the section is used for static vegation
                points = new TVector3[1];
                tangents = new TVector3[1];
                normals = new TVector3[1];

                int section = i;
                float time = 0.0f;
                spline.GetPoint(ref section, ref time, out points[0], out tangents[0], out normals[0]);

                // Set model rotation to match the section tangent direction
                angle.mYaw = tangents[0].GetAngleXZ();
            }

            // Multiple instances are generated at a fixed distance along the section path, this means
            // points will be close together when the direction of the track changes significantly. Since
            // we have a muliple point spanning the section the first point will be very close to the 
            // last point of the previous section, this cause z-fighting due to loss of floating point
            // accuracy, therefore we skip the first point in all but the first section (which has no
            // previous section)
            int skip = (i == 0) ? 0 : 1;

            for (int j = skip; j < points.Length; j++)
            {
                TVector3 position = points[j];

                if (record.mMultipleInstances)
                {
                    RandomlyDisplacePoint(randGen, ref position, record.mDisplacementRadius);
                }            
                
                if (terrain != null)
                {
                    // Y is replaced outright: the spline point's own height is discarded in favour
                    // of the terrain height plus the record's offset.
                    position.mY = terrain.GetHeightAtPoint(position) + record.mHeightOffset;
                }
                else
                {
                    position.mY = 0.0f;
                }
                posList.Add(position);
                rotList.Add(angle);
                // NextDouble is in [0, 1), so the scale lies in [0.75, 1.25); for example 0.9
                // gives 1 + 0.5 * 0.4 = 1.2.
                scaleList.Add(1.0f + 0.5f * (float)(randGen.NextDouble() - 0.5));
               
                angle.mYaw = angle.mYaw + radiansBetweenInstances;
                
                // If the track is closed we want to generate the instances on both sides,
                // so obtain the points from the next/previous track section
                if (closed)
                {
                    // Get the point on the other side of the track
                    spline.GetSectionPoints(spline.GetSectionCount() - 2 - i, record.mSpacing, out forks, out forkTangents, out forkNormals);

                    if (j < forks.Length)
                    {
                        // Indexing from the end walks the partner section backwards, so point j of
                        // section i is matched with the j-th point counted from the far end. When
                        // the partner has fewer points, the check above drops the extra j values.
                        TVector3 forkPosition = forks[forks.Length - 1 - j];
                        
                        RandomlyDisplacePoint(randGen, ref forkPosition, record.mDisplacementRadius);

                        if (terrain != null)
                        {
                            forkPosition.mY = terrain.GetHeightAtPoint(forkPosition) + record.mHeightOffset;
                        }
                        else
                        {
                            forkPosition.mY = 0.0f;
                        }
                        posList.Add(forkPosition);
                        rotList.Add(angle);
                        scaleList.Add(1.0f + 0.5f * (float)(randGen.NextDouble() - 0.5));

                        angle.mYaw = angle.mYaw + radiansBetweenInstances;

                        // The model spacing is randomized, wedge models in at closer spacing to connect section
                        float forkLength = (forkPosition - position).Length();
                        // A gap of 7 units with spacing 2 gives Ceiling(3.5) = 4, and the loop
                        // adds 3 wedge points at 1/4, 2/4 and 3/4 of the way from position to
                        // forkPosition; a gap of at most one spacing adds none.
                        int wedgeModels = CMathUtils.Ceiling(forkLength / record.mSpacing);
                        for ( int extra = 1; extra < wedgeModels; extra++ )
                        {
                            float forkPoint = (float)extra / (float)wedgeModels;
                            TVector3 wedgePosition = position.Lerp(forkPosition, forkPoint);
                            RandomlyDisplacePoint(randGen, ref wedgePosition, record.mDisplacementRadius);

                            if (terrain != null)
                            {
                                wedgePosition.mY = terrain.GetHeightAtPoint(wedgePosition) + record.mHeightOffset;
                            }
                            else
                            {
                                wedgePosition.mY = 0.0f;
                            }
                            posList.Add(wedgePosition);
                            rotList.Add(angle);
                            scaleList.Add(1.0f + 0.5f * (float)(randGen.NextDouble() - 0.5));

                            angle.mYaw = angle.mYaw + radiansBetweenInstances;
                        }
                    }
                }
            }           
        }
    }

    private static void RandomlyDisplacePoint(Random randGen, ref TVector3 point, float maxDist)
    {
        // Randomize point to inject variation into model placement
        double dX = ((randGen.NextDouble() - 0.5) * 2.0 * maxDist);
        double dZ = ((randGen.NextDouble() - 0.5) * 2.0 * maxDist);

        point.mX = point.mX + (float)dX;
        point.mZ = point.mZ + (float)dZ;
    }

    private static void CreateMeshBatch(CScene scene, CPlantDatabase.TRecord record, CArray<TVector3> posList, CArray<TAngle3> rotList, CArray<float> scaleList)
    {
        // Scales are passed only for multi-instance records; otherwise null is given in their
        // place.
        CEditMesh mesh = scene.CreateMeshBatch(record.mModel, posList, rotList, record.mMultipleInstances ? scaleList : null, false, new TVector3(), null, 0.0f);

        mesh.SetShader(record.mShader, record.mTechnique);
        mesh.GetShader(0).EnableAlphaTest(true);

        mesh.GetShader(0).SetAmbientColor(new TColor(record.mAmbient));
        // The batch gets the record's ambient colour, one fixed light vector at full strength,
        // alpha test on and fog off.
        mesh.GetShader(0).SetLight(0, new TVector3(-0.4f, 1.0f, 0.5f), new TColor(1.0f));
        mesh.GetShader(0).SetFogEnabled(false);
    }

    private static void CreateShadows(CScene scene, CPlantDatabase.TRecord record, CArray<TVector3> posList, CArray<TAngle3> rotList, CArray<float> scaleList, CTerrain terrain)
    {
        // Records with a negative height offset get no shadow batch.
        if (record.mHeightOffset >= 0.0f)
        {
            CEditMesh mesh = scene.CreateMeshBatch(record.mModel, posList, rotList, record.mMultipleInstances ? scaleList : null, true, new TVector3(-0.3f, 1.0f, 0.4f), terrain, 0.02f);

            // Uses the record's shader file with the Shadow technique, alpha blended, with stencil
            // and without depth writes, at render order 10.
            mesh.SetShader(record.mShader, "Shadow");
            mesh.GetShader(0).EnableAlphaTest(true);
            mesh.GetShader(0).EnableAlphaBlend(true);
            mesh.GetShader(0).EnableDepthWrite(false);
            mesh.GetShader(0).EnableStencil(true);
            mesh.GetShader(0).SetFogEnabled(false);
            mesh.SetRenderOrder(10);
        }
    }

    private static void CreateBillboards(CScene scene, CPlantDatabase.TRecord record, CArray<TVector3> posList, CTerrain terrain)
    {
        // Capacity is one billboard per collected position, and all of them are made active.
        CBillboardBatch batch = scene.CreateBillboardBatch("shaders\\Billboard", false, posList.Size(), record.mBillboardName);

        batch.GetShader().EnableAlphaTest(true);
        batch.GetShader().SetFogEnabled(false);
        batch.SetActiveBillboards(batch.GetMaxBillboards());

        TVector2 minUV = new TVector2(0.0f, 0.0f);
        TVector2 maxUV = new TVector2(1.0f, 1.0f);

        for (int i = 0; i < posList.Size(); i++)
        {
            // The red channel of the terrain colour at the point becomes the per-billboard
            // transmit value; without terrain the colour is white, so transmit is 1.
            Color col = (terrain == null ? Color.White : terrain.GetColorAtPoint(posList.Get(i), 1.0f, 1.0f));
            TColor tcol = new TColor(col.ToVector3());
            float transmit = tcol.GetRed();
       
            // Every billboard uses the record's size and the full texture; the flag (i & 1) != 0
            // is true for odd indices, so it alternates between consecutive billboards.
            batch.SetBillboardData(i, posList.Get(i), new TVector2(record.mBillboardSizeX, record.mBillboardSizeY), minUV, maxUV, transmit, 0.0f, ((i & 1) != 0), false);
        }
    
        batch.UpdateBoundingBox(record.mBillboardSizeX);
        batch.UpdateVertexBuffer();
    }

    /// <summary>
    /// Places one unbatched model at the start of the spline (section 0, time 0), turned to the
    /// tangent's heading in the XZ plane. It gives each shader of each mesh the record's ambient
    /// colour, three fixed lights of strength 1.0, 0.6 and 0.4, and no fog.
    /// </summary>
    private static void CreateModel(CScene scene, CPlantDatabase.TRecord record, CBezierSpline spline, CTerrain terrain)
    {
        // Aim it down the track at first section
        int section = 0;
        float time = 0.0f;

        TVector3 position, tangent, normal;
        spline.GetPoint(ref section, ref time, out position, out tangent, out normal);
 
        position.mY = terrain != null ? terrain.GetHeightAtPoint(position) + record.mHeightOffset : 0.0f;
        TAngle3 angle = new TAngle3(tangent.GetAngleXZ(), new TAngle(), new TAngle());

        CModel model = scene.CreateModel(record.mModel);
        model.SetPosition(position);
        model.SetRotation(angle);       

        CMesh mesh = model.GetFirstMesh();
        while (mesh != null)
        {
            mesh.SetShader(record.mShader, record.mTechnique);
            for (int i=0; i<mesh.GetShaderCount(); i++)
            {
                mesh.GetShader(i).SetAmbientColor(new TColor(record.mAmbient));
                mesh.GetShader(i).SetLight(0, new TVector3( 0.0f, 1.0f, 0.5f), new TColor(1.0f));
                mesh.GetShader(i).SetLight(1, new TVector3( 1.0f, 0.5f, -1.0f), new TColor(0.6f));
                mesh.GetShader(i).SetLight(2, new TVector3(-1.0f, 0.5f, -1.0f), new TColor(0.4f));
                mesh.GetShader(i).SetFogEnabled(false);
            }
            
            mesh = model.GetNextMesh();
        }
    }
}
