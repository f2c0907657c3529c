using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx {

	/// <summary>
	/// A greyscale texture read as a grid of heights from 0 (black) to 1 (white), one per texel.
	/// </summary>
	public class CHeightMap {

		int mSizeX;
		int mSizeY;
		float[] mHeights;

		internal CHeightMap(Texture2D texture) {
			mSizeX = texture.Width;
			mSizeY = texture.Height;
			Color[] colors = new Color[mSizeX * mSizeY];
			texture.GetData(colors);
			mHeights = new float[colors.Length];
			for(int i = 0; i < colors.Length; ++i) {
				mHeights[i] = colors[i].R / 255.0f;
			}
		}

		public int GetSizeX() { return mSizeX; }
		public int GetSizeY() { return mSizeY; }

		public float GetPointHeight(int x, int y) {
			return mHeights[x + y * mSizeX];
		}

		/// <summary>
		/// Bilinear between the four samples around (x, y); points outside take the edge.
		/// </summary>
		public float GetInterpolatedPointHeight(float x, float y) {
			x = CMathUtils.Clamp(x, 0.0f, mSizeX - 1);
			y = CMathUtils.Clamp(y, 0.0f, mSizeY - 1);
			int x0 = CMathUtils.Floor(x);
			int y0 = CMathUtils.Floor(y);
			int x1 = CMathUtils.Clamp(x0 + 1, 0, mSizeX - 1);
			int y1 = CMathUtils.Clamp(y0 + 1, 0, mSizeY - 1);
			float fx = x - x0;
			float fy = y - y0;
			float top = CMathUtils.Lerp(GetPointHeight(x0, y0), GetPointHeight(x1, y0), fx);
			float bottom = CMathUtils.Lerp(GetPointHeight(x0, y1), GetPointHeight(x1, y1), fx);
			return CMathUtils.Lerp(top, bottom, fy);
		}
	}

}
