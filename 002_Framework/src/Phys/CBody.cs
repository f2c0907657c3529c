/*
 * Wraps a Farseer body and its collision geoms so game code can treat 2D physics as movement on
 * the 3D ground plane. Positions and velocities map 3D X/Z to physics X/Y with height dropped, and
 * angles are flipped with InvertClockwise on the way in and out. The Apply methods sum forces,
 * impulses and torques into fields. Every Update hands these sums to the body until
 * ClearAppliedForces resets them. Geom collisions are forwarded to an optional callback, and
 * GetState/SetState copy the body's motion fields for saving and restoring.
 */
using FarseerGames.FarseerPhysics;
using FarseerGames.FarseerPhysics.Collisions;
using FarseerGames.FarseerPhysics.Dynamics;
using FarseerGames.FarseerPhysics.Factories;
using FarseerGames.FarseerPhysics.Mathematics;

namespace Framework.Phys
{
	public class CBody
	{
		public delegate void CollisionCallback(TCollisionInfo info);

		public enum EShape
		{
			BOX,
			SPHERE,
			CAR,
		}

		public struct TCollisionInfo
		{
			public bool mStatic;
			public float mVelocityDifference;
		}

		public struct TParams
		{
			public EShape mShape;
			public TVector3 mSize;
			public float mPivotOffset;
			public float mMass;
			public float mLinearDrag;
			public float mAngularDrag;
			public float mRestitution;		// 0..1
			public float mFriction;			// 0..1
		}

		public struct TStateData
		{
			public Microsoft.Xna.Framework.Vector2 mLinearVelocity;
			public Microsoft.Xna.Framework.Vector2 mPreviousLinearVelocity;
			public float mAngularVelocity;
			public float mPreviousAngularVelocity;
			public Microsoft.Xna.Framework.Vector2 mPosition;
			public Microsoft.Xna.Framework.Vector2 mPreviousPosition;
			public float mRotation;
			public int mRevolutions;
			public float mTotalRotation;
			public Microsoft.Xna.Framework.Vector2 mForce;
			public float mTorque;
			public Microsoft.Xna.Framework.Vector2 mImpulse;
			public Microsoft.Xna.Framework.Vector2 mLinearDrag;
			public float mRotationalDrag;
		}

		//--------------------------------------------------------------------------------------------------------------
		private Body mBody;
		private Geom[] mGeoms;
		private float mAngularDrag;
		private CollisionCallback mCollisionCB;
		private Microsoft.Xna.Framework.Vector2 mAppliedForce;
		private Microsoft.Xna.Framework.Vector2 mAppliedImpulse;
		private float mAppliedTorque;
		private float mAppliedAngularImpulse;

		//--------------------------------------------------------------------------------------------------------------
		internal CBody(TParams param, TVector3 position, TAngle rotation, PhysicsSimulator simulator, int collisionGroup)
		{
			// init rotation
			rotation.InvertClockwise();

			// init shape
			switch(param.mShape)
			{
				case EShape.BOX: CreateBox(param, simulator); break;
				case EShape.SPHERE: CreateSphere(param, simulator); break;
				case EShape.CAR: CreateCar(param, simulator); break;
			}

			// init position and parameters
			mBody.Position = position.ToXnaVector2XZ();
			mBody.Rotation = rotation.ToRadians(true);
			mBody.LinearDragCoefficient = param.mLinearDrag;
			// Drag grows linearly with speed, not quadratically.
			mBody.IsQuadraticDragEnabled = false;
			mBody.RotationalDragCoefficient = param.mAngularDrag;

			// Simulator gravity is not applied, and the body is not idled automatically, so it
			// keeps responding every step.
			mBody.IgnoreGravity = true;
			mBody.IsAutoIdle = false;

			for (int _index = 0; _index < mGeoms.Length; _index++)
			{
				mGeoms[_index].RestitutionCoefficient = param.mRestitution;
				mGeoms[_index].FrictionCoefficient = param.mFriction;

				// -- add collision handler
				mGeoms[_index].OnCollision += new CollisionEventHandler(OnCollision);
				mGeoms[_index].CollisionGroup = collisionGroup;
			}

			mAngularDrag = param.mAngularDrag;

			// reset callbacks
			mCollisionCB = null;
		}

