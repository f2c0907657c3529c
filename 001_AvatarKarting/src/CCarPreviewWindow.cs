/*
 * Draws a 3D preview of the selected car inside a GUI window by building a garage model, an
 * optional avatar and the car model in the car-preview scene, then copying that scene's render
 * target into the window background on each update. OnOpen enables the scene and creates the
 * camera, avatar and garage; the car is created a few updates later in OnUpdate; OnClose disables
 * the scene and destroys all four objects. The car name, colour and flag are held as fields, so
 * they can be set before the car exists. Changing any of them while the car is shown destroys and
 * rebuilds the car model so new shaders and textures take effect.
 */
using System;
using Framework;
using Framework.Gfx;
using Framework.Online;
using Framework.Gui;

using Microsoft.Xna.Framework;

public class CCarPreviewWindow : CWindow
{
    /// <summary>
    /// Counts OnUpdate calls since the window opened; it is used to hold back creation of the car
    /// model until the third update.
    /// </summary>
    private int mUpdateCount;

    private CCamera mCamera;
    private CModel mCarModel;
    private string mCarName;
    private TColor mCarColor;

    private string mEnvMap;
    private string mFlagTexture;
    
    private CAvatarModel mAvatarModel;
    private Microsoft.Xna.Framework.GamerServices.AvatarDescription mAvatarDesc;
    
	private CModel mGarageModel;
	
