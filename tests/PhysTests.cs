using System;
using Framework;
using Framework.Phys;
using Xunit;

// The physics engine as the game drives it: started like Game1 (8 ms, 2 steps a frame, on its worker
// thread), bodies made like CCar and CTrack, frames stepped like CRaceWindow.
public class PhysTests : IDisposable
{
    // The engine starts with its end signal set, for the game's first EndUpdate of a frame;
    // consumed here, each BeginUpdate/EndUpdate pair below is one whole pass.
    public PhysTests() { CEngine.Init(new TTime(8), 2); CEngine.EndUpdate(); }

    // The crash path and Game1.EndRun may both stop the engine.
    public void Dispose() { CEngine.End(); CEngine.End(); }

    static CBody CreateCar(TVector3 position, TAngle rotation)
    {
        CBody.TParams param;
        param.mShape = CBody.EShape.CAR;
        param.mSize = new TVector3(2f, 1.2f, 4f);
        param.mPivotOffset = 0f;
        param.mMass = 1f;
        param.mLinearDrag = 0.5f;
        param.mAngularDrag = 4f;
        param.mRestitution = 0f;
        param.mFriction = 1f;
        return CEngine.CreateBody(param, position, rotation);
    }

    // The game pushes the bodies between EndUpdate and BeginUpdate, once a frame.
    static void Run(int frames, Action push)
    {
        for (int i = 0; i < frames; i++)
        {
            push();
            CEngine.BeginUpdate();
            CEngine.EndUpdate();
        }
    }

    [Fact]
    public void AForceMovesABodyAlongItsHeadingAndDragSlowsIt()
    {
        CBody car = CreateCar(new TVector3(), new TAngle(90f));
        TVector3 heading = car.GetRotation().mYaw.GetDirectionXZ();
        Run(60, () => car.ApplyForce(heading * 10f));
        // 0.96 s of 10 N on 1 kg against a drag of 0.5 * v: 7.6 m/s after 3.96 m along +X.
        Assert.Equal(90f, car.GetRotation().mYaw.ToDegrees(true), 0.01f);
        Assert.Equal(3.96f, car.GetPosition().mX, 0.1f);
        Assert.Equal(0f, car.GetPosition().mZ, 0.001f);
        float speed = car.GetLinearVelocity();
        Assert.Equal(7.62f, speed, 0.1f);

        Run(62, () => { });
        Assert.Equal(speed * (float)Math.Exp(-0.5 * 0.992), car.GetLinearVelocity(), 0.1f);

        // Steering as CCar does: a torque of rate * angular drag turns the body at that rate.
        Run(120, () => car.ApplyTorque(new TVector3(0.5f * car.GetAngularDrag(), 0f, 0f)));
        Assert.Equal(0.5f, car.GetAngularVelocity().ToRadians(false), 0.01f);
    }

    [Fact]
    public void ACarDrivenIntoAStaticBoxOrATrackWallStopsThereAndReportsTheCrash()
    {
        // A 2 m box 10 m ahead of one car, and a 0.5 m thick wall strip, laid out as CTrack does,
        // 9 m ahead of another.
        CEngine.CreateStaticBox(new TVector2(2f, 2f), 1f, new TVector2(0f, 10f), TAngle.Zero(), 0f, 0.5f);
        TVector3[] wall = new TVector3[12];
        for (int i = 0; i < 6; i++)
        {
            wall[i] = new TVector3(15f + 2f * i, 0f, 9.5f);
            wall[11 - i] = new TVector3(15f + 2f * i, 0f, 9f);
        }
        CEngine.CreateStaticBody(wall, 0f, 0f, 0.5f);

        CBody[] cars = { CreateCar(new TVector3(0f, 0f, 0f), TAngle.Zero()), CreateCar(new TVector3(20f, 0f, 0f), TAngle.Zero()) };
        CBody.TCollisionInfo[] crashes = new CBody.TCollisionInfo[2];
        cars[0].SetCollisionCallback(info => crashes[0] = info);
        cars[1].SetCollisionCallback(info => crashes[1] = info);
        Run(180, () => { foreach (CBody car in cars) car.ApplyForce(new TVector3(0f, 0f, 20f)); });

        foreach (CBody car in cars)
        {
            // The nose, 2 m ahead of the centre, rests against the face at z = 9.
            Assert.InRange(car.GetPosition().mZ, 6.9f, 7.05f);
            Assert.True(car.GetLinearVelocity() < 0.5f);
        }
        foreach (CBody.TCollisionInfo crash in crashes)
        {
            Assert.True(crash.mStatic);
            Assert.InRange(crash.mVelocityDifference, 10f, 20f);
        }
    }

    [Fact]
    public void SetStateRewindsABodySoItRetracesItsPath()
    {
        CBody car = CreateCar(new TVector3(), TAngle.Zero());
        Action drive = () => { car.ApplyForce(new TVector3(3f, 0f, 10f)); car.ApplyTorque(new TVector3(1f, 0f, 0f)); };
        Run(30, drive);
        CBody.TStateData saved = car.GetState();
        Run(30, drive);
        TVector3 position = car.GetPosition();
        float yaw = car.GetRotation().mYaw.ToDegrees(true);

        car.SetState(saved);
        Run(30, drive);
        Assert.Equal(position.mX, car.GetPosition().mX, 4);
        Assert.Equal(position.mZ, car.GetPosition().mZ, 4);
        Assert.Equal(yaw, car.GetRotation().mYaw.ToDegrees(true), 3);
    }
}
