// Stands in for Farseer Physics 2.x's PhysicsSimulator (FarseerGames.FarseerPhysics), which no
// registry serves: own code written from the callers in 002_Framework/src/Phys. Each Update(dt):
// forces, impulses and drag become velocities; geoms of different bodies whose bounds overlap are
// tested vertex by vertex (a vertex of one inside the other is a contact); new contacts call both
// geoms' OnCollision, and a false answer leaves that pair unresolved while it touches; contacts
// and joints are solved by impulses; the bodies move; what still overlaps is pushed apart.
using System.Collections.Generic;
using FarseerGames.FarseerPhysics.Collisions;
using FarseerGames.FarseerPhysics.Dynamics;
using FarseerGames.FarseerPhysics.Dynamics.Joints;
using FarseerGames.FarseerPhysics.Mathematics;
using Microsoft.Xna.Framework;

namespace FarseerGames.FarseerPhysics
{
    public class PhysicsSimulator
    {
        const int Iterations = 8;

        Vector2 mGravity;
        List<Body> mBodies = new List<Body>();
        List<Geom> mGeoms = new List<Geom>();
        List<Joint> mJoints = new List<Joint>();
        List<Contact> mContacts = new List<Contact>();
        // The pairs that touched after the last step, and whether they are resolved.
        Dictionary<(Geom, Geom), bool> mTouching = new Dictionary<(Geom, Geom), bool>();

        public PhysicsSimulator(Vector2 gravity)
        {
            mGravity = gravity;
        }

        internal Body Add(Body body) { mBodies.Add(body); return body; }
        internal Geom Add(Geom geom) { mGeoms.Add(geom); return geom; }
        internal T Add<T>(T joint) where T : Joint { mJoints.Add(joint); return joint; }

        public void Remove(Body body) { mBodies.Remove(body); }
        public void Remove(Geom geom) { mGeoms.Remove(geom); }
        public void Remove(Joint joint) { mJoints.Remove(joint); }

        public void Clear()
        {
            mBodies.Clear();
            mGeoms.Clear();
            mJoints.Clear();
            mContacts.Clear();
            mTouching.Clear();
        }

        public void Update(float dt)
        {
            foreach (Body body in mBodies)
                body.IntegrateVelocity(mGravity, dt);
            FindContacts();
            foreach (Joint joint in mJoints)
                joint.PreStep();
            for (int i = 0; i < Iterations; i++)
            {
                foreach (Joint joint in mJoints)
                    if (joint.Enabled)
                        joint.Solve(dt);
                foreach (Contact contact in mContacts)
                    contact.Solve();
            }
            foreach (Body body in mBodies)
                body.IntegratePosition(dt);
            foreach (Contact contact in mContacts)
                contact.Separate();
        }

        void FindContacts()
        {
            foreach (Geom geom in mGeoms)
                geom.Transform();
            mContacts.Clear();
            Dictionary<(Geom, Geom), bool> touching = new Dictionary<(Geom, Geom), bool>();
            for (int i = 0; i < mGeoms.Count; i++)
            {
                Geom g1 = mGeoms[i];
                if (g1.Body.IsStatic)
                    continue;
                for (int j = 0; j < mGeoms.Count; j++)
                {
                    Geom g2 = mGeoms[j];
                    if ((j <= i && !g2.Body.IsStatic) || g2.Body == g1.Body || !g1.Overlaps(g2)
                        || (g1.CollisionGroup != 0 && g1.CollisionGroup == g2.CollisionGroup))
                        continue;
                    ContactList found = new ContactList();
                    AddContacts(g1, g2, g1, g2, found);
                    AddContacts(g1, g2, g2, g1, found);
                    if (found.Count == 0)
                        continue;
                    bool resolve;
                    if (!mTouching.TryGetValue((g1, g2), out resolve))
                        resolve = Handle(g1, g2, found) & Handle(g2, g1, found);
                    touching[(g1, g2)] = resolve;
                    if (!resolve)
                        continue;
                    foreach (Contact contact in found)
                    {
                        contact.share = 1f / found.Count;
                        contact.Prepare();
                    }
                    mContacts.AddRange(found);
                }
            }
            mTouching = touching;
        }

        static bool Handle(Geom geom, Geom other, ContactList contacts)
        {
            return geom.OnCollision == null || geom.OnCollision(geom, other, contacts);
        }

        // A contact for each vertex of inner inside outer, pushing it out to outer's nearest edge;
        // the normals push g1's body away from g2's.
        static void AddContacts(Geom g1, Geom g2, Geom inner, Geom outer, ContactList contacts)
        {
            foreach (Vector2 vertex in inner.worldVertices)
            {
                if (!VectorMath.Inside(vertex, outer.worldVertices))
                    continue;
                Vector2 push = VectorMath.Nearest(vertex, outer.worldVertices) - vertex;
                float depth = push.Length();
                if (depth < 1e-6f)
                    continue;
                contacts.Add(new Contact(g1, g2, vertex + push / 2f, (inner == g1 ? push : -push) / depth, depth));
            }
        }
    }
}
