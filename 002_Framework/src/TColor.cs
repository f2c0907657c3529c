/*
 * Holds a colour as four floats for red, green, blue and alpha, and converts it to and from XNA
 * Color and bytes. Constructors that take no alpha set it to 1. No constructor or setter limits
 * the channels; only multiplication by a scalar clamps its result to 0..1.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Framework
{
	public struct TColor
	{
		//---------------------------------------------------------------------------------------------------------------------
		private float mRed;
		private float mGreen;
		private float mBlue;
		private float mAlpha;

		//---------------------------------------------------------------------------------------------------------------------
		public TColor(float red, float green, float blue)
		{
			mRed = red;
			mGreen = green;
			mBlue = blue;
			mAlpha = 1;
		}

		//---------------------------------------------------------------------------------------------------------------------
		public TColor(float red, float green, float blue, float alpha)
		{
			mRed = red;
			mGreen = green;
			mBlue = blue;
			mAlpha = alpha;
		}

		//---------------------------------------------------------------------------------------------------------------------
		public TColor(TColor other)
		{
			mRed = other.mRed;
			mGreen = other.mGreen;
			mBlue = other.mBlue;
			mAlpha = other.mAlpha;
		}

		//---------------------------------------------------------------------------------------------------------------------
		public TColor(Vector3 other)
		{
			mRed = other.X;
			mGreen = other.Y;
			mBlue = other.Z;
			mAlpha = 1;
		}

		//---------------------------------------------------------------------------------------------------------------------
		public TColor(float val)
		{
			// Builds a grey with full alpha, e.g. 0.5 gives (0.5, 0.5, 0.5, 1).
			mRed = val;
			mGreen = val;
			mBlue = val;
			mAlpha = 1;
		}

		//---------------------------------------------------------------------------------------------------------------------
		public TColor(Microsoft.Xna.Framework.Color xnaColor)
		{
			// ToVector4 maps each byte channel to 0..1, so 255 becomes 1 and 0 stays 0.
			Vector4 _color = xnaColor.ToVector4();
			mRed = _color.X;
			mGreen = _color.Y;
			mBlue = _color.Z;
			mAlpha = _color.W;
		}

		//---------------------------------------------------------------------------------------------------------------------
		private void Clamp()
		{
			// Limits every channel, alpha included, to 0..1; the multiplication operator relies on
			// it.
			mRed = CMathUtils.Clamp(mRed, 0.0f, 1.0f);
			mGreen = CMathUtils.Clamp(mGreen, 0.0f, 1.0f);
			mBlue = CMathUtils.Clamp(mBlue, 0.0f, 1.0f);
			mAlpha = CMathUtils.Clamp(mAlpha, 0.0f, 1.0f);
		}

		//---------------------------------------------------------------------------------------------------------------------
		public float GetRed()		{ return mRed; }
		public float GetGreen()		{ return mGreen; }
		public float GetBlue()		{ return mBlue; }
		public float GetAlpha()		{ return mAlpha; }

		//---------------------------------------------------------------------------------------------------------------------
		public void SetRed(float red)		{ mRed = red; }
		public void SetGreen(float green)	{ mGreen = green; }
		public void SetBlue(float blue)		{ mBlue = blue; }
		public void SetAlpha(float alpha)	{ mAlpha = alpha; }

		//---------------------------------------------------------------------------------------------------------------------
		public byte GetRedAsByte()	{ return (byte)(mRed * 255.0f); }
		public byte GetGreenAsByte(){ return (byte)(mGreen * 255.0f); }
		public byte GetBlueAsByte()	{ return (byte)(mBlue * 255.0f); }
		public byte GetAlphaAsByte(){ return (byte)(mAlpha * 255.0f); }

		//---------------------------------------------------------------------------------------------------------------------
		public Microsoft.Xna.Framework.Color ToXnaColor()
		{
			// The XNA constructor takes the channels as floats in 0..1.
			return new Microsoft.Xna.Framework.Color(mRed, mGreen, mBlue, mAlpha);
		}

		//---------------------------------------------------------------------------------------------------------------------
		public static TColor operator *(TColor source, float scalar)
		{
			// Alpha is scaled along with the colour, then clamped: (0.8, 0.4, 0.2, 1) times 1.5
			// gives (1, 0.6, 0.3, 1).
			TColor _result = new TColor(source.mRed * scalar, source.mGreen * scalar, source.mBlue * scalar, source.mAlpha * scalar);
			_result.Clamp();
			return _result;
		}
	}
}
