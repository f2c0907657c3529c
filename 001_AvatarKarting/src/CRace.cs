using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using System;
using Microsoft.Xna.Framework.Storage;
using System.IO;
using Framework;
using Framework.Gfx;
using Framework.Phys;
using Framework.Logic;
using Framework.Input;
using Framework.Audio;
using AvatarKarting;

//-------------------------------------------------------------------------------------------------
// Name:	CRace
// Desc:	Manages all the elements in a race.
// Date:	2011/08/31
//-------------------------------------------------------------------------------------------------
public class CRace
{
	public enum EState
	{
		LOADING,		// Loading and initialising resources
		INTRO,			// Intro animation
		WAITING,		// Waiting for all the players to be loaded
		COUNTDOWN,		// Before the start
		RUNNING,		// All cars are running
		FINISHING,		// First driver has crossed the finish line and there are still human drivers to finish
		FINISHED,		// All drivers have finished, but results window is sill on display
		REWINDING,		// The game is being rewinded
		PODIUM			// Podium ceremony
	};

	protected CRaceParams mParams;		            // Race parameters
	private CTerrain mTerrain;				        // Track terrain
	private CTrack mTrack;					        // Race course
	private CArray<CDriver> mDrivers;		        // Car drivers
	private TTime mStartCountdown;			        // Game begins when this timer reaches 0
	private TTime mFinishDelay;				        // After a human driver finishes the race the game still runs this time, then the race ends.
	private TTime mNotifyPosDelay;			        // Timer to send the position to the drivers from time to time
	protected EState mState;				        // State of the race
	private int mLoadingStep;				        // Loading step
	private CGridLights mGridLights;		        // Lights at the start line
	protected CCar mFirstHumanCar;			        // Med. The first car assigned to a human driver
	private CCar mSecondHumanCar;			        // Med. The second car assigned to a human driver
	private CArray<CBezierSpline> mSplineList;	    // List of splines loaded from the track SVG file
	private CBezierSpline mElevationSpline;		    // Spline with the elevation of the road over distance
	private Random mRandGen;                        // Random number generator
	private CPodium mPodium;				        // Podium ceremony object. Only used at the end of a race.
	private CCrowdManager mCrowd;			        // Public faking the crowds making sounds.
	private int mUpdateCounter;				        // Update invocation counter
	private Comparison<CDriver> mComparison;        // Comparison delegate.

	//---------------------------------------------------------------------------------------------
	// Name:	CRace
	// Desc:	Constructor.
	//---------------------------------------------------------------------------------------------
	public CRace()
	{
		mParams = CRaceParams.Global();

		Framework.Phys.CEngine.EnableCollisions(true);

		mTerrain = null;
		mStartCountdown = new TTime(mParams.mSecondsToStart * 1000);
		mFinishDelay = new TTime(mParams.mSecondsAfterFinish * 1000);
		mNotifyPosDelay = new TTime();
		mState = EState.LOADING;
		mLoadingStep = 0;
		// The lights get 25%, 75% and 25% of the countdown time; with 4 seconds that is 1, 3 and 1
		// seconds.
		mGridLights = new CGridLights(mStartCountdown * 0.25f, mStartCountdown * 0.75f, mStartCountdown * 0.25f,
								mParams.SplitScreen() ? "SplitScreenRaceWindow" : "RaceWindow");
		mFirstHumanCar = null;
		mSecondHumanCar = null;
		mSplineList = null;
		mElevationSpline = null;
		mRandGen = new Random();
		mPodium = null;
		mCrowd = null;
        mUpdateCounter = 0;
		mComparison = CompareDriver;

		RegisterDebugControls(CReader.First());
	}

	//---------------------------------------------------------------------------------------------
	// Name:	RegisterDebugControls
	// Desc:	Register actions to show debug information.
	//---------------------------------------------------------------------------------------------
	private void RegisterDebugControls(CReader reader)
	{
    }

	//---------------------------------------------------------------------------------------------
	// Name:	GetState
	// Desc:	Returns the current state.
	//---------------------------------------------------------------------------------------------
    public EState GetState()
    {
        return mState;
    }

