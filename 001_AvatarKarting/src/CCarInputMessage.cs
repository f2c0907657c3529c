using Framework.Online;

/// <summary>
/// Message to cover all car player input data to remote client.
/// </summary>
public class CCarInputMessage : CMessage
{
    /// <summary>
    /// Maximum amount of packets we'll try to send per second.
    /// </summary>
    public const int mPacketsPerSecond = 30;

    /// <summary>
    /// Number of frames min between packets.
    /// </summary>
    public const int mFramesBetweenPackets = 2;

    /// <summary>
    /// Steering, throttle and brake travel as floats and reversing and turbo as bools; all five are
    /// copied verbatim on both sides.
    /// </summary>
    private float mSteering;
    private float mThrottle;
    private float mBrake;
    private bool mReversing;
    private bool mTurbo;

    /// <summary>
    /// Constructor suitable for receiving.
    /// </summary>
    public CCarInputMessage() : 
        base((int)EMessage.CAR_INPUT, false, true, true)
    {
    }

    /// <summary>
    /// Constructor suitable for sending.
    /// </summary>
    public CCarInputMessage(float steering, float throttle, float brake, bool reversing, bool turbo) :
        base((int)EMessage.CAR_INPUT, false, true, true)
    {
        mSteering = steering;
        mThrottle = throttle;
        mBrake = brake;
        mReversing = reversing;
        mTurbo = turbo;
    }

    /// <summary>
    /// Refills an existing message with new input so one instance can be reused for each send.
    /// </summary>
    public void Reset(float steering, float throttle, float brake, bool reversing, bool turbo)
    {
        mSteering = steering;
        mThrottle = throttle;
        mBrake = brake;
        mReversing = reversing;
        mTurbo = turbo;
    }

    /// <summary>
    /// Pack message into outgoing data buffer.
    /// </summary>
    public override void Pack()
    {
        // client Id etc.
        base.Pack();

        // Field order here must match the read order in Unpack exactly, or the receiver reads the
        // values into the wrong fields.
        base.PackFloat(mSteering);
        base.PackFloat(mThrottle);
        base.PackFloat(mBrake);
        base.PackBool(mReversing);
        base.PackBool(mTurbo);
    }

    /// <summary>
    /// Unpack incoming message.
    /// </summary>
    public override void Unpack()
    {
        // client Id etc
        base.Unpack();

        // Reads back in the same order that Pack wrote: three floats, then two bools.
        mSteering = base.UnpackFloat();
        mThrottle = base.UnpackFloat();
        mBrake = base.UnpackFloat();
        mReversing = base.UnpackBool();
        mTurbo = base.UnpackBool();
    }

    public float GetSteering()
    {
        return mSteering;
    }

    public float GetThrottle()
    {
        return mThrottle;
    }

    public float GetBrake()
    {
        return mBrake;
    }

    public bool GetReversing()
    {
        return mReversing;
    }

    public bool GetTurbo()
    {
        return mTurbo;
    }
}
