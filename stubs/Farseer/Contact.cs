// Part of the stand-in for Farseer Physics 2.x (FarseerGames.FarseerPhysics.Collisions): a contact and
// its impulse response. Own code written from the callers in 002_Framework/src/Phys.
using FarseerGames.FarseerPhysics.Dynamics;
using FarseerGames.FarseerPhysics.Mathematics;
using Microsoft.Xna.Framework;

namespace FarseerGames.FarseerPhysics.Collisions
{
    // A point where a vertex of one geom lies inside the other: the normal pushes body a out of body
    // b by depth. The impulses gathered over a step's iterations push only, and friction stays
    // within friction times the push.
    public class Contact
    {
        // Penetration left alone, and the share of the rest removed in one step.
        const float Slop = 0.01f;
        const float Correction = 0.8f;

        internal Body a, b;
        internal Vector2 point, normal;
        internal float depth, share, restitution, friction;
        float mNormalMass, mTangentMass, mBounce, mNormalImpulse, mTangentImpulse;

        internal Contact(Geom geomA, Geom geomB, Vector2 point, Vector2 normal, float depth)
        {
            a = geomA.Body;
            b = geomB.Body;
            this.point = point;
            this.normal = normal;
            this.depth = depth;
            restitution = (geomA.RestitutionCoefficient + geomB.RestitutionCoefficient) / 2f;
            friction = (geomA.FrictionCoefficient + geomB.FrictionCoefficient) / 2f;
        }

        Vector2 RelativeVelocity(Vector2 rA, Vector2 rB)
        {
            return a.LinearVelocity + VectorMath.Cross(a.AngularVelocity, rA)
                - b.LinearVelocity - VectorMath.Cross(b.AngularVelocity, rB);
        }

        float Mass(Vector2 rA, Vector2 rB, Vector2 direction)
        {
            float ra = VectorMath.Cross(rA, direction), rb = VectorMath.Cross(rB, direction);
            return 1f / (a.InverseMass + b.InverseMass + a.InverseInertia * ra * ra + b.InverseInertia * rb * rb);
        }

        internal void Prepare()
        {
            Vector2 rA = point - a.Position, rB = point - b.Position;
            mNormalMass = Mass(rA, rB, normal);
            mTangentMass = Mass(rA, rB, new Vector2(-normal.Y, normal.X));
            float approach = Vector2.Dot(RelativeVelocity(rA, rB), normal);
            mBounce = approach < -1f ? -restitution * approach : 0f;
        }

        internal void Solve()
        {
            Vector2 rA = point - a.Position, rB = point - b.Position;
            float pushed = System.Math.Max(mNormalImpulse + mNormalMass * (mBounce - Vector2.Dot(RelativeVelocity(rA, rB), normal)), 0f);
            Apply((pushed - mNormalImpulse) * normal, rA, rB);
            mNormalImpulse = pushed;

            Vector2 tangent = new Vector2(-normal.Y, normal.X);
            float limit = friction * mNormalImpulse;
            float rubbed = MathHelper.Clamp(mTangentImpulse - mTangentMass * Vector2.Dot(RelativeVelocity(rA, rB), tangent), -limit, limit);
            Apply((rubbed - mTangentImpulse) * tangent, rA, rB);
            mTangentImpulse = rubbed;
        }

        void Apply(Vector2 impulse, Vector2 rA, Vector2 rB)
        {
            a.LinearVelocity += impulse * a.InverseMass;
            a.AngularVelocity += VectorMath.Cross(rA, impulse) * a.InverseInertia;
            b.LinearVelocity -= impulse * b.InverseMass;
            b.AngularVelocity -= VectorMath.Cross(rB, impulse) * b.InverseInertia;
        }

        // Moves the bodies apart by most of the depth, split by their inverse masses.
        internal void Separate()
        {
            float inverseMass = a.InverseMass + b.InverseMass;
            if (inverseMass == 0f)
                return;
            Vector2 move = normal * (System.Math.Max(depth - Slop, 0f) * Correction * share / inverseMass);
            a.Position += move * a.InverseMass;
            b.Position -= move * b.InverseMass;
        }
    }
}
