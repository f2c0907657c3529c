/*
 * Pins a physics body with two Farseer joints: a fixed revolute joint that holds it to a world
 * point, and a fixed angle joint that holds its rotation. Each joint can be switched off, moved or
 * retargeted on its own. Remove takes both joints out of the simulator and nulls them, so any
 * later call on the anchor does nothing.
 */
using System.Collections.Generic;

using FarseerGames.FarseerPhysics;
using FarseerGames.FarseerPhysics.Dynamics;
using FarseerGames.FarseerPhysics.Dynamics.Joints;
using FarseerGames.FarseerPhysics.Dynamics.Springs;
using FarseerGames.FarseerPhysics.Collisions;
using FarseerGames.FarseerPhysics.Mathematics;
using FarseerGames.FarseerPhysics.Factories;

using FarseerGames.DetailedDebugView;

using Microsoft.Xna.Framework;

namespace Framework.Phys
{
    public class CAnchor
    {
        FixedRevoluteJoint mRevoluteJoint;
        FixedAngleJoint mAngleJoint;

        internal CAnchor(PhysicsSimulator simulator, Body body, Vector2 pos)
        {
            mRevoluteJoint = JointFactory.Instance.CreateFixedRevoluteJoint(simulator, body, pos);
            mAngleJoint = JointFactory.Instance.CreateFixedAngleJoint(simulator, body);

            if (mAngleJoint != null)
            {
                // This caps the impulse the angle joint may apply, which limits how strongly it
                // corrects rotation.
                mAngleJoint.MaxImpulse = 100f;
            }
        }

        internal void Remove(PhysicsSimulator simulator)
        {
            if (mRevoluteJoint != null)
            {
                simulator.Remove(mRevoluteJoint);
                mRevoluteJoint = null;
            }

            if (mAngleJoint != null)
            {
                simulator.Remove(mAngleJoint);
                mAngleJoint = null;
            }
        }

        public void EnableTranslation(bool enable)
        {
            if (mRevoluteJoint != null)
            {
                // The flag is inverted because enabling translation means releasing the joint that
                // pins the position.
                mRevoluteJoint.Enabled = !enable;
            }
        }

        public void EnableRotation(bool enable)
        {
            // Likewise inverted: allowing rotation switches off the joint that holds the angle.
            if (mAngleJoint != null)
                mAngleJoint.Enabled = !enable;
        }

        public void SetPosition(TVector2 pos)
        {
            if (mRevoluteJoint != null)
                mRevoluteJoint.SetAnchor(pos.ToXnaVector2());
        }

        public void SetAngle(TAngle angle)
        {
            // Any nonzero angle becomes 360 minus itself before conversion to radians in [0, 2π).
            // For example, 90° becomes 270°, about 4.712 radians.
            if (mAngleJoint != null)
                mAngleJoint.TargetAngle = angle.GetInvertedClockwise().ToRadians(true);
        }
    }
}
