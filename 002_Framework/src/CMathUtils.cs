/*
 * Float and int helpers over System.Math, with rounding to int, angle and speed unit conversions,
 * and a bounding box that grows to take in points. Sin and Cos take radians; Asin and Acos give
 * their results as TAngle.
 */
using Microsoft.Xna.Framework;

namespace Framework
{
	/// <summary>
	/// Math helpers over floats; angles given to Sin and Cos are in radians.
	/// </summary>
	public static class CMathUtils
	{
		//---------------------------------------------------------------------------------------------------------------------
		private const float EPSILON = 0.0001f;

		//---------------------------------------------------------------------------------------------------------------------
		public static float Clamp(float value, float min, float max)	{ return value < min ? min : (value > max ? max : value); }
		/// <summary>
		/// The min test comes first, so when min exceeds max the result is min: Clamp(5, 10, 3)
		/// gives 10.
		/// </summary>
		public static int Clamp(int value, int min, int max)			{ return value < min ? min : (value > max ? max : value); }

		//---------------------------------------------------------------------------------------------------------------------
		public static int Round(float value)		{ return (int)System.Math.Round(value); }
		/// <summary>
		/// Rounds toward negative infinity, so Floor(-0.5) is -1, not 0; grid cells left of a
		/// minimum therefore get negative numbers.
		/// </summary>
		public static int Floor(float value)		{ return (int)System.Math.Floor(value); }
		public static int Ceiling(float value)		{ return (int)System.Math.Ceiling(value); }

		//---------------------------------------------------------------------------------------------------------------------
		public static float Lerp(float from, float to, float t)		{ return from + (to - from) * t; }
		public static float Abs(float value)						{ return System.Math.Abs(value); }
		public static int Abs(int value)							{ return System.Math.Abs(value); }
		public static float Min(float a, float b)					{ return System.Math.Min(a, b); }
		public static float Max(float a, float b)					{ return System.Math.Max(a, b); }
		public static int Max(int a, int b)							{ return System.Math.Max(a, b); }
		public static float Sign(float value)						{ return System.Math.Sign(value); }
		/// <summary>
		/// The tolerance is absolute, not scaled by size: 1.00005 equals 1.0, but two large floats
		/// one step apart may not.
		/// </summary>
		public static bool FloatEquals(float a, float b)			{ return System.Math.Abs(a - b) < EPSILON; }

		//---------------------------------------------------------------------------------------------------------------------
		public static float Sin(float radians)		{ return (float)System.Math.Sin(radians); }
		public static float Cos(float radians)		{ return (float)System.Math.Cos(radians); }
		/// <summary>
		/// System.Math.Asin gives NaN for values outside -1 to 1, so callers pass a normalized
		/// component.
		/// </summary>
		public static TAngle Asin(float value)		{ return new TAngle((float)System.Math.Asin(value), false); }
		public static TAngle Acos(float value)		{ return new TAngle((float)System.Math.Acos(value), false); }
		public static float Deg2Rad(float degrees)	{ return degrees * (float)System.Math.PI / 180.0f; }
		public static float Rad2Deg(float radians)	{ return radians * 180.0f / (float)System.Math.PI; }
		public static float TwoPi()					{ return 2.0f * (float)System.Math.PI; }
		/// <summary>
		/// Serves as the starting value of a minimum search, which any real coordinate then
		/// replaces.
		/// </summary>
		public static float LargeFloat()			{ return 1.0e30f; }

		//---------------------------------------------------------------------------------------------------------------------
		public static void AddPointToBBox(ref BoundingBox box, Vector3 point)
		{
			// Grows the box componentwise: box (0,0,0)-(1,1,1) with point (2,-1,0) becomes
			// (0,-1,0)-(2,1,1).
			box.Min = Vector3.Min(box.Min, point);
			box.Max = Vector3.Max(box.Max, point);
		}

		//---------------------------------------------------------------------------------------------------------------------
		public static float KMHToMetersPerSecond(float kmh)		{ return kmh / 3.6f; }
		/// <summary>
		/// Round uses System.Math.Round's default round-half-to-even, so 10 m/s gives 36, while an
		/// exact 2.5 km/h gives 2.
		/// </summary>
		public static int MetersPerSecondToKMH(float speed)		{ return Round(speed * 3.6f); }
		/// <summary>
		/// For example, 10 m/s gives 22.37, which rounds to 22.
		/// </summary>
		public static int MetersPerSecondToMPH(float speed)		{ return Round(speed * 2.2369363f); }
	}
}
