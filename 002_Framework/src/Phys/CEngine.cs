using System.Threading;
using Microsoft.Xna.Framework;
using FarseerGames.FarseerPhysics.Dynamics;
using FarseerGames.FarseerPhysics.Collisions;
using FarseerGames.FarseerPhysics.Factories;

namespace Framework.Phys
{
    // ----------------------------------------------------------------------------------------------------

    public static class CEngine
{
    // Size of grid in which static bodies are placed for collision detection in order to speed it up.
    const float mStaticBodyGridSize = 2f;

    // Physics simulator and list of all bodies currently active in physics simulation.
    static FarseerGames.FarseerPhysics.PhysicsSimulator mSimulator;
    static CArray<CBody> mBodies;

    // Global collision detection enable/disable flag.
    static bool mCollisionsEnabled;

    // Time step for each consecutive run of the simulation. Must be positive.
    static TTime mTimeStep;

    // Count of consecutive runs of the simulation for each physics update.
    static int mLoopCount;
    static Thread mThread;
    static AutoResetEvent mStartSignal;
    static AutoResetEvent mEndSignal;

    // ----------------------------------------------------------------------------------------------------

    public static void Init(TTime timeStep, int loopCount)
    {
        // Zero gravity vector: the simulator applies no global gravity, so any gravity has to come
        // through per-body updates or forces.
        mSimulator = new FarseerGames.FarseerPhysics.PhysicsSimulator(new Vector2(0f, 0f));
        mBodies = new CArray<CBody>();
        mCollisionsEnabled = true;
        mTimeStep = timeStep;
        mLoopCount = loopCount;
        
        // Can utilize XBox multiprocessing for better performance.
        if (CPlatform.IsXbox())
        {
            // The worker blocks on this until BeginUpdate() signals it; it starts unset so no
            // update runs before the first frame asks for one.
            mStartSignal = new AutoResetEvent(false);
            // Starts set so the first EndUpdate(), or one called by Reset() before any
            // BeginUpdate(), returns at once instead of blocking forever.
            mEndSignal = new AutoResetEvent(true);
            // The worker loops forever; End() is the only place that stops it.
            mThread = new Thread(ThreadProc);
            mThread.Start();
        }
        else
        {
            // With no thread, BeginUpdate() runs the simulation inline and EndUpdate() does
            // nothing because both signals are null.
            mThread = null;
            mStartSignal = null;
            mEndSignal = null;
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public static void Reset()
    {
        // Waits for any running worker update to finish, so the lists below are not cleared while
        // the worker iterates them.
        EndUpdate();
        // WaitOne() consumed the end signal; setting it again keeps the next EndUpdate() from
        // blocking when no update was started.
        if (mEndSignal != null)
            mEndSignal.Set();
        mBodies.Clear();
        mSimulator.Clear();
    }

    // ----------------------------------------------------------------------------------------------------

    public static void End()
    {
        if (mThread != null)
        {
            // The worker wakes, finds mThread cleared and returns; with no signals left, a later
            // update runs inline.
            Thread thread = mThread;
            mThread = null;
            mStartSignal.Set();
            thread.Join();
            mStartSignal = mEndSignal = null;
        }
    }

    // ----------------------------------------------------------------------------------------------------

    static void DebugViewDraw(Microsoft.Xna.Framework.Graphics.SpriteBatch batch)
    {
    }

    // ----------------------------------------------------------------------------------------------------

    // Starts physics update. Has to be matched by EndUpdate() eventually.
    public static void BeginUpdate()
    {
        if (mThread != null)
        {
            // Each Set() releases exactly one worker pass. Calling BeginUpdate() twice without
            // EndUpdate() in between can merge into a single pass.
            mStartSignal.Set();
            // Yields the calling thread so the worker can pick up the start signal promptly.
            Thread.Sleep(0);
        }
        else
        {
            // On the non-threaded path the whole update finishes before BeginUpdate() returns.
            UpdateLoop();
        }
    }

    // Ends physics update previously started by BeginUpdate().
    public static void EndUpdate()
    {
        // Between BeginUpdate() and this call the worker may touch any body, so callers must not
        // create, destroy or modify bodies in that window.
        if (mEndSignal != null)
            mEndSignal.WaitOne();
    }

    // Runs physics update.
    static void UpdateLoop()
    {
        // The count is read once, so bodies added during the update are not stepped until the next
        // call.
        int count = mBodies.Size();

        // Each physics update runs mLoopCount substeps of mTimeStep. For example, 4 loops of 1/240
        // s advance the world 1/60 s per frame.
        for (int loopIndex = 0; loopIndex < mLoopCount; loopIndex++)
        {
            for (int bodyIndex = 0; bodyIndex < count; bodyIndex++)
            {
                // Bodies update before every simulator substep, so their per-step logic sees the
                // latest simulated state.
                mBodies.Get(bodyIndex).Update(mTimeStep);
            }
            mSimulator.Update(mTimeStep.ToFloatSeconds());
        }

        // Applied forces are cleared only after all substeps, so a force applied once per frame
        // acts on every substep of that frame.
        for (int i = 0; i < count; i++)
        {
            mBodies.Get(i).ClearAppliedForces();
        }
    }

    // ----------------------------------------------------------------------------------------------------

    /* Separate thread used to update simulation in XBox builds. Waits until
       signalled, then runs simulation update and sets signal back. */
    static void ThreadProc()
    {
        Thread thread = Thread.CurrentThread;
        // Pins the worker to hardware thread 4, keeping it off the thread that runs the game loop.
        thread.SetProcessorAffinity(new int[] { 4 });

        while (true)
        {
            mStartSignal.WaitOne();
            if (mThread == null)
                return;
            UpdateLoop();
            // Signals the main thread waiting in EndUpdate() that the results can be read.
            mEndSignal.Set();
            Thread.Sleep(0); // Hint the processor this thread can be swapped out.
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public static CBody CreateBody(CBody.TParams param, TVector3 position, TAngle rotation)
    {
        // Group 0 collides with everything, while geoms sharing nonzero group 1 ignore each other.
        // The flag is read only at creation, so EnableCollisions() does not affect existing
        // bodies.
        int groupIndex = mCollisionsEnabled ? 0 : 1;

        CBody body = new CBody(param, position, rotation, mSimulator, groupIndex);
        mBodies.Add(body);
        return body;
    }

    // ----------------------------------------------------------------------------------------------------

    public static void DestroyBody(ref CBody body)
    {
        // The body leaves the simulator before the list; both must happen between EndUpdate() and
        // the next BeginUpdate().
        body.Remove(mSimulator);
        mBodies.Remove(body);
        body = null;
    }

    // ----------------------------------------------------------------------------------------------------

    // Creates a static body with a linear concave chain of vertices.
    public static void CreateStaticBody(TVector3[] vertices, float subdivideEdgesLen,
        float restitution, float friction)
    {
        // Construct the body from vertices.

        int vertexCount = vertices.Length;
        // Physics runs in the XZ plane. World X maps to Farseer X and world Z to Farseer Y.
        Vector2[] xnaVertices = new Vector2[vertexCount];
        for (int vi = 0; vi < vertexCount; vi++)
            xnaVertices[vi] = vertices[vi].ToXnaVector2XZ(); // Ignore Y.
        Vertices farseerVerts = new Vertices(xnaVertices);
        if (subdivideEdgesLen > 0f)
            farseerVerts.SubDivideEdges(subdivideEdgesLen); // Solves corner collision buggery.

        // Create the body with the only geometry attached.
        const float mass = 1f; // Mass of a static body is meaningless.
        Body farseerBody = BodyFactory.Instance.CreatePolygonBody(mSimulator, farseerVerts, mass);
        // A static body is set after creation; mass 1 only satisfies the factory.
        farseerBody.IsStatic = true;
        Geom farseerGeom = GeomFactory.Instance.CreatePolygonGeom(mSimulator, farseerBody,
            farseerVerts, mStaticBodyGridSize);
        farseerGeom.RestitutionCoefficient = restitution;
        farseerGeom.FrictionCoefficient = friction;

        // Set collisions enabled or disabled.
        farseerGeom.CollisionGroup = mCollisionsEnabled ? 0 : 1;
    }

    // ----------------------------------------------------------------------------------------------------

    public static void CreateStaticBox(TVector2 dimensions, float mass, TVector2 position,
        TAngle rotation, float restitution, float friction)
    {
        // Positive Framework rotation is clockwise, Farseer is counter-clockwise.
        rotation.InvertClockwise();

        // Create the body with the only geometry attached.
        Body farseerBody = BodyFactory.Instance.CreateRectangleBody(mSimulator, dimensions.mX,
            dimensions.mY, mass);
        farseerBody.IsStatic = true;
        farseerBody.Position = position.ToXnaVector2();
        // The rotation has already been inverted above, so the radians match Farseer's
        // counter-clockwise convention.
        farseerBody.Rotation = rotation.ToRadians(true);
        Geom farseerGeom = GeomFactory.Instance.CreateRectangleGeom(mSimulator, farseerBody,
            dimensions.mX, dimensions.mY);
        farseerGeom.RestitutionCoefficient = restitution;
        farseerGeom.FrictionCoefficient = friction;

        // Set collisions enabled or disabled.
        farseerGeom.CollisionGroup = mCollisionsEnabled ? 0 : 1;
    }

    // ----------------------------------------------------------------------------------------------------

    public static CAnchor CreateAnchor(CBody body, TVector2 position)
    {
        return new CAnchor(mSimulator, body.GetBody(), position.ToXnaVector2());
    }

    // ----------------------------------------------------------------------------------------------------

    public static void DestroyAnchor(ref CAnchor anchor)
    {
        anchor.Remove(mSimulator);
        anchor = null;
    }

    // ----------------------------------------------------------------------------------------------------

    public static void EnableCollisions(bool enable)
    {
        mCollisionsEnabled = enable;
    }

    // ----------------------------------------------------------------------------------------------------

    public static int GetLoopCount()
    {
        return mLoopCount;
    }

    // ----------------------------------------------------------------------------------------------------
}
}
