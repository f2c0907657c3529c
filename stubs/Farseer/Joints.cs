// Stands in for Farseer Physics 2.x's joints (FarseerGames.FarseerPhysics.Dynamics.Joints), which no
// registry serves: own code written from the callers in 002_Framework/src/Phys/CAnchor.cs. Each joint
// holds one body to the world by velocity impulses, solved with the contacts in every step.
using FarseerGames.FarseerPhysics.Mathematics;
using Microsoft.Xna.Framework;

namespace FarseerGames.FarseerPhysics.Dynamics.Joints
{
    public abstract class Joint
    {
        // Share of the position error the joint removes in one step.
        internal const float BiasFactor = 0.2f;

        public bool Enabled = true;
        internal Body body;

        internal virtual void PreStep() { }
        internal abstract void Solve(float dt);
    }

    // Pins a point of the body to a point of the world; the body may still turn about it.
    public class FixedRevoluteJoint : Joint
    {
        Vector2 mLocalAnchor;
        Vector2 mWorldAnchor;

        internal FixedRevoluteJoint(Body body, Vector2 worldAnchor)
        {
            this.body = body;
            mWorldAnchor = worldAnchor;
            mLocalAnchor = VectorMath.Rotate(worldAnchor - body.Position, -body.Rotation);
        }

        public void SetAnchor(Vector2 worldAnchor) { mWorldAnchor = worldAnchor; }

        internal override void Solve(float dt)
        {
            float m = body.InverseMass, i = body.InverseInertia;
            if (m == 0f)
                return;
            Vector2 r = VectorMath.Rotate(mLocalAnchor, body.Rotation);
            Vector2 error = body.Position + r - mWorldAnchor;
            Vector2 dv = -error * (BiasFactor / dt) - (body.LinearVelocity + VectorMath.Cross(body.AngularVelocity, r));
            // The impulse J at r changes the point's velocity by K J.
            float k11 = m + i * r.Y * r.Y, k12 = -i * r.X * r.Y, k22 = m + i * r.X * r.X;
            float det = k11 * k22 - k12 * k12;
            Vector2 impulse = new Vector2(k22 * dv.X - k12 * dv.Y, k11 * dv.Y - k12 * dv.X) / det;
            body.LinearVelocity += impulse * m;
            body.AngularVelocity += VectorMath.Cross(r, impulse) * i;
        }
    }

    // Turns the body towards TargetAngle with at most MaxImpulse of angular impulse per step.
    public class FixedAngleJoint : Joint
    {
        public float TargetAngle;
        public float MaxImpulse = float.MaxValue;
        float mImpulse;

        internal FixedAngleJoint(Body body)
        {
            this.body = body;
            TargetAngle = body.Rotation;
        }

        internal override void PreStep() { mImpulse = 0f; }

        internal override void Solve(float dt)
        {
            if (body.InverseInertia == 0f)
                return;
            float error = MathHelper.WrapAngle(body.Rotation - TargetAngle);
            float impulse = (-error * (BiasFactor / dt) - body.AngularVelocity) / body.InverseInertia;
            float total = MathHelper.Clamp(mImpulse + impulse, -MaxImpulse, MaxImpulse);
            body.AngularVelocity += (total - mImpulse) * body.InverseInertia;
            mImpulse = total;
        }
    }
}
