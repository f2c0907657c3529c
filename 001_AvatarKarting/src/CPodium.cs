/*
 * Builds the end-of-race podium scene. It places the podium at a spline labelled "building" and
 * sets the podium camera as the only camera, orbiting that spot. It then creates the podium model
 * with the first three drivers' flags, hides every car underground and moves the first three
 * drivers' avatars onto the steps with preset animations. The first entry in the driver list takes
 * the highest step. Update advances the camera and avatars and returns true until the camera's
 * orbit completes, so callers keep calling it while it returns true.
 */
using Framework;
using Framework.Gfx;
using Microsoft.Xna.Framework.GamerServices;

public class CPodium
{
    // data members

    private CArray<CAvatarModel> mAvatars;
    private TVector3 mCenter;
    private CPodiumCamera mCamera;

    // methods

    public CPodium(CArray<CDriver> drivers, CArray<CBezierSpline> splineList, CTerrain terrain, CScene scene)
    {
        mAvatars = new CArray<CAvatarModel>();

        // The centre is 18.2 units above the terrain at the matching spline's start.
        mCenter = FindPosition(splineList, "building", terrain, 18.2f);

        mCamera = CCameraManager.GetPodiumCamera();
        CCameraManager.SetFirstCamera(ECameraId.PODIUM);
        CCameraManager.DisableSecondCamera();
        float startAngleDeg = 230.0f;
        // The camera orbits a point 1.5 units above the podium centre, starting at 230 degrees.
        mCamera.Reset(mCenter + new TVector3(0.0f, 1.5f, 0.0f), 20, 6.0f, 0.4f, startAngleDeg);

        CModel model = scene.CreateModel("models\\stadium\\podium");
        if (model != null)
        {
            model.SetPosition(mCenter);
            model.SetRotation(new TAngle3(180.0f, 0.0f, 0.0f, true));

            // Flags are changed only when the model was created.
            ChangeFlagTextures(model, drivers);
        }

        for (int i = 0; i < drivers.Size(); i++)
        {
            CCar car = drivers.Get(i).GetCar();
            car.HideUnderground();

            // Only the first three drivers get avatars on the podium; every car, including theirs,
            // is hidden.
            if (i < 3)
            {
                CAvatarModel avatar = car.DetachAvatar();
                if (avatar != null)
                {
                    PlaceAvatarInPodium(avatar, i);
                }
            }
        }
    }

    private void ChangeFlagTextures(CModel model, CArray<CDriver> drivers)
    {
        string[] flagNames =
        {
            "mesh_flag1",
            "mesh_flag2",
            "mesh_flag3"
        };
        
        for (int i = 0; i < flagNames.Length; i++)
        {
            CMesh mesh = model.GetMesh(flagNames[i]);
            if (mesh != null)
            {
                // Flag i shows driver i's flag at a max distance of 1000. Flags without a driver
                // get a max distance of 0.
                if (i < drivers.Size())
                {
                    string flagTexture = drivers.Get(i).GetCar().GetParams().mFlagTexture;
                    mesh.GetShader(0).SetDiffuseTexture(0, flagTexture); 

                    mesh.SetMaxDistance(1000.0f);
                }
                else
                {
                    mesh.SetMaxDistance(0.0f);
                }
            }
        }
    }

    public bool Update(TTime elapsed)
    {
        mCamera.Update(elapsed);

        for (int i = 0; i < mAvatars.Size(); i++)
        {
            mAvatars.Get(i).UpdateAnimation(elapsed, true);
        }

        return !mCamera.OrbitCompleted();
    }

    private void PlaceAvatarInPodium(CAvatarModel avatar, int index)
    {
        // Index 0 is the middle and highest step at y 1.32. Indices 1 and 2 stand 1.4 to either
        // side along z, at 1.07 and 0.83. Each position is an offset from mCenter.
        TVector3[] positions = new TVector3[3]
        {
            new TVector3(0.0f, 1.32f, 0.0f),
            new TVector3(0.0f, 1.07f, 1.4f),
            new TVector3(0.0f, 0.83f, -1.4f),
        };
        AvatarAnimationPreset[] animationPresets = new AvatarAnimationPreset[3]
        {
            AvatarAnimationPreset.Celebrate,
            AvatarAnimationPreset.Wave,
            AvatarAnimationPreset.Clap,
        };

        avatar.SetPosition(positions[index] + mCenter);
        avatar.SetRotation(new TAngle3(270.0f, 0.0f, 0.0f, true));
        // The custom animation and cache are cleared so the preset replaces whatever the avatar
        // was playing.
        avatar.RemoveCustomAnimation();
        avatar.ClearAnimationCache();
        avatar.PlayDefaultAnimation(animationPresets[index]);

        mAvatars.Add(avatar); 
    }

    private TVector3 FindPosition(CArray<CBezierSpline> splineList, string name, CTerrain terrain, float heightOffset)
    {
        // The fallback position is (200, 0, 200) when no label contains the name. The search
        // starts at list index 1 and stops at the first match.
        TVector3 position = new TVector3(200.0f, 0.0f, 200.0f);
        for (int i = 1; i < splineList.Size(); i++)
        {
            CBezierSpline spline = splineList.Get(i);
            if (spline.GetLabel().Contains(name))
            {
                position = spline.GetStartPoint();
                // Without terrain, the height starts from 0 before the offset is added.
                position.mY = terrain != null ? terrain.GetHeightAtPoint(position) : 0.0f;
                position.mY += heightOffset;
                break;
            }
        }
        return position;
    }
}
