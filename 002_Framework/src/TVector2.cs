/*
 * A 2-D float vector used for positions on the ground plane and on screen. It converts to and from
 * XNA's Vector2 and lifts into a TVector3, either on the ground (XZ, height zero) or on the XY
 * plane. The operators and methods build new values rather than changing the operands.
 */
using Microsoft.Xna.Framework;

namespace Framework
{
	/// <summary>
	/// A 2-D vector of floats.
	/// </summary>
	public struct TVector2
	{
		//---------------------------------------------------------------------------------------------------------------------
		public float mX;
		public float mY;

		//---------------------------------------------------------------------------------------------------------------------
		public TVector2(float x, float y)
		{
			mX = x;
			mY = y;
		}

		//---------------------------------------------------------------------------------------------------------------------
		public TVector2(Vector2 other)
		{
			mX = other.X;
			mY = other.Y;
		}

		//---------------------------------------------------------------------------------------------------------------------
		public static TVector2 operator -(TVector2 a, TVector2 b)	{ return new TVector2(a.mX - b.mX, a.mY - b.mY); }
		public static TVector2 operator *(TVector2 a, float s)		{ return new TVector2(a.mX * s, a.mY * s); }

		//---------------------------------------------------------------------------------------------------------------------
		public float LengthSq()		{ return mX * mX + mY * mY; }

		//---------------------------------------------------------------------------------------------------------------------
		// t is not clamped, so a t past 1 extrapolates.
		public TVector2 Lerp(TVector2 to, float t)
		{
			// Each axis moves by the same share t of its gap: from (0,0) to (10,20), t = 0.5 gives
			// (5,10) and t = 1.5 gives (15,30).
			return new TVector2(mX + (to.mX - mX) * t, mY + (to.mY - mY) * t);
		}

		//---------------------------------------------------------------------------------------------------------------------
		public Vector2 ToXnaVector2()		{ return new Vector2(mX, mY); }
		/// <summary>
		/// The 2-D Y becomes Z, so a ground point (2,5) becomes (2,0,5), and TVector3.ToVector2XZ
		/// maps it back.
		/// </summary>
		public TVector3 ToVector3XZ()		{ return new TVector3(mX, 0, mY); }
		public TVector3 ToVector3XY()		{ return new TVector3(mX, mY, 0); }
	}
}
