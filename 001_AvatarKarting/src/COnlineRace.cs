/*
 * Runs a race over a network session. Drivers are created from the session's players: local
 * players get human drivers and the rest get remote drivers. Each remote driver is registered to
 * receive its player's messages. Before the start, clients send START to everyone every 90 waiting
 * updates. The host waits until every remote driver reports ready, then broadcasts COUNTDOWN.
 * OnMessage moves receivers of COUNTDOWN into the countdown state. On release, the race
 * unregisters itself and ends the session unless a championship can go on to its next event.
 */
using Framework;
using Framework.Logic;
using Framework.Online;
using Framework.Phys;
using AvatarKarting;

public class COnlineRace : CRace, IMessageReceiver
{
    /// <summary>
    /// Update ticks counted by this race. In the waiting state it paces the client's START resends.
    /// </summary>
    private int mUpdateCount;
    
    public COnlineRace()
    {
        // The race registers itself with the local player so that OnMessage receives COUNTDOWN.
        CEngine.EnableCollisions(true);
        mUpdateCount = 0;
        
        CPlayer localPlayer = CSession.Global().GetLocalPlayer();
        if(localPlayer != null)
        {
            localPlayer.AddMessageReceiver(this);
        }
    }
    
    public override void Release()
    {            
        // The base release runs first. The session is then ended unless a championship exists and
        // can move to its next event.
        base.Release();
        
        CPlayer localPlayer = CSession.Global().GetLocalPlayer();
        if(localPlayer != null)
        {
            localPlayer.RemoveMessageReceiver(this);
        }
        
        CChampionship championship = CRaceParams.Global().mChampionship;
        if(championship == null || championship.CanMoveToNextEvent() == false)
        {
            CSession.Global().EndGame();  // Quit game when the race is over
        }
    }
    
    protected override void InitCarsAndDrivers(CTrackGuide trackGuide, bool restart)
    {
        // Player i alternates lanes: startPos 0 gives -0.2 road widths and 1 gives +0.2. Row
        // starts at mNumCars-1 and drops by one per player. The grid position is len-i, so with 4
        // players player 0 gets 4. Lane and row advance even for skipped players, so slots stay
        // tied to session index.
        int startPos = 0;
        int row = mParams.mNumCars-1;
        int len = CSession.Global().GetAllPlayersCount();
        
        for(int i=0; i<len; i++)
        {
            float laneOffs = (startPos*2-1) * mParams.mTrackData.mRoadWidth * 0.2f;
            
            CPlayer player = CSession.Global().GetPlayer(i);
            if(player != null)
            {
                bool isLocal = player.IsLocal();
                
                if(isLocal)
                {
                    CreateHumanDriver(i, len-i, trackGuide, laneOffs, row, player.GetName(), player.GetId());
                }
                else
                {
                    // Without properties, a remote driver is made only on a fresh race. On a fresh
                    // championship race past event 0, it is made only if the player has left the
                    // lobby. Otherwise it is made on a fresh race or when the player is out of the
                    // lobby. Either way the player must also be ready.
                    bool tryCreate = !restart;
                    
                    CPlayerProperties properties = player.FindMessageReceiver<CPlayerProperties>();
                    if(properties != null)
                    {
                        if(tryCreate && mParams.mChampionship != null && mParams.mChampionship.GetCurrentEvent() > 0)
                        {
                            tryCreate = properties.IsInLobby() == false;
                        }
                        else
                        {
                            tryCreate |= properties.IsInLobby() == false;
                        }
                    }
                    
                    if(tryCreate && player.IsReady())
                    {
                        CreateRemoteDriver(i, len-i, trackGuide, laneOffs, row, player.GetName(), player, properties);
                    }
                }
            }
            
            startPos = (startPos+1) % 2;
            row--;
        }
    }
    
