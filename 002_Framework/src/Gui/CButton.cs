/*
 * A focusable text button: a window whose background switches to the selected texture and whose
 * text colour changes while it has the focus. A copy of its parameters, with the rect scaled to
 * screen pixels, drives everything. OnOpen builds a text sprite over that rect, one render order
 * above the background, and ShowSelection refreshes both on each focus or colour change.
 */
using Microsoft.Xna.Framework;
using Framework.Gfx;

namespace Framework.Gui
{
	/// <summary>
	/// A label that takes the focus: while focused it shows its selected colour and background.
	/// </summary>
	public class CButton : CWindow
	{
		public struct TParams
		{
			public string mWindowName;
			public Rectangle mRect;
			public string mBackgroundTextureName;
			public string mSelectedBackgroundTextureName;
			public string mFontName;
			public string mTextLabel;
			public bool mCenterText;
			public CScene mScene;
			public int mRenderOrder;
			public TColor mColor;
			public TColor mSelectedColor;
		}

		/// <summary>
		/// The base scales its own rect, which places the background; mParams.mRect is scaled
		/// separately below and places the text.
		/// </summary>
		public CButton(TParams param) : base(param.mWindowName, param.mRect, param.mScene, param.mRenderOrder, true)
		{
			mParams = param;
			mTextSprite = null;
			mSelected = false;

			// rescale according to resolution, as the loader places spinners from this rect
			CWindowManager.ScaleWindow(ref mParams.mRect);

			// The window is still closed here, so this only records the texture name; the sprite
			// is made when the window opens.
			SetBackground(mParams.mBackgroundTextureName);
			SetCanGetFocus(true);
		}

		public TParams GetParams()
		{
			return mParams;
		}

		protected override void OnOpen()
		{
			// The text sprite exists only between OnOpen and OnClose.
			mTextSprite = GetScene().CreateTextSprite(mParams.mFontName, mParams.mTextLabel, mParams.mCenterText);
			mTextSprite.SetPosition(mParams.mRect.X, mParams.mRect.Y, 0.0f);
			mTextSprite.SetDestWidth(mParams.mRect.Width);
			mTextSprite.SetDestHeight(mParams.mRect.Height);
			mTextSprite.SetRenderOrder(mParams.mRenderOrder + 1);
			ShowSelection();
		}

		protected override void OnClose()
		{
			if (mTextSprite != null)
				GetScene().DestroySprite(ref mTextSprite);
		}

		internal override void SetFocus(bool focus)
		{
			// The button's look changes before base.SetFocus runs the focus callbacks, so they see
			// it already updated.
			mSelected = focus;
			ShowSelection();
			base.SetFocus(focus);
		}

		private void ShowSelection()
		{
			// Without a selected background the button keeps its own.
			bool selectedBackground = mSelected && !string.IsNullOrEmpty(mParams.mSelectedBackgroundTextureName);
			SetBackground(selectedBackground ? mParams.mSelectedBackgroundTextureName : mParams.mBackgroundTextureName);
			if (mTextSprite != null)
				mTextSprite.SetColor(mSelected ? mParams.mSelectedColor : mParams.mColor);
		}

		public void ChangeText(string text)
		{
			// A closed button keeps the text and shows it at its next open.
			mParams.mTextLabel = text;
			if (mTextSprite != null)
				mTextSprite.SetText(text);
		}

		public TColor GetColor()
		{
			return mParams.mColor;
		}

		public void ChangeColor(TColor col)
		{
			mParams.mColor = col;
			ShowSelection();
		}

		public override void Hide(bool hide)
		{
			// The base hides only the background; the text sprite is a separate node.
			base.Hide(hide);
			if (mTextSprite != null)
				mTextSprite.Enable(!hide);
		}

		private TParams mParams;
		private CSprite mTextSprite;
		private bool mSelected;
	}
}
