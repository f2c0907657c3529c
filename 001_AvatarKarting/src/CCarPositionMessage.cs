/*
 * Carries one car's physical state (position, rotation, linear velocity and angular velocity) in a
 * single CAR_POSITION network message. The sender fills it with AddData and calls Pack, which
 * writes the base header and then the four fields. The receiver calls Unpack, which reads them
 * back in the same order and stores them for GetData. Only one snapshot is held at a time, and
 * each AddData or Unpack replaces it.
 */
using Framework;
using Framework.Logic;
using Framework.Online;
using Microsoft.Xna.Framework.Graphics;

public class CCarPositionMessage : CMessage
{
    public struct TData
    {
        public TVector2 mPosition;
        public TAngle mRotation;
        public TVector2 mLinearVelocity;
        public TAngle mAngularVelocity;

        /// <summary>
        /// Blends every field independently with the same factor, so factor 0 gives source, 1 gives
        /// dest and 0.5 the midpoint; the angles go through TAngle.Lerp.
        /// </summary>
        public static void Lerp(ref TData source, ref TData dest, float factor, out TData result)
        {
            result.mPosition = source.mPosition.Lerp(dest.mPosition, factor);
            result.mRotation = TAngle.Lerp(source.mRotation, dest.mRotation, factor);
            result.mLinearVelocity = source.mLinearVelocity.Lerp(dest.mLinearVelocity, factor);
            result.mAngularVelocity = TAngle.Lerp(source.mAngularVelocity, dest.mAngularVelocity, factor);
        }
    };

    public const int mPacketsPerSecond = 20;
    public const int mFramesBetweenPackets = 3;

    private TData mData;

    public CCarPositionMessage()
        : base((int)EMessageType.CAR_POSITION, false, true, true)
    {
        mData = new TData();
    }

    public void Clear()
    {
        mData = new TData();
    }

    public void AddData(TData data)
    {
        mData = data;
    }

    public bool GetData(byte id, out TData data)
    {
        data = mData;
        return true;
    }

    public TData GetData()
    {
        return mData;
    }

    public override void Pack()
    {
        base.Pack();
        PackData(mData);
    }

    public override void Unpack()
    {
        base.Unpack();
        AddData(UnpackData());
    }

    /// <summary>
    /// Field order here must match UnpackData exactly, because the reader has no tags and takes
    /// values purely by position; each angle travels as a single float.
    /// </summary>
    private void PackData(TData data)
    {
        // Pack position and rotation
        base.PackVector2(data.mPosition);
        base.PackFloat(data.mRotation.ToDegrees(true));

        // Pack velocities
        base.PackVector2(data.mLinearVelocity);
        base.PackFloat(data.mAngularVelocity.ToDegrees(true));
    }

    private TData UnpackData()
    {
        TData data;

        data.mPosition = base.UnpackVector2();
        data.mRotation = new TAngle(UnpackFloat(), true);

        data.mLinearVelocity = base.UnpackVector2();
        data.mAngularVelocity = new TAngle(UnpackFloat(), true);

        return data;
    }
}