    // Initializes a CHumanDriver object
    private void CreateHumanDriver(int index, int startPos, CTrackGuide trackGuide, float laneOffs, int row, string name, byte onlineId)
    {
        // Only the first local human car is controllable, and it uses the primary selections and
        // the profile avatar when one is available. Any further local human uses the second
        // selections and a random male avatar. Car ids are index+100 and driver ids are index+200.
        bool canBeControlled = (mFirstHumanCar == null);
        string carName = canBeControlled ? mParams.mSelectedCar : mParams.mSelectedCar2;
        TColor color = canBeControlled ? mParams.mSelectedColor : mParams.mSelectedColor2;
        string flag = canBeControlled ? mParams.mSelectedFlag : mParams.mSelectedFlag2;
        
        CCarDatabase.TRecord carRecord = CDatabaseManager.GetCarDB().GetRecord(carName);
        
        Microsoft.Xna.Framework.GamerServices.AvatarDescription avatarDescription;
        if(canBeControlled && CProfileManager.Global().CanGetProfile())
            avatarDescription = CProfileManager.Global().GetProfile().GetAvatarDescription();
        else
            avatarDescription = Microsoft.Xna.Framework.GamerServices.AvatarDescription.CreateRandom(Microsoft.Xna.Framework.GamerServices.AvatarBodyType.Male);
        
        bool physics = true;
        bool anchor = false;
        CCar car = CreateCar(true, canBeControlled, laneOffs, row, index + 100, carRecord, color, flag, true, physics, anchor, avatarDescription);
        
        CDriverDatabase.TRecord driverRecord = new CDriverDatabase.TRecord(name, carName);
        CDriver driver = CreateDriver(CDriver.EType.HUMAN, driverRecord, index + 200, car, mParams.mNumCars, startPos, trackGuide, false, mParams.mAutoBrakes, onlineId);
    }
    
    private void CreateBotDriver(int index, int startPos, CTrackGuide trackGuide, float laneOffs, int row, ref int botCount, byte onlineId)
    {
        // botCount advances even when the record is invalid, and then no car or driver is created.
        CDriverDatabase.TRecord record = GetDriverRecord(botCount++);
        if(record.IsValid())
        {
            string carName = record.mCar;
            TColor color = CDatabaseManager.GetColorDB().GetColor(record.mColor.ToString());
            string flag = CCarPreviewWindow.GetFlagTextureName(record.mFlag);
            CCarDatabase.TRecord carRecord = CDatabaseManager.GetCarDB().GetRecord(carName);
            Microsoft.Xna.Framework.GamerServices.AvatarDescription avatarDescription = CPredefinedAvatars.GetByName(record.mAvatar);
            
            bool human = false;
            bool physics = true;
            CCar car = CreateCar(human, true, laneOffs, row, index + 100, carRecord, color, flag, record.mMale, physics, false, avatarDescription);
            CreateDriver(CDriver.EType.BOT, record, index + 200, car, mParams.mNumCars, startPos, trackGuide, false, true, onlineId);
        }
    }
    
    private void CreateRemoteDriver(int index, int startPos, CTrackGuide trackGuide, float laneOffs, int row, string name, CPlayer player, CPlayerProperties prop)
    {
        // The local player's selections and a random avatar are defaults. A player's properties
        // replace them, and the avatar is replaced only if the properties hold a valid
        // description.
        string carName = mParams.mSelectedCar;
        TColor color = mParams.mSelectedColor;
        string flag = mParams.mSelectedFlag;
        
        Microsoft.Xna.Framework.GamerServices.AvatarDescription avatarDescription = Microsoft.Xna.Framework.GamerServices.AvatarDescription.CreateRandom();
        if(prop != null) 
        {
            carName = prop.GetCarName();
            color = prop.GetColor();
            flag = prop.GetFlag();
            if(prop.GetAvatarDescription().IsValid)
                avatarDescription = prop.GetAvatarDescription();
                
            prop.OnStartRace();
        }
        
        CCarDatabase.TRecord carRecord = CDatabaseManager.GetCarDB().GetRecord(carName);
        
        bool physics = true;
        bool anchor = true;
        CCar car = CreateCar(false, true, laneOffs, row, index + 100, carRecord, color, flag, true, physics, anchor, avatarDescription);
        
        CDriverDatabase.TRecord driverRecord = new CDriverDatabase.TRecord(name, carName);
        
        CRemoteDriver driver = CreateDriver(CDriver.EType.REMOTE, driverRecord, index + 200, car, mParams.mNumCars, startPos, trackGuide, mParams.mRemotePlayerNamesOn, false, player.GetId()) as CRemoteDriver;
        if(driver != null)
        {
            // Registering the driver lets it receive this player's messages. EndCarsAndDrivers
            // removes it again.
            player.AddMessageReceiver(driver);
        }
    }
    
