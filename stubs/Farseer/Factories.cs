// Stands in for Farseer Physics 2.x's factories (FarseerGames.FarseerPhysics.Factories), which no
// registry serves: own code written from the callers in 002_Framework/src/Phys. Each creates a body,
// geom or joint and adds it to the simulator. Width runs along the body's X axis, height along its Y.
using FarseerGames.FarseerPhysics.Collisions;
using FarseerGames.FarseerPhysics.Dynamics;
using FarseerGames.FarseerPhysics.Dynamics.Joints;
using Microsoft.Xna.Framework;

namespace FarseerGames.FarseerPhysics.Factories
{
    public class BodyFactory
    {
        public static readonly BodyFactory Instance = new BodyFactory();

        public Body CreateRectangleBody(PhysicsSimulator simulator, float width, float height, float mass)
        {
            return simulator.Add(new Body(mass, mass * (width * width + height * height) / 12f));
        }

        public Body CreateCircleBody(PhysicsSimulator simulator, float radius, float mass)
        {
            return simulator.Add(new Body(mass, mass * radius * radius / 2f));
        }

        // The moment of inertia is that of the outline's bounding box.
        public Body CreatePolygonBody(PhysicsSimulator simulator, Vertices vertices, float mass)
        {
            Vector2 min = new Vector2(float.MaxValue), max = new Vector2(float.MinValue);
            foreach (Vector2 v in vertices)
            {
                min = Vector2.Min(min, v);
                max = Vector2.Max(max, v);
            }
            return CreateRectangleBody(simulator, max.X - min.X, max.Y - min.Y, mass);
        }
    }

    public class GeomFactory
    {
        public static readonly GeomFactory Instance = new GeomFactory();

        public Geom CreateRectangleGeom(PhysicsSimulator simulator, Body body, float width, float height)
        {
            return CreateRectangleGeom(simulator, body, width, height, Vector2.Zero, 0f);
        }

        public Geom CreateRectangleGeom(PhysicsSimulator simulator, Body body, float width, float height,
            Vector2 offset, float rotationOffset)
        {
            float x = width / 2f, y = height / 2f;
            Vector2[] corners = { new Vector2(-x, -y), new Vector2(x, -y), new Vector2(x, y), new Vector2(-x, y) };
            return simulator.Add(new Geom(body, corners, offset, rotationOffset));
        }

        public Geom CreateCircleGeom(PhysicsSimulator simulator, Body body, float radius, int numberOfEdges)
        {
            return CreateEllipseGeom(simulator, body, radius, radius, numberOfEdges, Vector2.Zero, 0f);
        }

        public Geom CreateEllipseGeom(PhysicsSimulator simulator, Body body, float xRadius, float yRadius,
            int numberOfEdges, Vector2 offset, float rotationOffset)
        {
            Vector2[] outline = new Vector2[numberOfEdges];
            for (int i = 0; i < numberOfEdges; i++)
            {
                float angle = MathHelper.TwoPi * i / numberOfEdges;
                outline[i] = new Vector2(xRadius * (float)System.Math.Cos(angle), yRadius * (float)System.Math.Sin(angle));
            }
            return simulator.Add(new Geom(body, outline, offset, rotationOffset));
        }

        // The vertices are in the body's coordinates. Contacts are found from the vertices, so the
        // grid cell size has no use here.
        public Geom CreatePolygonGeom(PhysicsSimulator simulator, Body body, Vertices vertices, float collisionGridCellSize)
        {
            return simulator.Add(new Geom(body, vertices, Vector2.Zero, 0f));
        }
    }

    public class JointFactory
    {
        public static readonly JointFactory Instance = new JointFactory();

        public FixedRevoluteJoint CreateFixedRevoluteJoint(PhysicsSimulator simulator, Body body, Vector2 worldAnchor)
        {
            return simulator.Add(new FixedRevoluteJoint(body, worldAnchor));
        }

        public FixedAngleJoint CreateFixedAngleJoint(PhysicsSimulator simulator, Body body)
        {
            return simulator.Add(new FixedAngleJoint(body));
        }
    }
}