		//--------------------------------------------------------------------------------------------------------------
		internal Body GetBody()
		{
			return mBody;
		}

		//--------------------------------------------------------------------------------------------------------------
		public void SetCollisionCallback(CollisionCallback cb)
		{
			mCollisionCB = cb;
		}

		//--------------------------------------------------------------------------------------------------------------
		private void CreateBox(TParams param, PhysicsSimulator simulator)
		{
			// The footprint uses size X as width and size Z as height in the physics plane.
			mBody = BodyFactory.Instance.CreateRectangleBody(simulator, param.mSize.mX, param.mSize.mZ, param.mMass);
			mGeoms = new Geom[1];
			mGeoms[0] = GeomFactory.Instance.CreateRectangleGeom(simulator, mBody, param.mSize.mX, param.mSize.mZ);
		}

		//--------------------------------------------------------------------------------------------------------------
		private void CreateSphere(TParams param, PhysicsSimulator simulator)
		{
			// Size X is the radius, and the circle geom is built from 20 edges.
			mBody = BodyFactory.Instance.CreateCircleBody(simulator, param.mSize.mX, param.mMass);
			mGeoms = new Geom[1];
			mGeoms[0] = GeomFactory.Instance.CreateCircleGeom(simulator, mBody, param.mSize.mX, 20);
		}

		//--------------------------------------------------------------------------------------------------------------
		private void CreateCar(TParams param, PhysicsSimulator simulator)
		{
			mBody = BodyFactory.Instance.CreateRectangleBody(simulator, param.mSize.mX, param.mSize.mZ, param.mMass);
			mGeoms = new Geom[2];

			// Example: size X 2, Z 4 and pivot offset 0 give _width 1 and _length 0.5. The
			// rectangle is 2 by 3.5, centred at -0.25 and covering -2..1.5. The ellipse has radii
			// 1 and 0.5, is centred at 1.5 and covers 1..2. Together they span the full length 4
			// with one rounded end.
			float _width = param.mSize.mX / 2;
			float _length = _width / 2;
			int _vertices = 20;
			mGeoms[0] = GeomFactory.Instance.CreateRectangleGeom(simulator, mBody, param.mSize.mX, param.mSize.mZ-_length, 
				new Microsoft.Xna.Framework.Vector2(0, param.mPivotOffset - _length / 2), 0);
			mGeoms[1] = GeomFactory.Instance.CreateEllipseGeom(simulator, mBody, _width, _length, _vertices,
				new Microsoft.Xna.Framework.Vector2(0, param.mPivotOffset + param.mSize.mZ / 2 - _length), 0);
		}

		//--------------------------------------------------------------------------------------------------------------
		internal void Remove(PhysicsSimulator simulator)
		{
			simulator.Remove(mBody);
			for(int i=0; i<mGeoms.Length; i++)
			{
				// A new delegate for the same method and target compares equal, so this
				// unsubscribes the handler added in the constructor.
				mGeoms[i].OnCollision -= new CollisionEventHandler(OnCollision);
				simulator.Remove(mGeoms[i]);
			}
			mBody = null;
			mGeoms = null;
		}

		//--------------------------------------------------------------------------------------------------------------
		internal void Update(TTime elapsed)
		{
			// The summed values are applied on each call and stay in place until
			// ClearAppliedForces, so they repeat on every Update in between.
			mBody.ApplyForce(mAppliedForce);
			mBody.ApplyImpulse(mAppliedImpulse);
			mBody.ApplyTorque(mAppliedTorque);
			mBody.ApplyAngularImpulse(mAppliedAngularImpulse);
		}