    protected override void EndCarsAndDrivers()
    {
        base.EndCarsAndDrivers();
        
        // Undoes the registrations made in CreateRemoteDriver for every non-local player that
        // still has a remote driver.
        int num = CSession.Global().GetAllPlayersCount();
        for(int i = 0; i < num; i++)
        {
            CPlayer player = CSession.Global().GetPlayer(i);
            if(player != null && !player.IsLocal())
            {
                CRemoteDriver driver = player.FindMessageReceiver<CRemoteDriver>();
                if(driver != null)
                {
                    player.RemoveMessageReceiver(driver);
                }
            }
        }
    }
    
    protected override void UpdateWaitingState(TTime elapsed)
    {
        // The host broadcasts COUNTDOWN and sets its own state directly, and returns before the
        // waiting message can be shown again.
        if(CSession.Global().IsHost())
        {
            if(AreAllRemoteDriversReady())
            {
                CSession.Global().SendMessageToAll(new CMessage(CSessionEventHandler.EMsgCode.COUNTDOWN, true, true, false)); 
                
                mState = CRace.EState.COUNTDOWN;
                CSessionEventHandler.Global().ClearCurrentMessage();
                return;
            }
            else if(!CSessionEventHandler.Global().DisplayingMessage())
            {
                CSessionEventHandler.Global().ShowMessage(" Waiting for other players...");
            }
        }
        else
        {
            // A client shows the waiting message and resends START at waiting ticks 0, 90, 180 and
            // so on until COUNTDOWN arrives.
            if(!CSessionEventHandler.Global().DisplayingMessage())
            {
                CSessionEventHandler.Global().ShowMessage(" Waiting for other players...");
            }
            
            // Send message to host 
            if(mUpdateCount % 90 == 0)
                CSession.Global().SendMessageToAll(new CMessage(CSessionEventHandler.EMsgCode.START, true, true, true));
                
            mUpdateCount++;
        }
    }
    
    protected override void UpdateRunningState(TTime elapsed)
    {
        // Each state keeps the tick counter running after the waiting phase.
        base.UpdateRunningState(elapsed);
        mUpdateCount++;
    }
    
    protected override void UpdateFinishingState(TTime elapsed)
    {
        base.UpdateFinishingState(elapsed);
        mUpdateCount++;
    }
    
    protected override void UpdateFinishedState(TTime elapsed)
    {
        base.UpdateFinishedState(elapsed);
        mUpdateCount++;
    }
    
    private bool AreAllRemoteDriversReady()
    {
        // The loop stops at the first remote driver that is not ready. With no remote drivers, the
        // result is true.
        bool ready = true;
        
        int num = GetNumDrivers();
        for(int i=0; i<num && ready != false; i++)
        {
            CDriver driver = GetDriver(i);
            if(driver.IsRemote())
            {
                ready = driver.IsReadyToRace();
            }
        }
        
        
        return ready;
    }
    
    public void OnMessage(CMessage msg, CPlayer player)
    {
        // COUNTDOWN from any player starts the countdown. Only clients clear the waiting message,
        // since the host cleared its own when it sent the message. All other codes are ignored.
        switch(msg.GetCode())
        {
            case CSessionEventHandler.EMsgCode.COUNTDOWN:
                mState = CRace.EState.COUNTDOWN;
                if(!CSession.Global().IsHost())
                    CSessionEventHandler.Global().ClearCurrentMessage();
                break;
           
            default:
                break;
        }
    }
}
