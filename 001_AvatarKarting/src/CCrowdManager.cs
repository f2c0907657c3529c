/// <summary>
/// Builds a stadium crowd: a separate crowd scene holds a row of randomly generated avatars, and a
/// billboard batch placed in the caller's scene at the given offset is textured from that scene.
/// The constructor does all setup. Update, called with the elapsed time, copies the crowd scene's
/// render target onto every billboard batch and advances the avatar animations, but only on Xbox,
/// where a looping crowd sound is also created for PlaySound to start. Release frees the sound and
/// clears and disables the crowd scene. Two private helpers can build a crowd batch from evenly
/// spaced spline positions snapped to terrain height.
/// </summary>
public class CCrowdManager
{
    private Framework.Gfx.CScene mScene;
    private Framework.Audio.CSource mSound;
    private Framework.TVector3 mStadiumCenter;
    private Framework.CArray<Framework.Gfx.CBillboardBatch> mBatches;
    private Framework.CArray<Framework.Gfx.CAvatarModel> mAvatars;

    public CCrowdManager(Framework.TVector3 offset,
                         Framework.Gfx.CScene scene,
                         Framework.CArray<Framework.CBezierSpline> splineList,
                         Framework.Gfx.CTerrain terrain)
    {
        // The crowd scene comes from the engine by id, not from the scene parameter; the
        // billboards below go into the parameter scene and show this one through AssignTextures.
        mScene = Framework.Gfx.CEngine.GetScene((int)ESceneId.CROWD);
        mScene.Enable(true);

        Framework.Gfx.CCamera camera = mScene.CreateCamera((int)ECameraId.CROWD, Framework.Gfx.CCamera.EMode.PERSPECTIVE, 1.0f, 100.0f, 10.0f);
        camera.ScaleAspectRatio(4.0f);

        CCrowdDatabase crowdDB = CDatabaseManager.GetCrowdDB();

        // create billboard boards
        mBatches = new Framework.CArray<Framework.Gfx.CBillboardBatch>();
        mBatches.Add(crowdDB.CreateBillboards("grada_o", scene, offset));

        // create avatars
        CCrowdDatabase.TRecord gradaParam = crowdDB.GetRecord("grada_o1");

        mAvatars = new Framework.CArray<Framework.Gfx.CAvatarModel>();

        float avatarSpacing = 1.50f;
        float avatarYpos = -0.84f;
        float avatarZpos = 10.0f;
        // One avatar is made for each texture frame of record grada_o1.
        int avatarCount = gradaParam.mParams.mTextureFrames;

        Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset[] animPreset =
        {
            Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset.Clap,
            Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset.Stand0,
            Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset.Stand1,
            Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset.Clap,
            Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset.Stand2,
            Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset.Stand3,
            Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset.Clap,
            Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset.Stand4
        };

        for (int i = 0; i < avatarCount; i++)
        {
            Framework.Gfx.CAvatarModel avatarModel = mScene.CreateAvatarModel(Microsoft.Xna.Framework.GamerServices.AvatarDescription.CreateRandom());

            // Centres the row on x = 0: with 4 avatars at spacing 1.5 the shift is 1.5*4*0.5 -
            // 0.75 = 2.25, giving -2.25, -0.75, 0.75 and 2.25.
            float x = i * avatarSpacing - (avatarSpacing * avatarCount * 0.50f - avatarSpacing * 0.50f);
            avatarModel.SetPosition(x, avatarYpos, avatarZpos);
            // Presets repeat every eight avatars, so avatar 8 plays Clap like avatar 0.
            avatarModel.PlayDefaultAnimation(animPreset[i % animPreset.Length]);

            // Start times are staggered by i * 120, so avatars that share a preset are not in
            // step.
            avatarModel.SetAnimationTime(new Framework.TTime(i * 120));
            mAvatars.Add(avatarModel);
        }

        // Off Xbox, mSound stays null, and PlaySound and Release check for that.
        if (Framework.CPlatform.IsXbox() == true)
        {
            // create sound
            mSound = Framework.Audio.CEngine.CreateSoundSource("crowd", Framework.Audio.CSource.EFilter.PULSE_MID, true);
        }

        mStadiumCenter = offset;
    }