		//--------------------------------------------------------------------------------------------------------------
		public TVector3 GetPosition()
		{
			// Physics Y becomes 3D Z, and the returned height is always 0.
			return new TVector3(mBody.Position.X, 0.0f, mBody.Position.Y);
		}

		//--------------------------------------------------------------------------------------------------------------
		public TAngle3 GetRotation()
		{
			TAngle _angle = new TAngle(mBody.Rotation, false);
			_angle.InvertClockwise();
			// Only the first component of the result carries the rotation; the other two are zero.
			return new TAngle3(_angle, TAngle.Zero(), TAngle.Zero());
		}

		//--------------------------------------------------------------------------------------------------------------
		public void SetLinearDrag(float drag)
		{
			mBody.LinearDragCoefficient = drag;
		}

		//--------------------------------------------------------------------------------------------------------------
		public void SetAngularDrag(float drag)
		{
			mAngularDrag = drag;
			mBody.RotationalDragCoefficient = drag;
		}

		//--------------------------------------------------------------------------------------------------------------
		public float GetAngularDrag()
		{
			return mAngularDrag;
		}

		//--------------------------------------------------------------------------------------------------------------
		internal void ClearAppliedForces()
		{
			mAppliedForce = new Microsoft.Xna.Framework.Vector2();
			mAppliedImpulse = new Microsoft.Xna.Framework.Vector2();
			mAppliedTorque = 0.0f;
			mAppliedAngularImpulse = 0.0f;
		}

		//--------------------------------------------------------------------------------------------------------------
		public void ApplyForce(TVector3 force)
		{
			// Force is summed rather than applied at once, and its Y component is dropped by the
			// XZ conversion.
			mAppliedForce += force.ToXnaVector2XZ();
		}
		public void ApplyImpulse(TVector3 force)
		{
			mAppliedImpulse += force.ToXnaVector2XZ();
		}

		//--------------------------------------------------------------------------------------------------------------
		public void SnapPosition(TVector3 targetPos, TTime elapsed)
		{
			// Nothing happens for a non-positive elapsed time or a zero gap. Otherwise it finds
			// the velocity that would close the gap within elapsed, subtracts the current velocity
			// and divides the change by CEngine.GetLoopCount(). Example: a gap of 1 in X over 0.5
			// s needs velocity 2; with current velocity 0.5 and loop count 3 the impulse is 0.5.
			TVector3 invalidate = targetPos - GetPosition();
			if (elapsed.IsPositive() && !invalidate.IsZero())
			{
				TVector3 invalidateForce = invalidate / elapsed.ToFloatSeconds();
				ApplyImpulse((invalidateForce - GetLinearVelocityVector()) / CEngine.GetLoopCount());
			}
		}

		//--------------------------------------------------------------------------------------------------------------
		public void ApplyTorque(TVector3 torque)
		{
			// Only the X component of the vector is used as the planar torque.
			mAppliedTorque += torque.mX;
		}
		public void ApplyAngularImpulse(float impulse)
		{
			mAppliedAngularImpulse += impulse;
		}

		//--------------------------------------------------------------------------------------------------------------
		public void SnapRotation(TAngle targetAngle, TTime elapsed)
		{
			TAngle _angle = new TAngle(mBody.Rotation, false);
			_angle.InvertClockwise();

			// Takes the shortest way around to the target. It then asks for the angular velocity
			// that covers that angle within elapsed, minus the current angular velocity.
			TAngle _invalidate = TAngle.GetShortestDistance(_angle, targetAngle);
			if (elapsed.IsPositive() && !_invalidate.IsZero())
			{
				TAngle _invalidateTorque = _invalidate.GetScaled(1.0f / elapsed.ToFloatSeconds());
				ApplyAngularImpulse(_invalidateTorque.ToRadians() - GetAngularVelocity().ToRadians());
			}
		}

