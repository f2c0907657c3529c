using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework
{
	/// <summary>
	/// Structure for representing space angles (yaw, pitch, roll)
	/// </summary>
    public struct TAngle3
    {
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="yaw">angle for turning around the vertical axis</param>
		/// <param name="pitch">angle for "falling" back or forward</param>
		/// <param name="roll">angle for "falling in sides"</param>
		public TAngle3(TAngle yaw, TAngle pitch, TAngle roll)
		{
			mYaw = yaw;
			mPitch = pitch;
			mRoll = roll;
		}

        public TAngle3(float yaw, float pitch, float roll, bool degrees)
        {
            mYaw = new TAngle(yaw, degrees);
            mPitch = new TAngle(pitch, degrees);
            mRoll = new TAngle(roll, degrees);
        }

		/// <summary>
		/// Context sensitive addition
		/// </summary>
		public static TAngle3 operator +(TAngle3 angle1, TAngle3 angle2)
		{
			return new TAngle3(angle1.mYaw + angle2.mYaw, angle1.mPitch + angle2.mPitch, angle1.mRoll + angle2.mRoll);
		}

		/// <summary>
		/// Context sensitive subtraction
		/// </summary>
		public static TAngle3 operator -(TAngle3 angle1, TAngle3 angle2)
		{
			return new TAngle3(angle1.mYaw - angle2.mYaw, angle1.mPitch - angle2.mPitch, angle1.mRoll - angle2.mRoll);
		}
		
		/// <summary>
		/// Angles are read as radians (ToRadians(false)) and passed to XNA as yaw, pitch and roll.
		/// </summary>
		public TVector3 GetLookAtDir()
		{
			float yaw = mYaw.ToRadians(false);
			float pitch = mPitch.ToRadians(false);
			float roll = mRoll.ToRadians(false);
			// Backward is +Z of the rotation, so with zero angles the look direction is (0,0,1).
			return new TVector3(Matrix.CreateFromYawPitchRoll(yaw, pitch, roll).Backward);
		}
		
		public TVector3 GetRightDir()
		{
			float yaw = mYaw.ToRadians(false);
			float pitch = mPitch.ToRadians(false);
			float roll = mRoll.ToRadians(false);
			// Left is -X of the rotation, so with zero angles the right direction is (-1,0,0).
			return new TVector3(Matrix.CreateFromYawPitchRoll(yaw, pitch, roll).Left);
		}

		public TAngle mYaw;
		public TAngle mPitch;
		public TAngle mRoll;
    }
}
