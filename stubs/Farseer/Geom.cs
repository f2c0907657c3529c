// Stands in for Farseer Physics 2.x's collision types (FarseerGames.FarseerPhysics.Collisions), which
// no registry serves: own code written from the callers in 002_Framework/src/Phys. Every shape is a
// polygon (circles and ellipses as many-sided ones) in its body's coordinates; concave ones work too.
using System.Collections.Generic;
using FarseerGames.FarseerPhysics.Dynamics;
using FarseerGames.FarseerPhysics.Mathematics;
using Microsoft.Xna.Framework;

namespace FarseerGames.FarseerPhysics.Collisions
{
    // Called for each new contact between two geoms; false leaves that contact unresolved.
    public delegate bool CollisionEventHandler(Geom geometry1, Geom geometry2, ContactList contactList);

    public class Geom
    {
        public Body Body;
        public float RestitutionCoefficient;
        public float FrictionCoefficient;
        // 0 collides with all; geoms sharing another group ignore each other.
        public int CollisionGroup;
        public CollisionEventHandler OnCollision;

        internal Vector2[] localVertices;
        internal Vector2[] worldVertices;
        internal Vector2 min, max;
        bool mPlaced;
        Vector2 mPlacedAt;
        float mPlacedRotation;

        internal Geom(Body body, IList<Vector2> vertices, Vector2 offset, float rotationOffset)
        {
            Body = body;
            localVertices = new Vector2[vertices.Count];
            for (int i = 0; i < localVertices.Length; i++)
                localVertices[i] = offset + VectorMath.Rotate(vertices[i], rotationOffset);
            worldVertices = new Vector2[localVertices.Length];
        }

        // Places the vertices in the world by the body's position and rotation, with their bounds,
        // when the body has moved.
        internal void Transform()
        {
            if (mPlaced && mPlacedAt == Body.Position && mPlacedRotation == Body.Rotation)
                return;
            mPlaced = true;
            mPlacedAt = Body.Position;
            mPlacedRotation = Body.Rotation;
            min = new Vector2(float.MaxValue);
            max = new Vector2(float.MinValue);
            for (int i = 0; i < localVertices.Length; i++)
            {
                worldVertices[i] = Body.Position + VectorMath.Rotate(localVertices[i], Body.Rotation);
                min = Vector2.Min(min, worldVertices[i]);
                max = Vector2.Max(max, worldVertices[i]);
            }
        }

        internal bool Overlaps(Geom other)
        {
            return min.X <= other.max.X && other.min.X <= max.X && min.Y <= other.max.Y && other.min.Y <= max.Y;
        }
    }

    public class Vertices : List<Vector2>
    {
        public Vertices() { }
        public Vertices(Vector2[] vertices) : base(vertices) { }

        // Splits every edge of the closed outline into pieces no longer than maxEdgeLength.
        public void SubDivideEdges(float maxEdgeLength)
        {
            Vector2[] corners = ToArray();
            Clear();
            for (int i = 0; i < corners.Length; i++)
            {
                Vector2 from = corners[i];
                Vector2 to = corners[(i + 1) % corners.Length];
                int pieces = (int)System.Math.Ceiling(Vector2.Distance(from, to) / maxEdgeLength);
                for (int p = 0; p < System.Math.Max(pieces, 1); p++)
                    Add(Vector2.Lerp(from, to, (float)p / System.Math.Max(pieces, 1)));
            }
        }
    }

    public class ContactList : List<Contact>
    {
    }
}