		//--------------------------------------------------------------------------------------------------------------
		public TVector3 GetLinearVelocityVector()
		{
			return new TVector3(mBody.LinearVelocity.X, 0.0f, mBody.LinearVelocity.Y);
		}
		public float GetLinearVelocity()
		{
			// Speed in the ground plane, never negative.
			return GetLinearVelocityVector().Length();
		}

		//--------------------------------------------------------------------------------------------------------------
		public TAngle GetAngularVelocity()
		{
			return new TAngle(mBody.AngularVelocity, false);
		}

		//--------------------------------------------------------------------------------------------------------------
		private bool OnCollision(Geom geometry1, Geom geometry2, ContactList contactList)
		{
			if (mCollisionCB != null)
			{
				TCollisionInfo _info = new TCollisionInfo();
				// mStatic is set if either body is static. The velocity difference is the distance
				// between the two velocity vectors, e.g. (3,0) against (0,4) gives 5.
				_info.mStatic = geometry1.Body.IsStatic || geometry2.Body.IsStatic;
				_info.mVelocityDifference = Microsoft.Xna.Framework.Vector2.Distance(geometry1.Body.LinearVelocity, geometry2.Body.LinearVelocity);
				mCollisionCB.Invoke(_info);
			}
			// Returning true lets Farseer keep the contact and resolve it.
			return true;
		}

		//-------------------------------------------------------------------------------------------------------------- 
		public TStateData GetState()
		{
			TStateData _data;
			// Captures current and previous values, internal fields included, so SetState can
			// restore each of these fields to the captured values.
			_data.mLinearVelocity = mBody.LinearVelocity;
			_data.mPreviousLinearVelocity = mBody._previousLinearVelocity;
			_data.mAngularVelocity = mBody.AngularVelocity;
			_data.mPreviousAngularVelocity = mBody._previousAngularVelocity;
			_data.mPosition = mBody.Position;
			_data.mPreviousPosition = mBody._previousPosition;
			_data.mRotation = mBody.Rotation;
			_data.mRevolutions = mBody.Revolutions;
			_data.mTotalRotation = mBody.TotalRotation;
			_data.mForce = mBody.Force;
			_data.mTorque = mBody.Torque;
			_data.mImpulse = mBody.impulse;
			_data.mLinearDrag = mBody._linearDrag;
			_data.mRotationalDrag = mBody._rotationalDrag;
			return _data;
		}

		//-------------------------------------------------------------------------------------------------------------- 
		public void SetState(TStateData data)
		{
			mBody.LinearVelocity = data.mLinearVelocity;
			mBody._previousLinearVelocity = data.mPreviousLinearVelocity;
			mBody.AngularVelocity = data.mAngularVelocity;
			mBody._previousAngularVelocity = data.mPreviousAngularVelocity;
			mBody.Position = data.mPosition;
			mBody._previousPosition = data.mPreviousPosition;
			mBody.Rotation = data.mRotation;
			mBody.Revolutions = data.mRevolutions;
			mBody.TotalRotation = data.mTotalRotation;
			mBody.Force = data.mForce;
			mBody.Torque = data.mTorque;
			mBody.impulse = data.mImpulse;
			mBody._linearDrag = data.mLinearDrag;
			mBody._rotationalDrag = data.mRotationalDrag;
		}

		//-------------------------------------------------------------------------------------------------------------- 
		public void Teleport(TVector3 position, TAngle rotation, TVector3 linearVelocity, TAngle angularVelocity)
		{
			mBody.Position = position.ToXnaVector2XZ();
			// The angle is flipped as in the constructor before conversion to radians.
			mBody.Rotation = rotation.GetInvertedClockwise().ToRadians();
			mBody.LinearVelocity = linearVelocity.ToXnaVector2XZ();
			mBody.AngularVelocity = angularVelocity.ToRadians(false);
		}
	}
}
