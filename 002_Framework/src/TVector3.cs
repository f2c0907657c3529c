/*
 * A 3-D float vector struct with arithmetic, dot and cross products, normalizing, linear
 * interpolation, and conversions to XNA's Vector2 and Vector3. Ground positions live in the XZ
 * plane, so the XZ projections and GetAngleXZ drop Y, and TVector2.ToVector3XZ restores it with
 * height zero. Operators and most methods return new values; only Normalize and Swap change
 * vectors in place.
 */
using Microsoft.Xna.Framework;

namespace Framework
{
	/// <summary>
	/// A 3-D vector of floats. The XZ plane is the ground: X right, Y up, Z forward.
	/// </summary>
	public struct TVector3
	{
		//---------------------------------------------------------------------------------------------------------------------
		public float mX;
		public float mY;
		public float mZ;

		//---------------------------------------------------------------------------------------------------------------------
		public TVector3(float x, float y, float z)
		{
			mX = x;
			mY = y;
			mZ = z;
		}

		//---------------------------------------------------------------------------------------------------------------------
		public TVector3(Vector3 other)
		{
			mX = other.X;
			mY = other.Y;
			mZ = other.Z;
		}

		//---------------------------------------------------------------------------------------------------------------------
		public static TVector3 operator +(TVector3 a, TVector3 b)	{ return new TVector3(a.mX + b.mX, a.mY + b.mY, a.mZ + b.mZ); }
		public static TVector3 operator -(TVector3 a, TVector3 b)	{ return new TVector3(a.mX - b.mX, a.mY - b.mY, a.mZ - b.mZ); }
		public static TVector3 operator -(TVector3 a)				{ return new TVector3(-a.mX, -a.mY, -a.mZ); }
		public static TVector3 operator *(TVector3 a, float s)		{ return new TVector3(a.mX * s, a.mY * s, a.mZ * s); }
		/// <summary>
		/// Division by zero is not checked, so each component becomes infinity or NaN.
		/// </summary>
		public static TVector3 operator /(TVector3 a, float s)		{ return new TVector3(a.mX / s, a.mY / s, a.mZ / s); }

		//---------------------------------------------------------------------------------------------------------------------
		public float LengthSq()					{ return mX * mX + mY * mY + mZ * mZ; }
		public float Length()					{ return (float)System.Math.Sqrt(LengthSq()); }
		public float Dot(TVector3 other)		{ return mX * other.mX + mY * other.mY + mZ * other.mZ; }
		/// <summary>
		/// The comparison is exact, so a tiny leftover such as 1e-7 counts as non-zero.
		/// </summary>
		public bool IsZero()					{ return mX == 0 && mY == 0 && mZ == 0; }

		//---------------------------------------------------------------------------------------------------------------------
		public TVector3 Cross(TVector3 other)
		{
			// This is the right-handed component formula: (1,0,0) crossed with (0,1,0) gives
			// (0,0,1), and swapping the operands flips the sign.
			return new TVector3(mY * other.mZ - mZ * other.mY, mZ * other.mX - mX * other.mZ, mX * other.mY - mY * other.mX);
		}

		//---------------------------------------------------------------------------------------------------------------------
		public TVector3 Lerp(TVector3 to, float t)
		{
			// Built from the operators, with t unclamped as in TVector2.Lerp: from (0,0,0) to
			// (2,4,6), t = 0.25 gives (0.5,1,1.5).
			return this + (to - this) * t;
		}

		//---------------------------------------------------------------------------------------------------------------------
		// A zero vector stays zero.
		public void Normalize()
		{
			float _length = Length();
			if (_length > 0)
			{
				// Every component is divided by the length computed once, before any of them
				// changes: (3,0,4) has length 5 and becomes (0.6,0,0.8).
				mX /= _length;
				mY /= _length;
				mZ /= _length;
			}
		}

		//---------------------------------------------------------------------------------------------------------------------
		public TVector3 GetNormalized()
		{
			// The struct copy is what gets normalized, so this vector keeps its length.
			TVector3 _result = this;
			_result.Normalize();
			return _result;
		}

		//---------------------------------------------------------------------------------------------------------------------
		// Heading in the XZ plane, the inverse of TAngle.GetDirectionXZ: +Z is 0 degrees, +X is 90.
		public TAngle GetAngleXZ()
		{
			// Atan2 takes X before Z, so (1,0,0) gives pi/2 and (0,0,-1) gives pi. Y is ignored,
			// and the angle is in radians.
			return new TAngle((float)System.Math.Atan2(mX, mZ), false);
		}

		//---------------------------------------------------------------------------------------------------------------------
		public TVector2 ToVector2XZ()		{ return new TVector2(mX, mZ); }
		public Vector2 ToXnaVector2XZ()		{ return new Vector2(mX, mZ); }
		public Vector2 ToXnaVector2XY()		{ return new Vector2(mX, mY); }
		public Vector3 ToXnaVector3()		{ return new Vector3(mX, mY, mZ); }

		//---------------------------------------------------------------------------------------------------------------------
		public static void Swap(ref TVector3 a, ref TVector3 b)
		{
			TVector3 _temp = a;
			a = b;
			b = _temp;
		}
	}
}