    /// <summary>
    /// Constructor.
    /// </summary>
    public CCarPreviewWindow(string name, Rectangle rect, int renderOrder) : base(name, rect, CEngine.GetScene(CScene.ID_COMPOSE), renderOrder, true)
    {
        mUpdateCount = 0;
        mCamera = null;
        mCarModel = null;
        // Car record "00" and flag index 0 (the first flag) are the defaults until SetCar and
        // SetFlagTexture are called.
        mCarName = "00";
        mCarColor = new TColor(1.0f, 1.0f, 1.0f);

        // The environment map is the sky texture of track record "00"; if that texture name is
        // empty, InitCar uses the non-reflective body shader.
        mEnvMap = CDatabaseManager.GetTrackDB().GetRecord("00").mSkyTexture;
        mFlagTexture = GetFlagTextureName(0);
        
        mAvatarModel = null;
        mAvatarDesc = null;
		
		mGarageModel = null;
    }

    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CCarPreviewWindow(name, rect, renderOrder);
    }

    public void SetCar(string name)
    {
        mCarName = name;

        // When no car model exists yet, only the name is stored and OnUpdate builds the car later
        // with it.
        if (mCarModel != null)
        {
            EndCar();
            InitCar();
            mUpdateCount = 0;
        }
    }

    /// <summary>
    /// Only stored here; InitAvatar reads it during OnOpen, so the description must be set before
    /// the window opens to have any effect.
    /// </summary>
    public void SetAvatar(Microsoft.Xna.Framework.GamerServices.AvatarDescription desc)
    {
        mAvatarDesc = desc;
    }

    public string GetCar()
    {
        return mCarName;
    }

    public TColor GetColor()
    {
        return mCarColor;
    }

    public string GetFlagTexture()
    {
        return mFlagTexture;
    }

    public void SetColor(int index)
    {
        // The colour database is keyed by the index as a string, e.g. index 3 looks up record "3".
        mCarColor = CDatabaseManager.GetColorDB().GetColor(index.ToString());

        if (mCarModel != null)
        {
            // The rotation is saved before the rebuild and restored afterwards, so the car keeps
            // its current facing when the colour changes.
            TAngle3 prevRotation = mCarModel.GetRotation();
            EndCar();
            InitCar();
            mCarModel.SetRotation(prevRotation);
        }
    }

    /// <param name="index"></param>
    public void SetFlagTexture(int index)
    {
        mFlagTexture = GetFlagTextureName(index);

        if (mCarModel != null)
        {
            TAngle3 prevRotation = mCarModel.GetRotation();
            EndCar();
            InitCar();
            mCarModel.SetRotation(prevRotation);
        }
    }

    /// <param name="index"></param>
    /// <returns>Flag texture name</returns>
    public static string GetFlagTextureName(int index)
    {
        string[] flags = new string[] { "USA", "UK", "Canada", "France", "Germany", "Spain", "Italy", "Sweden", "Japan", "Singapore" };

        // Out-of-range indexes are clamped rather than rejected: -1 gives "USA", and 12 is clamped
        // to 9, giving "cars\\textures\\FlagSingapore".
        index = CMathUtils.Clamp(index, 0, flags.Length - 1);
        return "cars\\textures\\Flag" + flags[index];
    }

    protected override void OnOpen()
    {
        mUpdateCount = 0;
        // The preview scene only renders while the window is open; OnClose disables it again.
        CEngine.GetScene((int)ESceneId.CAR_PREVIEW).Enable(true);
        InitCamera();
        InitAvatar();
		InitGarage();
    }

    protected override void OnClose()
    {
        CEngine.GetScene((int)ESceneId.CAR_PREVIEW).Enable(false);

        EndGarage();
        EndAvatar();
        EndCamera();
        EndCar();
    }

    /// <param name="elapsed"></param>
    protected override void OnUpdate(TTime elapsed)
    {
        mUpdateCount++;

        // Runs on every update, so the window background always shows the latest frame of the
        // preview scene.
        SetBackgroundFromRenderTarget(CEngine.GetScene((int)ESceneId.CAR_PREVIEW));

        if (mCarModel == null)
        {
            // The car is built on the third update after opening, not in OnOpen.
            if (mUpdateCount > 2)
            {
                InitCar();
            }
        }
    }

    private void InitCamera()
    {
        CWindow parent = CWindowManager.GetChildWindow("CarSetupWindow", "CarPreviewWindow");
        // Uses the size of the parent window for the aspect ratio, e.g. 640x480 gives 1.333; if
        // that window cannot be found it falls back to 16:9, about 1.778.
        float aspect = parent != null ? ((float)parent.GetWidth()) / ((float)parent.GetHeight()) : 16.0f/9.0f;
        
        mCamera = CEngine.GetScene((int)ESceneId.CAR_PREVIEW).CreateCamera((int)ECameraId.CAR_PREVIEW, CCamera.EMode.ORTHO, 0.1f, 100, 30);
        mCamera.SetAspectRatio(aspect);
        mCamera.SetPosition(new TVector3(3.0f, 1.2f, 3.0f));
        mCamera.SetTarget(new TVector3(0.0f, 0.8f, -0.1f));
    }

    private void InitCar()
    {
        CCarDatabase.TRecord record = CDatabaseManager.GetCarDB().GetRecord(mCarName);

        mCarModel = CEngine.GetScene((int)ESceneId.CAR_PREVIEW).CreateModel(record.mModelName);

        CMesh shadowMesh = mCarModel.GetMesh("mesh_shadow");
        CMesh primaryMesh = mCarModel.GetMesh("mesh_body");
        // GetFirstMesh and GetNextMesh step through the model's meshes; the loop below ends when
        // GetNextMesh returns null.
        CMesh mesh = mCarModel.GetFirstMesh();

        bool reflectionMap = !String.IsNullOrEmpty(mEnvMap);

        while (mesh != null)
        {
            if (mesh == primaryMesh)
            {
                // The body mesh gets a reflective technique only when an environment map name is
                // set, plus the chosen paint colour and the flag texture in diffuse slot 0 of its
                // first shader.
                mesh.SetShader("shaders\\Car", reflectionMap ? "Reflection" : "NoReflection");
                
                mesh.ReplaceMainColor(mCarColor);
                mesh.GetShader(0).SetDiffuseTexture(0, mFlagTexture);
            }
            else if (mesh == shadowMesh)
            {
                mesh.SetShader("shaders\\Car", "Shadow");
            }
            else
            {
                mesh.SetShader("shaders\\Car", "NoReflection");
            }

            for (int i = 0; i < mesh.GetShaderCount(); i++)
            {
                CShader shader = mesh.GetShader(i);

                // Only the body mesh receives the environment map; the other meshes use techniques
                // without reflection.
                if (mesh == primaryMesh)
                {
                    if (reflectionMap)
                    {
                        shader.SetEnvironmentMap(mEnvMap);
                    }
                }

                // Every shader on every mesh gets the same three lights (strengths 1.0, 0.6 and
                // 0.4) and the same ambient and specular values as the garage, so car and garage
                // are lit alike.
                shader.SetAmbientColor(new TColor(0.2f));
                shader.SetLight(0, new TVector3(0, 1, 0.5f), new TColor(1.0f));
                shader.SetLight(1, new TVector3(1, 0.5f, -1), new TColor(0.6f));
                shader.SetLight(2, new TVector3(-1, 0.5f, -1), new TColor(0.4f));
                shader.SetShininess(1);
                shader.SetSpecularPower(30);
                shader.SetReflectivity(0.3f);
            }

            mesh = mCarModel.GetNextMesh();
        }
    }

    private void InitGarage()
	{
	    mGarageModel = CEngine.GetScene((int)ESceneId.CAR_PREVIEW).CreateModel("models\\garage\\garage");
		if(mGarageModel != null)
		{	
			// The garage sits 0.01 units below the origin.
			mGarageModel.SetPosition(0.0f, -0.01f, 0.0f);
			CMesh mesh = mGarageModel.GetFirstMesh();
			
			while (mesh != null)
			{
                mesh.SetShader("shaders\\Stadium", "Stadium");
			
				for (int i = 0; i < mesh.GetShaderCount(); i++)
				{
					CShader shader = mesh.GetShader(i);
					
					shader.SetAmbientColor(new TColor(0.2f));
					shader.SetLight(0, new TVector3(0, 1, 0.5f), new TColor(1.0f));
					shader.SetLight(1, new TVector3(1, 0.5f, -1), new TColor(0.6f));
					shader.SetLight(2, new TVector3(-1, 0.5f, -1), new TColor(0.4f));
					shader.SetShininess(1);
					shader.SetSpecularPower(30);
					shader.SetReflectivity(0.3f);
				}
			
				mesh = mGarageModel.GetNextMesh();
			}
		}
	}

    private void InitAvatar()
    {
        // With no description, or one that reports it is not valid, no avatar is created and
        // EndAvatar skips the destroy.
        if (mAvatarDesc != null && mAvatarDesc.IsValid)
        {
            mAvatarModel = CEngine.GetScene((int)ESceneId.CAR_PREVIEW).CreateAvatarModel(mAvatarDesc);
            mAvatarModel.SetAmbientColor(new TColor(0.5f));
            mAvatarModel.SetLight(new TVector3(1, -1, -1), new TColor(1.0f));
            mAvatarModel.SetPosition(new TVector3(-1.0f, 0.0f, -1.5f));
            mAvatarModel.SetRotation(new TAngle3(225.0f, 0.0f, 0.0f, true));

            // Scales the avatar to about 1.5 units tall whatever its own height: height 1.8 gives
            // a scale of 0.833, and a height of 0.2 is clamped to 0.5, giving a scale of 3.
            float height = CMathUtils.Clamp(mAvatarDesc.Height, 0.5f, 10.0f);
            mAvatarModel.SetScale(1.5f / height);
        }
    }

    private void EndAvatar()
    {
        if (mAvatarModel != null)
        {
            CEngine.GetScene((int)ESceneId.CAR_PREVIEW).DestroyAvatarModel(ref mAvatarModel);
        }
    }

    private void EndCamera()
    {
        CEngine.GetScene((int)ESceneId.CAR_PREVIEW).DestroyCamera(ref mCamera);
    }

    private void EndCar()
    {
        CEngine.GetScene((int)ESceneId.CAR_PREVIEW).DestroyModel(ref mCarModel);
    }
    
    private void EndGarage()
    {
        CEngine.GetScene((int)ESceneId.CAR_PREVIEW).DestroyModel(ref mGarageModel);
    }
    
    public bool CarAvailableInDemo()
    {
        // Looks up the record of the currently selected car name, not the car model on screen.
        return CDatabaseManager.GetCarDB().GetRecord(mCarName).mAvailableInDemo;
    }
    
    /// <param name="stickPos"></param>
    public void RotateCar(float stickPos)
    {
    }
}
