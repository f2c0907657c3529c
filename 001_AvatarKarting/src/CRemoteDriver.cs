/*
 * Drives a kart owned by another networked player. Each position message starts a new
 * interpolation segment from the pose currently shown towards the received pose, and Update steps
 * along that segment and teleports the car there. A floating name label, when requested, follows
 * the car on screen and is hidden once the driver finishes. A leaving message detaches the driver
 * from its player and removes it from the race.
 */
using Framework;
using Framework.Gfx;
using Framework.Online;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;

public class CRemoteDriver : CDriver, IMessageReceiver
{
    bool mReadyToRace;

    CSprite mNameSprite;
    TVector2 mNamePos;
    TVector2 mNameOffset;

    int mUpdateCount;

    CCarPositionMessage.TData mPrevPacket;
    CCarPositionMessage.TData mNextPacket;
    CCarPositionMessage.TData mLerpPacket;
    float mLerpFactor;

    public CRemoteDriver(int entityId, CDriver.TParams param, byte onlineId)
        : base(entityId, param, onlineId)
    {
        CCar.TParams pars = this.GetCar().GetParams();
        mReadyToRace = false;

        mUpdateCount = 0;

        // setup interpolation
        mPrevPacket.mPosition = this.GetCar().GetPosition().ToVector2XZ();
        mPrevPacket.mRotation = this.GetCar().GetRotation().mYaw;
        mNextPacket = mPrevPacket;
        mLerpPacket = mPrevPacket;
        mLerpFactor = 0.0f;

        CScene scene = CEngine.GetScene(2);

        mMinimapIcon = scene.CreateSprite("gui\\textures\\MinimapBot", null);
        mMinimapIcon.SetRenderOrder(115);

        if (param.mShowName)
        {
            mNameSprite = scene.CreateTextSprite("fonts\\PlayerNames", param.mRecord.mName, true);
            if (mNameSprite != null)
            {
                mNameSprite.SetRenderOrder(116);
                mNameSprite.SetBorder(true);
                mNameSprite.SetColor(new TColor(0.0f, 1.0f, 0.0f, 0.7f));
                // Half the text size, subtracted later so the label is centred on the projected
                // point.
                mNameOffset = mNameSprite.GetTextDimensions() * 0.5f;
                this.UpdateNameSpritePosition(true);
            }
        }
    }

    public override void Release()
    {
        base.Release();

        if (mNameSprite != null)
        {
            CEngine.GetScene(2).DestroySprite(ref mNameSprite);
        }
    }

    public override void Update(Framework.TTime elapsed)
    {
        base.Update(elapsed);

        mUpdateCount++;

        switch (this.GetState())
        {
            case EState.WAITING:
                this.UpdateNameSpritePosition(false);
                break;

            case EState.RUNNING:
                this.InterpolatePosition(elapsed);
                this.UpdateNameSpritePosition(false);
                break;

            case EState.FINISHED:
                this.HideNameSprite();
                this.InterpolatePosition(elapsed);
                break;

            default:
                break;
        }
    }

    private void InterpolatePosition(Framework.TTime elapsed)
    {
        // Each update moves a third of the way along the segment: 0.33, 0.67, then 1.0 at the
        // received pose on the third update after a packet.
        mLerpFactor += 0.33333334f;
        CCarPositionMessage.TData.Lerp(ref mPrevPacket, ref mNextPacket, mLerpFactor, out mLerpPacket);
        this.GetCar().Teleport(elapsed, mLerpPacket.mPosition.ToVector3XZ(), mLerpPacket.mRotation, mLerpPacket.mLinearVelocity.ToVector3XZ(), mLerpPacket.mAngularVelocity);
    }


    // IMessageReceiver 
    public void OnMessage(CMessage msg, CPlayer player)
    {
        switch ((EMessageCode)msg.GetCode())
        {
            case EMessageCode.READY_TO_START_RACE:
                mReadyToRace = true;
                break;

            case EMessageCode.CAR_POSITION:
                this.OnCarPositionMsg(msg as CCarPositionMessage);
                break;

            // The driver is removed from the race even when no player is given; only the receiver
            // removal and the notice need the player.
            case EMessageCode.PLAYER_LEAVING:
                if (player != null)
                {
                    player.RemoveMessageReceiver(this);                    
                    CSessionEventHandler.Global().ShowMessage("  " + player.GetName() + "\n  has left the race");
                }
                CRaceWindow.RemoveRaceDriver(this);
                break;

            default:
                break;
        }
    }

    public override bool IsReadyToRace()
    {
        return mReadyToRace;
    }

    public override bool IsRemote()
    {
        return true;
    }

    public override void UseOnlinePositionData(CCarPositionMessage.TData data)
    {
        mLerpFactor = 0.0f;

        // The new segment starts at the pose last shown rather than at the previous packet, so a
        // late packet does not make the car jump back.
        mPrevPacket = mLerpPacket;
        mNextPacket = data;
    }

    private void UpdateNameSpritePosition(bool firstTime)
    {
        CCamera camera = CEngine.GetScene(2).GetFirstCamera();
        if (camera != null && mNameSprite != null)
        {
            TVector3 carPosition = this.GetCar().GetPosition();
            carPosition.mY += 1.5f;

            BoundingSphere sphere = new BoundingSphere(carPosition.ToXnaVector3(), 0.1f);

            // The label shows only when a small sphere 1.5 above the car is in the view frustum
            // and within 100 units of the camera (squared distance 10000).
            bool inSight = camera.BoundingSphereInFrustum(sphere) && (carPosition - camera.GetPosition()).LengthSq() < 10000.0f;
            mNameSprite.Enable(inSight);

            TVector2 point = camera.Project3dTo2d(carPosition) - mNameOffset;

            // On the first call, or after a jump of more than 100 on screen, the label snaps;
            // otherwise it moves halfway each update, so going from (0,0) towards (40,0) it lands
            // at (20,0).
            if (firstTime)
            {
                mNamePos = point;
            }
            else if ((point - mNamePos).LengthSq() > 10000.0f)
            {
                mNamePos = point;
            }
            point = mNamePos.Lerp(point, 0.5f);

            mNameSprite.SetPosition(point.ToVector3XY());

            mNamePos = point;
        }
    }

    private void HideNameSprite()
    {
        if (mNameSprite != null)
        {
            mNameSprite.Enable(false);
        }
    }

    private void OnCarPositionMsg(CCarPositionMessage msg)
    {
        if (msg != null)
        {
            this.UseOnlinePositionData(msg.GetData());
        }
    }
}
