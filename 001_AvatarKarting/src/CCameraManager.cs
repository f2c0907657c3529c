/*
 * Builds and drives the race cameras as world entities found by fixed integer ids. Init registers
 * a free camera at entity 0, an intro camera at 7, a podium camera at 8 and three chase cameras
 * per human player: entities 1, 3 and 5 for the first player and 2, 4 and 6 for the second. Every
 * other method finds cameras again by those ids through CWorld.GetEntity, so Init must run before
 * them, and End removes entities 0 to 8 and releases each camera it finds. Scene 2 holds a first
 * and a second camera id that choose what each viewport shows.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Gfx;
using Framework.Logic;
using Framework.Input;

public static class CCameraManager
{
    public static void Init(CCameraDatabase db, ECameraId current, bool splitScreen, CBezierSpline roadSpline, CTerrain terrain, CCar firstHumanCar, CCar secondHumanCar, int numCars)
    {
		// Shared initial yaw passed to every camera created below.
		TAngle yaw = new TVector3(-1.0f, 1.0f, 1.0f).GetAngleXZ();
        // Every camera built here receives a null shader.
        CShader shader = null;
        // Without a road spline the free camera starts around the origin.
        TVector3 startPoint = roadSpline != null ? roadSpline.GetStartPoint() : new TVector3();
        
        // The free camera starts 20 units along X, 5 up and 20 back along Z from the start point,
        // and takes the first reader, which End passes back to Release.
        CFreeCamera freeCamera = new CFreeCamera(0, 6, startPoint + new TVector3(20.0f, 5.0f, -20.0f), CReader.First());
        CWorld.AddEntity(freeCamera);

        // Intro camera
        CCameraDatabase.TRecord record = db.GetRecord("Intro");
        // The intro camera needs both a human car to frame and the spline it travels along;
        // without them entity 7 stays empty and GetIntroCamera returns null.
        if (firstHumanCar != null && roadSpline != null)
        {
			TVector3 hostCarPos = firstHumanCar.GetPosition() + new TVector3(0, 1.0f, 0);
			// Distance grows with the field size: 8 cars give -48.
			float distance = -numCars * 6;
            CIntroCamera camera = new CIntroCamera(7, 7, hostCarPos, roadSpline, 40.0f, distance, terrain, record, yaw, shader, 11, 4);
            CWorld.AddEntity(camera);
        }

        // Podium camera
        record = db.GetRecord("Podium");
        // Without a first human car there is no podium camera, and GetPodiumCamera returns null.
        if ( firstHumanCar != null )
        {
			TVector3 hostCarPos = firstHumanCar.GetPosition() + new TVector3(0, 1.4f, 0);
            CPodiumCamera camera = new CPodiumCamera(8, 8, hostCarPos, record, firstHumanCar.GetRotation().mYaw, yaw, shader, 9);
            CWorld.AddEntity(camera);
        }
        
        int numPlayers= splitScreen? 2 : 1;
        // With split screen the second car gets its own set of cameras; a null car in either slot
        // just leaves that set absent.
        for (int i = 0; i < numPlayers; i++)
        {
            CCar car = (i==0)? firstHumanCar : secondHumanCar;
		
            if (car != null)
            {
				CChaseCamera.EViewport vp = CChaseCamera.EViewport.FULLSCREEN;
				if( splitScreen )
				{
					vp = (i==0)?  CChaseCamera.EViewport.TOPHALF : CChaseCamera.EViewport.BOTTOMHALF;
				}
                record = db.GetRecord("ChaseNear");
                // For player i the three chase cameras get the number pairs (i+1, i), (i+3, i+2)
                // and (i+5, i+4). The first number matches the entity ids looked up elsewhere. The
                // second matches the scene camera ids that CycleFirstCamera (0, 2, 4) and
                // CycleSecondCamera (1, 3, 5) rotate through.
                CChaseCamera camera = new CChaseCamera(car, (i*1) + 1, (i*1) + 0, record, yaw, shader, vp);
                CWorld.AddEntity(camera);
                record = db.GetRecord("ChaseFar");
                camera = new CChaseCamera(car, (i*1) + 3, (i*1) + 2, record, yaw, shader, vp);
                CWorld.AddEntity(camera);
                record = db.GetRecord("Front");
                camera = new CChaseCamera(car, (i*1) + 5, (i*1) + 4, record, yaw, shader, vp);
                CWorld.AddEntity(camera);
            }
        }

        CScene scene = CEngine.GetScene(2);
        scene.SetFirstCameraId((int)current);
        if (splitScreen)
        {
            // The second viewport starts on the id after the first one: current 2 gives 3, the
            // second player's far chase camera.
            scene.SetSecondCameraId((int)current + 1);
        }
    }
    
    public static void End()
    {
        CIntroCamera camera = CWorld.GetEntity(7) as CIntroCamera;
        CWorld.RemoveEntity(7);
        if( camera != null ) { camera.Release(); }
        
        CPodiumCamera podiumCamera = CWorld.GetEntity(8) as CPodiumCamera;
        CWorld.RemoveEntity(8);
        if (podiumCamera != null) { podiumCamera.Release(); }
        
        // The two passes cover the free camera at 0 and chase entities 1 to 6. Entity 1 is already
        // removed in the first pass, so the second pass's free-camera lookup at 1 finds nothing to
        // release.
        for(int i=0; i<2; i++)
        {
            CFreeCamera freeCamera = CWorld.GetEntity(i) as CFreeCamera;
            CWorld.RemoveEntity(i);
            if( freeCamera != null ) { freeCamera.Release(CReader.First()); }

            CChaseCamera chaseCamera = CWorld.GetEntity(i + 1) as CChaseCamera;
            CWorld.RemoveEntity(i + 1);
            if( chaseCamera != null ) { chaseCamera.Release(); }
            chaseCamera = CWorld.GetEntity(i + 3) as CChaseCamera;
            CWorld.RemoveEntity(i + 3);
            if( chaseCamera != null ) { chaseCamera.Release(); }
            chaseCamera = CWorld.GetEntity(i + 5) as CChaseCamera;
            CWorld.RemoveEntity(i + 5);
            if( chaseCamera != null ) { chaseCamera.Release(); }
        }
    }
    
    public static void FollowCar(CCar car)
    {
        if( car == null ) { return; }
        // Retargets the chase cameras of both players, entities 1 to 6, to the same car; a null
        // car leaves them as they are.
        for(int i=1; i<=6; i++)
        {
            CChaseCamera camera = CWorld.GetEntity(i) as CChaseCamera;
            if( camera != null )
                camera.SetCar(car);
        }
    }

    public static CCar GetFollowedCar()
    {
        // Entity 1 is the first player's near chase camera, so this reports the car that camera
        // follows, or null if it was never created.
        CChaseCamera camera = CWorld.GetEntity(1) as CChaseCamera;
        if (camera == null) return null;
        return camera.GetCar();
    }

    public static CIntroCamera GetIntroCamera()
    {
        return CWorld.GetEntity(7) as CIntroCamera;
    }

    public static CPodiumCamera GetPodiumCamera()
    {
        return CWorld.GetEntity(8) as CPodiumCamera;
    }
    
    /// <summary>
    /// Only the first player's chase cameras, entities 1, 3 and 5, are updated here.
    /// </summary>
    public static void UpdateCameras(TTime elapsed)
    {
        CChaseCamera camera = CWorld.GetEntity(1) as CChaseCamera;
        if (camera != null)
            camera.Update(elapsed);
        camera = CWorld.GetEntity(3) as CChaseCamera;
        if (camera != null)
            camera.Update(elapsed);
        camera = CWorld.GetEntity(5) as CChaseCamera;
        if (camera != null)
            camera.Update(elapsed);
    }

    public static void SetFirstCamera(ECameraId id)
    {
        CEngine.GetScene(2).SetFirstCameraId((int)id);
    }
    
    public static ECameraId GetFirstCamera()
    {
        return (ECameraId)CEngine.GetScene(2).GetFirstCameraId();
    }
    
    public static void CycleFirstCamera()
    {
        CScene scene = CEngine.GetScene(2);
        int cameraId = scene.GetFirstCameraId();
        // Rotates the first viewport through 0, 2, 4 and back to 0; any other id is kept
        // unchanged.
        switch(cameraId)
        {
        case 0:
            cameraId = 2;
            break;
        case 2:
            cameraId = 4;
            break;
        case 4:
            cameraId = 0;
            break;
        default:
            break;
        }
        scene.SetFirstCameraId(cameraId);
    }
    
    public static void CycleSecondCamera()
    {
        CScene scene = CEngine.GetScene(2);
        int cameraId = scene.GetSecondCameraId();
        // Rotates through 1, 3, 5; any other id, including the -1 set by DisableSecondCamera,
        // stays unchanged, so cycling does not bring back a disabled second view.
        switch(cameraId)
        {
        case 1:
            cameraId = 3;
            break;
        case 3:
            cameraId = 5;
            break;
        case 5:
            cameraId = 1;
            break;
        default:
            break;
        }
        scene.SetSecondCameraId(cameraId);
    }
    
    public static void DisableSecondCamera()
    {
        CScene scene = CEngine.GetScene(2);
        scene.SetSecondCameraId(-1);
    }
    
    public static void InvertCamera(bool invert, bool primaryController)
    {
        // The primary controller maps to chase entities 1, 3 and 5, the secondary one to 2, 4 and
        // 6.
        int cameraId = primaryController? 0 : 1;
        int lowerThreshold = cameraId+1;
        int upperThreshold = cameraId+5;
        int increment = 2;
        for (int i = lowerThreshold; i <= upperThreshold; i+=increment)
        {
            CChaseCamera camera = CWorld.GetEntity(i) as CChaseCamera;
            if( camera != null )
                camera.Invert(invert);
        }
    }
    
    public static void LookAround(TAction action, bool primaryController)
    { 
        int cameraId = primaryController? 0 : 1;
        int lowerThreshold = cameraId+1;
        int upperThreshold = cameraId+5;
        int increment = 2;
        for (int i = lowerThreshold; i <= upperThreshold; i+=increment)
        {
            CChaseCamera camera = CWorld.GetEntity(i) as CChaseCamera;
            if( camera != null )
                camera.IncLookAround(action.mAnalogX/20.0f);
        }
    }
    
    public static void ResetLookAround(bool primaryController)
    { 
        int cameraId = primaryController? 0 : 1;
        int lowerThreshold = cameraId+1;
        int upperThreshold = cameraId+5;
        int increment = 2;
        for (int i = lowerThreshold; i <= upperThreshold; i+=increment)
        {
            CChaseCamera camera = CWorld.GetEntity(i) as CChaseCamera;
            if( camera != null )
                camera.ResetLookAround();
        }
    }
    
    public static void ShakeCamera(float amount, bool primaryController)
    {
        int cameraId = primaryController? 0 : 1;
        int lowerThreshold = cameraId+1;
        int upperThreshold = cameraId+5;
        int increment = 2;
        for (int i = lowerThreshold; i <= upperThreshold; i+=increment)
        {
            CChaseCamera camera = CWorld.GetEntity(i) as CChaseCamera;
            // Cameras already shaking are skipped, so a repeated hit does not restart a running
            // shake.
            if( camera != null && !camera.IsShaking() )
            {
                // Offset is 5% of the amount, clamped to 0 to 0.2: amount 2 gives 0.1, amount 10
                // gives 0.2, and a negative amount gives 0.
                float maxOffsetDistance = CMathUtils.Clamp(0.05f*amount, 0.0f, 0.2f);
                camera.Shake(new TTime(800), maxOffsetDistance, 1.0f);
            }
        }
    }
}
