/*
 * Shows progress as a window whose background is the empty texture, with a full-texture sprite
 * drawn over it and cut to the completed fraction. The sprite exists only between OnOpen and
 * OnClose; SetPercentComplete before opening just stores the value, and OnOpen applies it. Only
 * horizontal bars change width.
 */
using Microsoft.Xna.Framework;
using Framework.Gfx;

namespace Framework.Gui
{
	public class CProgressBar : CWindow
	{
		////////////////////////////////////////////////////////////////////////////////
		// public
		////////////////////////////////////////////////////////////////////////////////
		public struct TParams
		{
			public string mWindowName;
			public Rectangle mRect;
			public string mEmptyTexture;
			public string mFullTexture;
			public bool mHorizontal;
			public CScene mScene;
			public int mRenderOrder;
		};

		private TParams mParams;
		CSprite mSprite;
		float mPercent;
		int mSourceWidth;

		////////////////////////////////////////////////////////////////////////////////

		public CProgressBar(TParams param) :
			base(param.mWindowName, param.mRect, param.mScene, param.mRenderOrder, true)
		{
			mParams = param;
			mSprite = null;
			mPercent = 0;
			// Captured before scaling so that sampling of the texture uses the unscaled width
			// while the drawn width uses the scaled rect.
			mSourceWidth = mParams.mRect.Width;

			// Scales only this copy of the params; the base window was given the rect before this
			// scaling.
			CWindowManager.ScaleWindow(ref mParams.mRect);

			// Setup window
			SetBackground(mParams.mEmptyTexture);
			SetCanGetFocus(false);
		}

		////////////////////////////////////////////////////////////////////////////////
		// protected
		////////////////////////////////////////////////////////////////////////////////
		protected override void OnOpen()
		{
			// Sprite
			mSprite = GetScene().CreateSprite(mParams.mFullTexture);
			mSprite.SetPosition(mParams.mRect.X, mParams.mRect.Y, 0);
			AdjustSpriteWidth();
			mSprite.SetDestHeight(mParams.mRect.Height);
			// One above the window's order, so the fill draws over the empty background.
			mSprite.SetRenderOrder(mParams.mRenderOrder + 1);

			// Background
			SetBackground(mParams.mEmptyTexture);
		}

		////////////////////////////////////////////////////////////////////////////////

		protected override void OnClose()
		{
			if (null != mSprite)
			{
				GetScene().DestroySprite(ref mSprite);
			}
			// Resets progress, so a reopened bar starts empty.
			mPercent = 0;
		}

		////////////////////////////////////////////////////////////////////////////////

		protected override void OnUpdate(TTime elapsed)
		{
		}

		////////////////////////////////////////////////////////////////////////////////

		public void SetPercentComplete(float percent)
		{
			mPercent = CMathUtils.Clamp(percent, 0, 1);
			AdjustSpriteWidth();
		}

		////////////////////////////////////////////////////////////////////////////////

		private void AdjustSpriteWidth()
		{
			if ((mParams.mHorizontal) && (null != mSprite))
			{
				// Floor then clamp to at least 1 pixel, so 0% still gives a valid size; with a
				// source width of 200 and a percent of 0.256, this gives floor(51.2) = 51.
				int newWidth = CMathUtils.Clamp(CMathUtils.Floor(mSourceWidth * mPercent), 1, 50000);
				mSprite.SetSourceWidth(newWidth);
				newWidth = CMathUtils.Clamp(CMathUtils.Floor(mParams.mRect.Width * mPercent), 1, 50000);
				mSprite.SetDestWidth(newWidth);
			}
		}

		////////////////////////////////////////////////////////////////////////////////

		public override void Hide(bool hide)
		{
			base.Hide(hide);
			if (null != mSprite)
			{
				// The sprite is separate from the window background, so it has to be hidden too.
				mSprite.Enable(!hide);
			}
		}
	}
}
