/*
 * Holds one XNA Matrix that starts as identity. It can be rebuilt from a position plus yaw, pitch
 * and roll angles, or replaced directly. It can also be multiplied by another CMatrix and queried
 * for its translation.
 */
namespace Framework
{
	class CMatrix
	{
		////////////////////////////////////////////////////////////////////////////////

		Microsoft.Xna.Framework.Matrix mMat;

		////////////////////////////////////////////////////////////////////////////////
		// internal
		////////////////////////////////////////////////////////////////////////////////
		internal CMatrix()
		{
			mMat = Microsoft.Xna.Framework.Matrix.Identity;
		}

		////////////////////////////////////////////////////////////////////////////////
		
		internal void FromPositionRotation(TVector3 pos, TAngle3 rot)
		{
			float yaw = rot.mYaw.ToRadians();
			float pitch = rot.mPitch.ToRadians();
			float roll = rot.mRoll.ToRadians();
			// XNA uses row vectors, so rotation is applied first and translation second: the
			// object turns about its own origin and then moves to pos.
			mMat = Microsoft.Xna.Framework.Matrix.CreateFromYawPitchRoll(yaw, pitch, roll) *
				   Microsoft.Xna.Framework.Matrix.CreateTranslation(pos.ToXnaVector3());
		}

        ////////////////////////////////////////////////////////////////////////////////
        
		internal void FromXnaMatrix(Microsoft.Xna.Framework.Matrix mat)
        {
            mMat = mat;
        }

        ////////////////////////////////////////////////////////////////////////////////

        internal Microsoft.Xna.Framework.Matrix ToXnaMatrix()
        {
            return mMat;
        }
		
		////////////////////////////////////////////////////////////////////////////////

		internal void Multiply(CMatrix other)
		{
			// Computes this times other, which under XNA's row-vector order applies this transform
			// before the other one.
			mMat *= other.ToXnaMatrix();
		}
		
		////////////////////////////////////////////////////////////////////////////////

		internal TVector3 GetPosition()
		{
			// Translation is the matrix's fourth row, so this returns the position the transform
			// moves the origin to.
			return new TVector3(mMat.Translation);
		}
	}
}