    // Release ///////////////////////////////////////////////////////////////
    public void Release()
    {
        if (mSound != null)
        {
            Framework.Audio.CEngine.DestroySoundSource(ref mSound);
        }

        // Leaves the crowd scene empty and disabled; the constructor enables it again.
        mScene.Clear();
        mScene.Enable(false);
    }

    // CreateCrowdAlongSpline ////////////////////////////////////////////////
    private Framework.Gfx.CBillboardBatch CreateCrowdAlongSpline(
        Framework.Gfx.CScene scene,
        Framework.Gfx.TCrowdParams param,
        Framework.CBezierSpline spline,
        Framework.Gfx.CTerrain terrain)
    {
        Framework.Gfx.CBillboardBatch crowdBatch = null;

        // With no spline, nothing is created and null is returned.
        if (spline != null)
        {
            Framework.CArray<Framework.TVector3> posList = new Framework.CArray<Framework.TVector3>();
            GetCrowdPosAlongSpline(spline, param.mHorizontalSpacing, posList, terrain);

            crowdBatch = scene.CreateCrowd(param, posList);
        }

        return crowdBatch;
    }

    // GetCrowdPosAlongSpline ////////////////////////////////////////////////
    private void GetCrowdPosAlongSpline(Framework.CBezierSpline spline,
        float spacing,
        Framework.CArray<Framework.TVector3> posList,
        Framework.Gfx.CTerrain terrain)
    {
        // Null inputs or a spacing of zero or less leave posList unchanged.
        if ((spline != null) && (posList != null) && (spacing > 0.0f))
        {
            int currentRootIndex = 0;
            float currentLength = 0.0f;

            float splineTotalLength = spline.GetTotalLength();
            int splineTotalBillboards = Framework.CMathUtils.Floor(splineTotalLength / spacing);
            float remainderLength = splineTotalLength - splineTotalBillboards * spacing;
            // Spreads the leftover length over all samples. Length 10 with spacing 3 gives 3
            // samples, a remainder of 1 and a step of 3.33, so samples fall at 0, 3.33 and 6.67. A
            // spline shorter than spacing gives 0 samples, and the loop adds nothing.
            float segmentLength = spacing + remainderLength / splineTotalBillboards;

            // Starts at the origin, so a first sample nearer than spacing to the origin is not
            // added.
            Framework.TVector3 lastPosition = new Framework.TVector3();
            for (int i = 0; i < splineTotalBillboards; i++)
            {
                Framework.TVector3 point, tangent, normal;

                // Root index and length are passed by ref, so whatever the call leaves in them
                // carries into the next sample.
                spline.GetPoint(ref currentRootIndex, ref currentLength, out point, out tangent, out normal);

                currentLength += segmentLength;

                // Distance is measured before the terrain height replaces Y.
                if ((point - lastPosition).Length() >= spacing)
                {
                    lastPosition = point;
                    if (terrain != null)
                        point.mY = terrain.GetHeightAtPoint(point);
                    posList.Add(point);
                }
            }
        }
    }

    // PlaySound /////////////////////////////////////////////////////////////
    public void PlaySound()
    {
        if (mSound != null)
        {
            // The volume is set before playback begins.
            UpdateSoundVolume();

            mSound.Play();
        }
    }

    // Update ////////////////////////////////////////////////////////////////
    public void Update(Framework.TTime elapsed)
    {
        // On other platforms, only UpdateSoundVolume runs.
        if (Framework.CPlatform.IsXbox() == true)
        {
            AssignTextures();

            AnimateAvatars(elapsed);
        }

        UpdateSoundVolume();
    }

    // AssignTextures /////////////////////////////////////////////////////////
    private void AssignTextures()
    {
        for (int i = 0, count = mBatches.Size(); i < count; i++)
        {
            mBatches.Get(i).SetTextureFromRenderTarget(mScene);
        }
    }

    // AnimateAvatars /////////////////////////////////////////////////////////
    private void AnimateAvatars(Framework.TTime elapsed)
    {
        for (int i = 0, count = mAvatars.Size(); i < count; i++)
        {
            mAvatars.Get(i).UpdateAnimation(elapsed, true);
        }
    }

    // UpdateSoundVolume /////////////////////////////////////////////////////
    private void UpdateSoundVolume()
    {
    }
}
