// Stands in for Farseer Physics 2.x's Body (FarseerGames.FarseerPhysics.Dynamics), which no registry
// serves: own code written from its callers in 002_Framework/src/Phys. A rigid body in the plane, with
// mass, moment of inertia, linear drag (a force -LinearDragCoefficient * velocity) and rotational drag
// (a torque -RotationalDragCoefficient * angular velocity). Angles are radians, counter-clockwise.
using Microsoft.Xna.Framework;

namespace FarseerGames.FarseerPhysics.Dynamics
{
    public class Body
    {
        internal float mass;
        internal float momentOfInertia;

        // A static body never moves and pushes without being pushed.
        public bool IsStatic;
        public bool IgnoreGravity;
        // Only linear drag is modelled; the callers switch the quadratic term off.
        public bool IsQuadraticDragEnabled;
        // Bodies here never go idle; the flag is only kept.
        public bool IsAutoIdle;

        public Vector2 Position;
        public float Rotation;          // wrapped into [0, 2pi); Revolutions counts the wraps
        public int Revolutions;
        public float TotalRotation;     // all turning since creation
        public Vector2 LinearVelocity;
        public float AngularVelocity;
        public float LinearDragCoefficient;
        public float RotationalDragCoefficient;

        // Forces, torques and impulses gathered until the next step, which applies and clears them.
        public Vector2 Force;
        public float Torque;
        public Vector2 impulse;

        // The state before the last step and the drag it applied (public: CBody saves and restores them).
        public Vector2 _previousPosition;
        public Vector2 _previousLinearVelocity;
        public float _previousAngularVelocity;
        public Vector2 _linearDrag;
        public float _rotationalDrag;

        internal Body(float mass, float momentOfInertia)
        {
            this.mass = mass;
            this.momentOfInertia = momentOfInertia;
        }

        internal float InverseMass { get { return IsStatic ? 0f : 1f / mass; } }
        internal float InverseInertia { get { return IsStatic ? 0f : 1f / momentOfInertia; } }

        public void ApplyForce(Vector2 force) { Force += force; }
        public void ApplyImpulse(Vector2 impulse) { this.impulse += impulse; }
        public void ApplyTorque(float torque) { Torque += torque; }
        public void ApplyAngularImpulse(float impulse) { AngularVelocity += impulse * InverseInertia; }

        // Turns gathered forces, impulses, drag and gravity into velocity, then clears them.
        internal void IntegrateVelocity(Vector2 gravity, float dt)
        {
            _previousPosition = Position;
            _previousLinearVelocity = LinearVelocity;
            _previousAngularVelocity = AngularVelocity;
            if (!IsStatic)
            {
                LinearVelocity += impulse / mass;
                _linearDrag = -LinearDragCoefficient * LinearVelocity;
                _rotationalDrag = -RotationalDragCoefficient * AngularVelocity;
                LinearVelocity += ((Force + _linearDrag) / mass + (IgnoreGravity ? Vector2.Zero : gravity)) * dt;
                AngularVelocity += (Torque + _rotationalDrag) / momentOfInertia * dt;
            }
            Force = Vector2.Zero;
            impulse = Vector2.Zero;
            Torque = 0f;
        }

        internal void IntegratePosition(float dt)
        {
            if (IsStatic)
                return;
            Position += LinearVelocity * dt;
            float turn = AngularVelocity * dt;
            TotalRotation += turn;
            Rotation += turn;
            while (Rotation >= MathHelper.TwoPi) { Rotation -= MathHelper.TwoPi; Revolutions++; }
            while (Rotation < 0f) { Rotation += MathHelper.TwoPi; Revolutions--; }
        }
    }
}