	//---------------------------------------------------------------------------------------------
	// Name:	InitSplines
	// Desc:	Initial splines.
	//---------------------------------------------------------------------------------------------
	private void InitSplines()
	{
		// Get spline
		string path = Path.Combine(StorageContainer.TitleLocation, mParams.mTrackData.mSplineFileName.Replace('\\', Path.DirectorySeparatorChar));
		mSplineList = CBezierSplineLoader.LoadSVG(path);

		// Scale splines to match terrain dimensions
		for (int s = 0; s < mSplineList.Size(); ++s)
		{
			mSplineList[s].ScaleTo(mParams.mTrackData.mTerrainLengthX, mParams.mTrackData.mTerrainLengthZ);
		}

		// Get spline
		path = Path.Combine(StorageContainer.TitleLocation, mParams.mTrackData.mElevationFileName.Replace('\\', Path.DirectorySeparatorChar));
		// Only the first spline of the elevation file is used.
		mElevationSpline = CBezierSplineLoader.LoadSVG(path)[0];

		// Scale splines to match terrain dimensions
		mElevationSpline.ScaleTo(mSplineList[0].GetTotalLength(), mParams.mTrackData.mTerrainMaxHeight);

		// Only the road spline (index 0) and the elevation are reversed; crowd and other splines
		// keep their direction.
		if (mParams.mReverseTrack)
		{
			mSplineList[0].Reverse();
			mElevationSpline.Reverse();
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	InitScenery
	// Desc:	Initial scenery.
	//---------------------------------------------------------------------------------------------
	private void InitScenery(CScene scene, CArray<CBezierSpline> splineList)
	{
        // Create environment
		CTerrain.TParams terrainParams = new CTerrain.TParams();
		terrainParams.mHeightMap = mParams.mTrackData.mTerrainHeightmap;
		terrainParams.mLightMap = mParams.mTrackData.mTerrainLightmap;
		terrainParams.mBlendMap = mParams.mTrackData.mTerrainBlendmap;
		terrainParams.mLengthX = mParams.mTrackData.mTerrainLengthX;
		terrainParams.mLengthZ = mParams.mTrackData.mTerrainLengthZ;
		terrainParams.mMaxHeight = mParams.mTrackData.mTerrainMaxHeight;
		terrainParams.mNumSectorsX = 1;
		terrainParams.mNumSectorsZ = 1;
		terrainParams.mTexture0 = mParams.mTrackData.mTerrainTexture0;
		terrainParams.mTexture1 = mParams.mTrackData.mTerrainTexture1;
		terrainParams.mTexture2 = mParams.mTrackData.mTerrainTexture2;
		terrainParams.mTexture3 = mParams.mTrackData.mTerrainTexture3;
		terrainParams.mNormalMapSuffix = null;
		terrainParams.mTextureRepeat = mParams.mTrackData.mTerrainTextureRepeat;
		terrainParams.mDetailRepeat = mParams.mTrackData.mTerrainDetailRepeat;
		terrainParams.mShader = mParams.mTrackData.mTerrainShader;
		terrainParams.mFogEnabled = false;
		terrainParams.mFogColor = new TColor();
		terrainParams.mFogDistance = 5000.0f;
		terrainParams.mLight0Dir = new TVector3(0.0f, 1.0f, 0f);
		terrainParams.mLight0Color = new TColor(1.0f);
		terrainParams.mShininess = mParams.mTrackData.mTerrainShininess;
		terrainParams.mSpecular = mParams.mTrackData.mTerrainSpecular;

		// Create terrain
		if (!string.IsNullOrEmpty(terrainParams.mHeightMap))
		{
			mTerrain = scene.CreateTerrain(terrainParams);
		}

		// Create plants
		CPlantGenerator.Init(splineList, terrainParams, mTerrain, mRandGen);
	}

	//---------------------------------------------------------------------------------------------
	// Name:	InitStadium
	// Desc:	Initialises the stadium.
	//---------------------------------------------------------------------------------------------
	private void InitStadium(CScene scene)
	{
		// Create model (nodes and meshes)
		CModel model = scene.CreateModel(mParams.mTrackData.mStadiumModel);
		model.SetPosition(mParams.mTrackData.mTerrainLengthX * 0.5f, 0.0f, mParams.mTrackData.mTerrainLengthZ * 0.5f);

		// Apply shaders to meshes
		CMesh mesh = model.GetFirstMesh();
		while (mesh != null)
		{
			mesh.SetShader("shaders\\Stadium", "Stadium");

			for (int s = 0; s < mesh.GetShaderCount(); ++s)
			{
				// Set shader parameters
				CShader shader = mesh.GetShader(s);
				if (shader.HasTransparency())
				{
					shader.EnableAlphaTest(true);
				}
				shader.SetAmbientColor(new TColor(0.2f));
				shader.SetLight(0, new TVector3(-0.4f, 1.0f, 0.5f), new TColor(1.0f));
				shader.SetLight(1, new TVector3(1.0f, 0.5f, -1.0f), new TColor(0.6f));
				shader.SetLight(2, new TVector3(-1.0f, 0.5f, -1.0f), new TColor(0.4f));
			}

			// Next mesh
			mesh = model.GetNextMesh();
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	InitSky
	// Desc:	Initialises the sky.
	//---------------------------------------------------------------------------------------------
	private void InitSky(CScene scene)
	{
		// Create model (nodes and meshes)
		CModel model = scene.CreateModel(mParams.mTrackData.mSkyModel);
		model.SetPosition(mParams.mTrackData.mTerrainLengthX * 0.5f, 0.0f, mParams.mTrackData.mTerrainLengthZ * 0.5f);

		// Apply shaders to meshes
		model.GetFirstMesh().SetShader("shaders\\SkyDome", null);
	}
	
	//---------------------------------------------------------------------------------------------
	// Name:	InitCrowd
	// Desc:	Initialises the crowd.
	//---------------------------------------------------------------------------------------------
	private void InitCrowd(CScene scene)
	{
		// Create crowd in offline races
		if (mParams.mType != CRaceParams.EType.ONLINE)
		{
			// Get crowd splines
			CArray<CBezierSpline> crowdSplineList = new CArray<CBezierSpline>();
			// Index 0 is the road spline, so the search for crowd splines starts at 1.
			for (int i = 1; i < mSplineList.Size(); i++)
			{
				CBezierSpline spline = mSplineList[i];
				if (spline.GetLabel().Contains("crowd"))
				{
					crowdSplineList.Add(spline);
				}
			}

			// Create crowd
			TVector3 origin = new TVector3(mParams.mTrackData.mTerrainLengthX * 0.5f, 0.0f, mParams.mTrackData.mTerrainLengthZ * 0.5f);
			mCrowd = new CCrowdManager(origin, scene, crowdSplineList, mTerrain);
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	InitTrack
	// Desc:	Create a new track.
	//---------------------------------------------------------------------------------------------
	private void InitTrack(CBezierSpline spline)
	{
		// Create track
		CTrack.TParams trackParams;

		trackParams.mRoadSpline = spline;
		trackParams.mElevationSpline = mElevationSpline;
		trackParams.mSplineList = mSplineList;
		trackParams.mTerrain = mTerrain;
		trackParams.mTrackData = mParams.mTrackData;
		trackParams.mCategory = 0;

		mTrack = new CTrack(trackParams);

		// Construct track
		mTrack.BeginConstruction(trackParams);
	}

	//---------------------------------------------------------------------------------------------
	// Name:	InitCarsAndDrivers
	// Desc:	Create cars and drivers.
	//---------------------------------------------------------------------------------------------
	protected virtual void InitCarsAndDrivers(CTrackGuide trackGuide, bool restart)
	{
		int lane = 0;
		int startRow = 0;
		int botId = 0;
		CDriver refDriver = null;
		
		for (int i = 0; i < mParams.mNumCars; i++)
		{
			// Lane offset alternates between -20% and +20% of the road width: lane 0 gives -0.2
			// * width, lane 1 gives +0.2 * width.
			float startLaneOffs = (lane * 2 - 1) * mParams.mTrackData.mRoadWidth * 0.2f;

			// Create human driver
			if (IsDriverHuman(i))
			{
				// The first human car created becomes the primary one; it takes the first player's
				// selections, reader and primary camera, and the second human takes the second
				// set.
				bool primaryHuman = (mFirstHumanCar == null);

				// Create car
				string carName = primaryHuman ? mParams.mSelectedCar : mParams.mSelectedCar2;
				TColor carColor = primaryHuman ? mParams.mSelectedColor : mParams.mSelectedColor2;
				string flagTexture = primaryHuman ? mParams.mSelectedFlag : mParams.mSelectedFlag2;
				bool autoBrakes = primaryHuman ? mParams.mAutoBrakes : mParams.mAutoBrakes2;
				CCarDatabase.TRecord carRecord = CDatabaseManager.GetCarDB().GetRecord(carName);
				AvatarDescription avatarDescr = null;
				if (primaryHuman)
				{
					avatarDescr = (CProfileManager.Global().CanGetProfile() ?
						CProfileManager.Global().GetProfile().GetAvatarDescription() : AvatarDescription.CreateRandom());
				}
				else
				{
					avatarDescr = CCarSetupWindow.GetAvatar("CarSetupWindow2");
				}
				// Cars use entity ids 100 + grid index and drivers 200 + grid index;
				// EndCarsAndDrivers relies on this numbering to find and release them.
				CCar carHuman = CreateCar(true, primaryHuman, startLaneOffs, startRow, 100 + i, carRecord, 
					carColor, flagTexture, true, true, false, avatarDescr);

				// Create driver
				CDriverDatabase.TRecord driverRecord = new CDriverDatabase.TRecord(
					GetHumanName(i, primaryHuman), carName);
				refDriver = CreateDriver(CDriver.EType.HUMAN, driverRecord, 200 + i,
					carHuman, mParams.mNumCars, mParams.mNumCars - i, trackGuide, false, autoBrakes, 0);
			}
			// Create bot driver
			else
			{
				CDriverDatabase.TRecord driverRecord = GetDriverRecord(botId);
				// Bot ids advance only for bot slots, so bot records are taken in order regardless
				// of where the humans sit on the grid.
				botId++;
				// If no valid record exists for this bot, the grid slot is left empty and no car
				// or driver is created; the grid row still advances.
				if (driverRecord.IsValid())
				{
					string carName = driverRecord.mCar;
					TColor carColor = CDatabaseManager.GetColorDB().GetColor(driverRecord.mColor.ToString());
					string flagTexture = CCarPreviewWindow.GetFlagTextureName(driverRecord.mFlag);
					CCarDatabase.TRecord carRecord = CDatabaseManager.GetCarDB().GetRecord(carName);

					AvatarDescription descr = CPredefinedAvatars.GetByName(driverRecord.mAvatar);
					CCar carBot = CreateCar(false, true, startLaneOffs, startRow, 100 + i, carRecord, carColor,
						flagTexture, driverRecord.mMale, true, false, descr);
					CreateDriver(CDriver.EType.BOT, driverRecord, 200 + i, carBot, mParams.mNumCars, mParams.mNumCars - i,
						trackGuide, false, true, 0);
				}
			}

			// Switch between left and right row
			lane = (lane + 1) % 2;
			startRow++;
		}

		// Create bot drivers - it must be done after creation of human drivers!
		if (refDriver != null)
		{
			for (int i = 0; i < mDrivers.Size(); i++)
			{
				CBotDriver botDriver = mDrivers[i] as CBotDriver;
				if (botDriver != null)
					botDriver.SetReferenceDriver(refDriver);
			}
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	GetHumanName
	// Desc:	Returns the name of a human driver.
	//---------------------------------------------------------------------------------------------
	protected string GetHumanName(int index, bool primary)
	{
		string name = "(Unknown)";

		if (mParams.Championship())
		{
			// Get driver name
			name = mParams.mChampionship.GetDriverName(index);
		}
		else if (mParams.SplitScreen() && !primary)
		{
			// In split screen mode all the locally connected profiles are available.
            PlayerIndex playerIndex = CReader.Second().GetCurrentPlayerIndex();
            name = CProfileManager.Global().GetPlayerName(playerIndex, name);
		}
		else if (CProfileManager.Global().CanGetProfile())
		{
			// Get player name in quick race and single race
			name = CProfileManager.Global().GetProfile().GetPlayerName();
		}
		return name;
	}

	//---------------------------------------------------------------------------------------------
	// Name:	IsDriverHuman
	// Desc:	Returns true if the driver at 'index' is human.
	//---------------------------------------------------------------------------------------------
	protected bool IsDriverHuman(int index)
	{
		bool human = false;
		
		if (mParams.Championship())
		{
			// Get driver type
			human = mParams.mChampionship.IsDriverHuman(index);
		}
		else if (mParams.SingleRace())
		{
			// In single race human driver is always placed in the middle
			human = (index == mParams.mNumCars / 2);
		}
		else
		{
			// This is for quick races and online races
			human = (index < mParams.mNumHumanDrivers);
		}
		return human;
	}

	//---------------------------------------------------------------------------------------------
	// Name:	GetDriverRecord
	// Desc:	Returns the driver record for bot driver at 'index'.
	//---------------------------------------------------------------------------------------------
	protected CDriverDatabase.TRecord GetDriverRecord(int index)
	{
		CDriverDatabase.TRecord driverRecord = new CDriverDatabase.TRecord();
		if (mParams.Championship())
		{
			// Get driver record from Championship
            string name = mParams.mChampionship.GetDriverName(index, false);
			driverRecord = CDatabaseManager.GetDriverDB().GetRecord(name);
		}
		else
		{
			// Get first available bots for single race, quick race and online 
			int first = 0;
			driverRecord = CDatabaseManager.GetDriverDB().GetRecord(first, index);
		}
		return driverRecord;
	}
	
	//---------------------------------------------------------------------------------------------
	// Name:	CreateCar
	// Desc:	Creates a car.
	//---------------------------------------------------------------------------------------------
	protected CCar CreateCar(bool human, bool primaryHuman, float startLaneOffs, int startRow, int entityId, 
							 CCarDatabase.TRecord record, TColor carColor, string flagTexture, bool male, bool physics, bool anchor, 
							 AvatarDescription avatar)
	{
		CCar.TParams carParams;

		carParams.mData = record;
		carParams.mRoadHeightOffset = mParams.mTrackData.mRoadHeightOffset;
		carParams.mSpline = mTrack.GetSpline();
		carParams.mStartSection = 0;
		carParams.mStartLaneOffs = startLaneOffs;
		// Cars start behind the finish line at the end of the spline: the first row at 3.5 units
		// before the end, and each further row 5 units further back (row 2 at length - 13.5).
		carParams.mStartDistance = mTrack.GetSpline().GetTotalLength() - 3.5f - (startRow * 5.0f);
		carParams.mTerrain = mTerrain;
		carParams.mPolyGrid = mTrack.GetPolyGrid();
		carParams.mEnvironmentMap = mParams.mTrackData.mSkyTexture;
		carParams.mColor = carColor;
		carParams.mFlagTexture = flagTexture;
		carParams.mAutomaticGearbox = human ? (primaryHuman ? mParams.mAutomaticGearbox : mParams.mAutomaticGearbox2) : true;
		carParams.mShakeCamera = human;
		carParams.mVibration = human && COptionsMenu.GetVibrationEnabled();
		carParams.mPrimaryCamera = primaryHuman;
		carParams.mInputReader = human ? (primaryHuman ? CReader.First() : CReader.Second()) : null;
		carParams.mSetup = human ? (primaryHuman ? mParams.mCarSetup : mParams.mCarSetup2) : 0;
		carParams.mAvatarDesc = avatar;
		carParams.mPhysics = physics;
		carParams.mCreateAnchor = anchor;

		// Create car
		CCar car = new CCar(entityId, carParams);
		
		CWorld.AddEntity(car);
		
		if (human)
		{
			if (mFirstHumanCar == null)
			{
				mFirstHumanCar = car;
			}
			else if (mSecondHumanCar == null)
			{
				mSecondHumanCar = car;
			}
		}

		return car;
	}

	//---------------------------------------------------------------------------------------------
	// Name:	CreateDriver
	// Desc:	Creates a driver.
	//---------------------------------------------------------------------------------------------
	protected CDriver CreateDriver(CDriver.EType type, CDriverDatabase.TRecord record, int entityId,
									CCar car, int numDrivers, int startPos, CTrackGuide trackGuide, 
									bool showName, bool autoBrakes, byte onlineId)
	{
		// Create driver
		CDriver.TParams driverParams;

		driverParams.mType = type;
		driverParams.mRecord = record;
		driverParams.mCar = car;
		driverParams.mCheckPointList = mTrack.GetCheckPointList();
		driverParams.mRoadWidth = mParams.mTrackData.mRoadWidth;
		driverParams.mMaxLaps = mParams.mLaps;
		driverParams.mNumDrivers = numDrivers;
		driverParams.mStartPos = startPos;
		driverParams.mTrackGuide = trackGuide;
		driverParams.mTrackMinimapName = mParams.mTrackData.mMinimap;
		driverParams.mRandGen = mRandGen;
		driverParams.mTerrainLengthX = mParams.mTrackData.mTerrainLengthX;
		driverParams.mTerrainLengthZ = mParams.mTrackData.mTerrainLengthZ;
		driverParams.mShowName = showName;
		driverParams.mAutoBrakes = autoBrakes;

		CDriver driver = null;

		if (type == CDriver.EType.HUMAN)
		{
			// Primary-ness is taken from the car, so CreateCar must have run first to set
			// mFirstHumanCar.
			bool primaryHuman = (car == mFirstHumanCar);
			CReader reader = primaryHuman ? CReader.First() : CReader.Second();

			CHumanDriver humanDriver = new CHumanDriver(entityId, driverParams, reader, primaryHuman, mParams.SplitScreen(), onlineId);
			driver = humanDriver;
			if (primaryHuman)
			{
                // Only the primary human's controls start and stop rewinding.
                humanDriver.RegisterRewindControls(OnBeginRewinding, OnEndRewinding);
			}
		}
		else if (type == CDriver.EType.BOT)
		{
			driver = new CBotDriver(entityId, driverParams, onlineId);
		}
		else
		{
			driver = new CRemoteDriver(entityId, driverParams, onlineId);
		}

		// Buffer for 60 * 30 = 1800 frames, which is 30 seconds at 60 updates per second.
		driver.InitRewindBuffer(60 * 30);

		CWorld.AddEntity(driver);
		mDrivers.Add(driver);

		return driver;
	}

	//---------------------------------------------------------------------------------------------
	// Name:	EndCarsAndDrivers
	// Desc:	Removes cars and drivers.
	//---------------------------------------------------------------------------------------------
	protected virtual void EndCarsAndDrivers()
	{
		mFirstHumanCar = null;
		mSecondHumanCar = null;

		// Release all drivers
		for (int i = 0; i < mParams.mNumCars; i++)
		{
			// Release car
			int entityId = 100 + i;
			CCar car = CWorld.GetEntity(entityId) as CCar;
			CWorld.RemoveEntity(entityId);
			if (car != null) 
				car.Release();

			// Release driver
			entityId = 200 + i;
			CDriver driver = CWorld.GetEntity(entityId) as CDriver;
			CWorld.RemoveEntity(entityId);
			if (driver != null)
				driver.Release();
		}

		// Clear driver array
		if (mDrivers != null)
		{
			mDrivers.Clear();
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	RemoveDriver
	// Desc:	Releases the resources of a driver and its car.
	//---------------------------------------------------------------------------------------------
	public void RemoveDriver(CDriver driver)
	{
		if (driver != null)
		{
			// Nearby-car lists are cleared first so no driver keeps a reference to the car being
			// released.
			ClearDriversInFront();
			
			// Release car
			CCar car = driver.GetCar();
			if (car != null)
			{
				CWorld.RemoveEntity(car.GetId());
				car.Release();
			}

			// Release driver
 			CWorld.RemoveEntity(driver.GetId());
			driver.Release();
			mDrivers.Remove(driver);
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	HideHUD
	// Desc:	Hides HUD of all the drivers.
	//---------------------------------------------------------------------------------------------
	private void HideHUD()
	{
		for (int i = 0; i < mDrivers.Size(); i++)
		{
			mDrivers[i].HideHUD();
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	OnFollowPlayer
	// Desc:	Follows a player car.
	//---------------------------------------------------------------------------------------------
	private void OnFollowPlayer(TAction action)
	{
		CCar car = null;

		if (action.mKey == Keys.D1)
		{
			car = mFirstHumanCar;
		}
		else
		{
			// Keys D2 and up select the computer drivers in list order: D2 the first non-human
			// driver, D3 the second. If none matches, car stays null.
			int index = action.mKey - Keys.D2;
			for (int i = 0; i < mDrivers.Size() && car == null; i++)
			{
				if (!mDrivers[i].IsHuman())
				{
					if (index <= 0)
						car = mDrivers[i].GetCar();
					else
						index--;
				}
			}
		}

		CCameraManager.FollowCar(car);
	}

	//---------------------------------------------------------------------------------------------
	// Name:	OnFollowNextPlayer
	// Desc:	Follows the car of the player next to the one currently followed.
	//---------------------------------------------------------------------------------------------
	private void OnFollowNextPlayer(TAction action)
	{
		CCar car = CCameraManager.GetFollowedCar();
		if (car != null)
		{
			for (int i = 0; i < mDrivers.Size(); i++)
			{
				if (mDrivers[i].GetCar() == car)
				{
					// Wraps from the last driver back to the first.
					int next = (i + 1) % mDrivers.Size();
					car = mDrivers[next].GetCar();
					break;
				}
			}
		}

		CCameraManager.FollowCar(car);
	}

	//---------------------------------------------------------------------------------------------
	// Name:	Update
	// Desc:	Update game state.
	//---------------------------------------------------------------------------------------------
	public void Update(TTime elapsed)
	{
        mUpdateCounter++;
		switch(mState)
		{
		case EState.LOADING:
			UpdateLoadingState();
			break;
		case EState.INTRO:
			UpdateIntroState(elapsed);
			break;
		case EState.WAITING:
			UpdateWaitingState(elapsed);
			break;
		case EState.COUNTDOWN:
			UpdateCountdownState(elapsed);
			break;
		case EState.RUNNING:
			UpdateRunningState(elapsed);
			break;
		case EState.FINISHING:
			// During FINISHING the drivers are sorted every frame, not every sixth, so the order
			// is exact as the last drivers cross the line.
			mDrivers.Sort(mComparison);
			UpdateDriversInFront();
			UpdateFinishingState(elapsed);
			break;
		case EState.FINISHED:
			UpdateFinishedState(elapsed);
			break;
		case EState.REWINDING:
			// When any driver's rewind buffer is exhausted the rewind ends and the race goes back
			// to RUNNING.
			if (!UpdateRewindingState(elapsed))
				OnEndRewinding(new TAction());
			break;
		case EState.PODIUM:
			UpdatePodiumState(elapsed);
			break;
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	UpdateLoadingState
	// Desc:	Update loading state.
	//---------------------------------------------------------------------------------------------
	private void UpdateLoadingState()
	{
		// Scene 2 is used both here and for the podium.
		CScene scene = Framework.Gfx.CEngine.GetScene(2);
		// Loading is spread over several updates, one step per call, and the track is built a
		// piece at a time in the default branch.
		switch (mLoadingStep)
		{
		// Init splines
		case 0:
			InitSplines();
			mLoadingStep++;
			break;
		// Init scenery
		case 1:
			InitScenery(scene, mSplineList);
			mLoadingStep++;
			break;
		// Init stadium
		case 2:
			InitStadium(scene);
			mLoadingStep++;
			break;
		// Init sky
		case 3:
			InitSky(scene);
			mLoadingStep++;
			break;
		// Init crowd
		case 4:
			InitCrowd(scene);
			mLoadingStep++;
			break;
		// Create track
		case 5:
			InitTrack(mSplineList[0]);
			mLoadingStep++;
			break;
		// Wait
		default:
			// Construction continues on later updates while it returns true; when it returns false
			// the cars, drivers and cameras are created and loading ends.
			if (mTrack.ContinueConstruction())
				mLoadingStep++;
			else
			{
				// Init cars and drivers
				mDrivers = new CArray<CDriver>();
				InitCarsAndDrivers(mTrack.GetGuide(), false);

				// Create cameras
				if (mParams.SplitScreen() || mParams.OnlineRace())
				{
					int initialCamera = GetCameraFromProfile();
                    CCameraManager.Init(CDatabaseManager.GetCameraDB(), (ECameraId)initialCamera,
                        mParams.SplitScreen(), mSplineList[0], mTerrain, mFirstHumanCar, mSecondHumanCar, mDrivers.Size());
					mState = EState.WAITING;
				}
				else
				{
                    CCameraManager.Init(CDatabaseManager.GetCameraDB(), ECameraId.INTRO,
                        false, mSplineList[0], mTerrain, mFirstHumanCar, mSecondHumanCar, mDrivers.Size());
					mState = EState.INTRO;
				}

				// Start countdown
				mGridLights.Start();

				// Initial sort
				mDrivers.Sort(mComparison);
			}
			break;
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	UpdateIntroState
	// Desc:	Update intro state.
	//---------------------------------------------------------------------------------------------
	private void UpdateIntroState(TTime elapsed)
	{
		// Get fist camera
		CIntroCamera camera = CCameraManager.GetIntroCamera();

		// Check if intro finished
		if (camera == null || camera.OrbitCompleted())
		{
			mState = EState.WAITING;
			CCameraManager.SetFirstCamera((ECameraId) GetCameraFromProfile());
			Framework.Audio.CEngine.SetMasterVolume(1.0f);
		}
		// Update music volume fade in.
		else if (camera != null)
		{
			// Master volume fades in with the intro orbit progress, clamped to 0..1.
			float volume = CMathUtils.Clamp(camera.GetPercentCompleted(), 0.0f, 1.0f);
			Framework.Audio.CEngine.SetMasterVolume(volume);
		}
	
		// Update crowd
		if (mCrowd != null)
		{
			mCrowd.Update(elapsed);
		}

		// Send drivers position.
		NotifyPositionToDrivers(elapsed);
	}

	//---------------------------------------------------------------------------------------------
	// Name:	SupressIntro
	// Desc:	Supresses the intro animation.
	//---------------------------------------------------------------------------------------------
	public void SupressIntro()
	{
		if (mState == EState.INTRO)
		{
			// Force stop
			Framework.Audio.CEngine.SetMasterVolume(1.0f);
			mState = EState.WAITING;
			CCameraManager.SetFirstCamera((ECameraId) GetCameraFromProfile());
		}
	}

    //---------------------------------------------------------------------------------------------
	// Name:	UpdateWaitingState
	// Desc:	Update waiting state.
	//---------------------------------------------------------------------------------------------
	protected virtual void UpdateWaitingState(TTime elapsed)
	{
		mState = EState.COUNTDOWN;
	}

	//---------------------------------------------------------------------------------------------
	// Name:	UpdateCountdownState
	// Desc:	Update countdown state.
	//---------------------------------------------------------------------------------------------
	private void UpdateCountdownState(TTime elapsed)
	{
		// Update crowd
		if (mCrowd != null)
		{
			mCrowd.Update(elapsed);
		}

		// Send drivers position.
		NotifyPositionToDrivers(elapsed);

		// Fade crowd volume in.
		if (mParams.SplitScreen())
		{
			// In split screen the volume rises over the last six seconds: 3 s left gives 1 - 0.5 =
			// 0.5.
			float volume = CMathUtils.Clamp(mStartCountdown.ToFloatSeconds() / 6, 0.0f, 1.0f);
			Framework.Audio.CEngine.SetMasterVolume(1.0f - volume);
		}

		// Animate start lights
		mGridLights.Update(elapsed);

		// Update countdown
		mStartCountdown -= elapsed;
		// Drivers start only once the countdown goes below zero, and are then sorted so positions
		// are valid from the first running frame.
		if (mStartCountdown.IsNegative())
		{
			// Force stop
			Framework.Audio.CEngine.SetMasterVolume(1.0f);

			// Start cars
			for (int i = 0; i < mDrivers.Size(); i++)
			{
				mDrivers[i].OnStartRace();
			}
			mState = EState.RUNNING;

			// Initial sort
			mDrivers.Sort(mComparison);
			UpdateDriversInFront();

			Framework.Audio.CEngine.PlaySound("go");
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	UpdateRunningState
	// Desc:	Update running state.
	//---------------------------------------------------------------------------------------------
	protected virtual void UpdateRunningState(TTime elapsed)
	{
		// Animate start lights
		mGridLights.Update(elapsed);

		// Sort drivers
        if (mUpdateCounter % 6 == 0)
        {
            mDrivers.Sort(mComparison);
        }

		// Update which drivers are ahead or behind of each
		UpdateDriversInFront();

		// Check if game over
		CheckFinish();

		// Send drivers position.
		NotifyPositionToDrivers(elapsed);

		// Update crowd
		if (mCrowd != null)
		{
			mCrowd.Update(elapsed);
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	OnResultsWindowClosed
	// Desc:	Starts the podium ceremony.
	//---------------------------------------------------------------------------------------------
	public void OnResultsWindowClosed()
	{
		// Podium
		mState = EState.PODIUM;
		Framework.Audio.CEngine.SetMasterVolume(1.0f);
		if (mCrowd != null)
		{
			mCrowd.PlaySound();
		}
		// Podium is built from the current driver order, so the list must already be sorted.
		mPodium = new CPodium(mDrivers, mSplineList, mTerrain, Framework.Gfx.CEngine.GetScene(2));
	}

	//---------------------------------------------------------------------------------------------
	// Name:	UpdatePodiumState
	// Desc:	Update podium state.
	//---------------------------------------------------------------------------------------------
	private void UpdatePodiumState(TTime elapsed)
	{
		if (mCrowd != null)
		{
			mCrowd.Update(elapsed);
		}

		if (mPodium != null)
		{
			// The podium is dropped once its update returns false, which is what PodiumCompleted
			// reports.
			if (!mPodium.Update(elapsed))
			{
				mPodium = null;
			}
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	PodiumCompleted
	// Desc:	Returns true if podium ceremony has finished.
	//---------------------------------------------------------------------------------------------
	public bool PodiumCompleted()
	{
		return mState == EState.PODIUM && mPodium == null;
	}

	//---------------------------------------------------------------------------------------------
	// Name:	CheckFinish
	// Desc:	Check if the game ended.
	//---------------------------------------------------------------------------------------------
	private void CheckFinish()
	{
		bool allHumansFinished = true;
		int size = mDrivers.Size();
		int finished = 0;
		
		// The loop stops at the first human that keeps the race going; 'finished' only counts
		// drivers seen before that point.
		for (int i = 0; i < size && allHumansFinished != false; i++)
		{
			CDriver driver = mDrivers[i];
			
			
			if (driver.GetState() == CDriver.EState.FINISHED)
			{
				// Finished driver
				finished++;
			}
			else if (driver.IsHuman())
			{
				// Human driver not finished yet
				if (size == 1 || finished < size - 1)
					allHumansFinished = false;
			}
		}

		// No human drivers left behind
		if (allHumansFinished)
		{
			Framework.Audio.CEngine.PlaySound("race_over");
			// Passing 2000 ms forces the one-second notify timer past its threshold so every
			// driver gets its final position right away.
			NotifyPositionToDrivers(new TTime(2000));
			mState = EState.FINISHING;

			// Save position of camera if in single race
			StoreCameraInProfile();
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	UpdateFinishingState
	// Desc:	Update finishing state.
	//---------------------------------------------------------------------------------------------
	protected virtual void UpdateFinishingState(TTime elapsed)
	{
		// Update countdown
		float volume = CMathUtils.Clamp(mFinishDelay.ToFloatSeconds() / 2.0f, 0.0f, 1.0f);
		Framework.Audio.CEngine.SetMasterVolume(volume);
		mFinishDelay -= elapsed;
		if (mFinishDelay.IsNegative())
		{
			Framework.Audio.CEngine.SetMasterVolume(0.0f);

			// Stop drivers
			mState = EState.FINISHED;
			for (int i = 0; i < mDrivers.Size(); i++)
			{
				mDrivers[i].OnFinishRace();
			}

			// Re-sort drivers
			mDrivers.Sort(mComparison);

			// Hide HUD
			HideHUD();
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	UpdateFinishedState
	// Desc:	Update finished state.
	//---------------------------------------------------------------------------------------------
	protected virtual void UpdateFinishedState(TTime elapsed)
	{

	}

	//---------------------------------------------------------------------------------------------
	// Name:	CompareDriver
	// Desc:	Function to compare to drivers in order to sort an array from first to last.
	//---------------------------------------------------------------------------------------------
	private static int CompareDriver(CDriver driver1, CDriver driver2)
	{
		// Same reference compares as equal, which the sort needs for a consistent ordering.
		if (driver1 == driver2)
		{
			return 0;
		}

		int result = 0;
		bool finished1 = driver1.GetState() == CDriver.EState.FINISHED;
		bool finished2 = driver2.GetState() == CDriver.EState.FINISHED;
		if (finished1)
		{
			if (finished2)
			{
				// Both finished
				result = (driver1.GetTotalRaceTime() - driver2.GetTotalRaceTime()).ToMilliseconds();
				if (result == 0)
				{
					// On an exact time tie the human driver is placed ahead; two bots with equal
					// times compare as equal.
					result = driver1.IsHuman() ? -1 : (driver2.IsHuman() ? 1 : 0);
				}
			}
			else
			{
				// Only the first one finished
				result = -1;
			}
		}
		else if (finished2)
		{
			// Only the second one finished
			result = 1;
		}
		else
		{
			// None of them finished
			result = driver2.GetLapCount() - driver1.GetLapCount();
			if (result == 0)
			{
				result = driver2.GetLastValidRoadSector() - driver1.GetLastValidRoadSector();
			}
		}

		return result;
	}

	//---------------------------------------------------------------------------------------------
	// Name:	UpdateDriversInFront
	// Desc:	Update which drivers are before of which.
	//---------------------------------------------------------------------------------------------
	private void UpdateDriversInFront()
	{
		int count = mDrivers.Size();
		// Each road sector is taken as two triangles of the poly grid, so a grid of 400 triangles
		// gives 200 sectors. Without a poly grid the count falls back to 1 so the wrap-around test
		// still has a divisor-free, non-zero lap length.
		int numSectors = mTrack.GetPolyGrid() != null ? mTrack.GetPolyGrid().GetNumTriangles() / 2 : 1;

		for (int front = 0; front < count; front++)
		{
			CDriver frontDriver = mDrivers[front];
			// The list is rebuilt from scratch on every call, so a removed driver's car never
			// stays in another driver's list past the next call.
			frontDriver.ClearNearbyCars();
			int frontSector = frontDriver.GetLastValidRoadSector();

			// A rear driver within 10 sectors ahead of the front driver's sector (or one sector
			// behind) is reported to the front driver as a nearby car.
			const int closeAhead = 10;
			for (int rear = 0; rear < count; rear++)
			{
				if (rear != front)
				{
					CDriver rearDriver = mDrivers[rear];
					int rearSector = rearDriver.GetLastValidRoadSector();

					if (SectorIsCloseAhead(frontSector, rearSector, closeAhead, numSectors))
					{
						frontDriver.AddNearbyCar(rearDriver.GetCar());
					}
				}
			}
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	ClearDriversInFront
	// Desc:	Clears all the drivers before each driver.
	//---------------------------------------------------------------------------------------------
	private void ClearDriversInFront()
	{
		int count = mDrivers.Size();
		for (int i = 0; i < count; i++)
		{
			CDriver driver = mDrivers[i];
			driver.ClearNearbyCars();
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	SectorIsCloseAhead
	// Desc:	Returns true if sector2 is close ahead of sector1.
	//---------------------------------------------------------------------------------------------
	private bool SectorIsCloseAhead(int sector1, int sector2, int ahead, int sectorCount)
	{
		bool closeAhead = false;
		if (sector2 >= sector1)
		{
			closeAhead = (sector2 - sector1 <= ahead);
		}
		else
		{
			// Wrap-around case: sector2 lies behind sector1 in index, so it counts as close ahead
			// only when it is the sector just behind, or when crossing the lap seam keeps it
			// within 'ahead' sectors. Example with 100 sectors, ahead 10: sector1 = 95, sector2 =
			// 3 gives 3 + 100 - 95 = 8, so it is close ahead.
			closeAhead = (sector2 == sector1 - 1 || sector2 + sectorCount - sector1 <= ahead);
		}
		return closeAhead;
	}

	//---------------------------------------------------------------------------------------------
	// Name:	NotifyPositionToDrivers
	// Desc:	Sends drivers ordered position to each driver from time to time.
	//---------------------------------------------------------------------------------------------
	private void NotifyPositionToDrivers(TTime elapsed)
	{
		mNotifyPosDelay += elapsed;
		// Positions go out at most about once a second; the timer restarts from zero, so the time
		// past 1000 ms is lost.
		if (mNotifyPosDelay.ToMilliseconds() > 1000)
		{
			mNotifyPosDelay.Clear();

			int count = mDrivers.Size();
			for (int i = 0; i < count; i++)
			{
				// Positions are 1-based and follow the current list order.
				mDrivers[i].SetCurrentPosition(i + 1, count);
			}
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	CanPause
	// Desc:	Returns true if the game can be paused.
	//---------------------------------------------------------------------------------------------
	public bool CanPause()
	{
		return !mParams.OnlineRace();
	}

	//---------------------------------------------------------------------------------------------
	// Name:	CanRewind
	// Desc:	Returns true if the game can be rewinded.
	//---------------------------------------------------------------------------------------------
	private bool CanRewind()
	{
		return !mParams.OnlineRace() && !mParams.SplitScreen();
	}

	//---------------------------------------------------------------------------------------------
	// Name:	OnPause
	// Desc:	Game is paused.
	//---------------------------------------------------------------------------------------------
	public void OnPause()
	{
		if (mState != EState.LOADING)
		{
			// A pause ends any rewind in progress so the race resumes in RUNNING.
			if (CanRewind())
				OnEndRewinding(new TAction());

			// Notify pause to all drivers
			for (int i = 0; i < mDrivers.Size(); i++)
			{
				mDrivers[i].OnRacePaused();
			}

			// Save position of camera if in single race
			if (mState == EState.RUNNING)
			{
				StoreCameraInProfile();				
			}
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	OnUnpause
	// Desc:	Game is resumed.
	//---------------------------------------------------------------------------------------------
	public void OnUnpause()
	{
		if (mState != EState.LOADING)
		{
			CHumanDriver humanDriver = null;
			for (int i = 0; i < mDrivers.Size(); i++)
			{
				CDriver driver = mDrivers[i];
				if (driver.IsHuman())
				{
					humanDriver = driver as CHumanDriver;
					if (humanDriver != null)
					{
						humanDriver.ApplyUserPreferences();
					}
				}
			}
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	Restart
	// Desc:	Restarts the race.
	//---------------------------------------------------------------------------------------------
	public void Restart()
	{
		// Get the current camera
		ECameraId firstCamera = CCameraManager.GetFirstCamera();

		// Stop countdown
		mGridLights.Stop();

		// End and remove all cameras
		CCameraManager.End();

		EndCarsAndDrivers();
		InitCarsAndDrivers(mTrack.GetGuide(), true);

		CCameraManager.Init(CDatabaseManager.GetCameraDB(), firstCamera, mParams.SplitScreen(), mSplineList[0], mTerrain,
			mFirstHumanCar, mSecondHumanCar, mDrivers.Size());
			
		RegisterDebugControls(CReader.First());

		mStartCountdown = new TTime(mParams.mSecondsToStart * 1000);
		mFinishDelay = new TTime(mParams.mSecondsAfterFinish * 1000);
		// A restart skips the intro and goes straight to WAITING with fresh countdown and finish
		// timers.
		mState = EState.WAITING;

		// Start countdown
		mGridLights.Start();
	}

	//---------------------------------------------------------------------------------------------
	// Name:	Release
	// Desc:	Release all dynamic memory used by the race.
	//---------------------------------------------------------------------------------------------
	public virtual void Release()
	{
		if (mCrowd != null)
		{
			mCrowd.Release();
			mCrowd = null;
		}
		mPodium = null;

		mGridLights.Stop();
		CCameraManager.End();
		EndCarsAndDrivers();
		if (mTrack != null)
			mTrack.Release();
	}

	//---------------------------------------------------------------------------------------------
	// Name:	GetResults
	// Desc:	Returns list of drivers sorted from first to last.
	//---------------------------------------------------------------------------------------------
	public CArray<CDriver> GetResults()
	{
		return mDrivers;
	}

	//---------------------------------------------------------------------------------------------
	// Name:	OnBeginRewinding
	// Desc:	The game begins to rewind.
	//---------------------------------------------------------------------------------------------
	private void OnBeginRewinding(TAction action)
	{
        if (mState == EState.RUNNING && CanRewind())
        {
            mState = EState.REWINDING;
            for (int i = 0; i < mDrivers.Size(); i++)
            {
                CDriver driver = mDrivers[i];
                driver.OnBeginRewinding();
            }
        }
	}

	//---------------------------------------------------------------------------------------------
	// Name:	OnEndRewinding
	// Desc:	The rewind process ended.
	//---------------------------------------------------------------------------------------------
	private void OnEndRewinding(TAction action)
	{
		if (mState == EState.REWINDING)
		{
			mState = EState.RUNNING;
            for (int i = 0; i < mDrivers.Size(); i++)
            {
                CDriver driver = mDrivers[i];
                driver.OnEndRewinding();
            }
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	UpdateRewindingState
	// Desc:	Returns false if rewind has finished.
	//---------------------------------------------------------------------------------------------
	private bool UpdateRewindingState(TTime elapsed)
	{
		bool rewinding = true;
		// Rewinding stops at the first driver that has no more frames; drivers after it do not
		// rewind that frame.
		for (int i = 0; i < mDrivers.Size() && rewinding != false; i++)
		{
			CDriver driver = mDrivers[i];
			rewinding = driver.RewindOneFrame();
		}

		CCameraManager.UpdateCameras(elapsed);
		return rewinding;
	}

	//---------------------------------------------------------------------------------------------
	// Name:	GetNumDrivers
	// Desc:	Returns the number of active drivers.
	//---------------------------------------------------------------------------------------------
	protected int GetNumDrivers()
	{
		return mDrivers.Size();
	}

	//---------------------------------------------------------------------------------------------
	// Name:	GetDriver
	// Desc:	Returns the driver at 'index'.
	//---------------------------------------------------------------------------------------------
	protected CDriver GetDriver(int index)
	{
		return mDrivers[index];
	}

	//---------------------------------------------------------------------------------------------
	// Name:	StoreCameraInProfile
	// Desc:	Stores the current camera ID in the player profile.
	//---------------------------------------------------------------------------------------------
	private void StoreCameraInProfile()
	{
		if (CProfileManager.Global().CanGetProfile())
		{
			CPlayerProfile.TPreferences preferences = CProfileManager.Global().GetProfile().GetPreferences();
			// The camera is kept as an int; GetCameraFromProfile returns 0 when no profile is
			// available.
			preferences.mCamera = (int) CCameraManager.GetFirstCamera();
			CProfileManager.Global().GetProfile().SetPreferences(preferences);
		}
	}

	//---------------------------------------------------------------------------------------------
	// Name:	GetCameraFromProfile
	// Desc:	Returns the camera ID from the player profile.
	//---------------------------------------------------------------------------------------------
	private int GetCameraFromProfile()
	{
		int cameraId = 0;
		if (CProfileManager.Global().CanGetProfile())
		{
			cameraId = CProfileManager.Global().GetProfile().GetPreferences().mCamera;
		}
		return cameraId;
	}
}
