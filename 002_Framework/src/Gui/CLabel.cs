/*
 * Shows a text label as a window. A parameter struct supplies geometry, font, text and color. The
 * constructor scales the rectangle and sets the background, while the text sprite only exists
 * between OnOpen and OnClose. Text, color and visibility changes are stored in the parameters and
 * pushed to the sprite only when it exists, so changes made while closed appear on the next open.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Framework.Gfx;

namespace Framework.Gui
{
    public class CLabel : CWindow
    {
		public struct TParams
		{
			public string mWindowName;
			public Rectangle mRect;
            public string mBackgroundTextureName;
            public string mFontName;
			public StringBuilder mTextLabel;
			public bool mCenterText;
            public bool mBorder;                
			public TColor mColor;
            public CScene mScene;
			public int mRenderOrder;
		}

        /// <summary>
        /// The base constructor receives the rectangle before scaling; only the copy kept in
        /// mParams is scaled and later used for the sprite.
        /// </summary>
        public CLabel(TParams param) : base(param.mWindowName, param.mRect, param.mScene, param.mRenderOrder, true)
        {
            // The struct is copied, but mTextLabel still refers to the caller's StringBuilder, so
            // the line-break replacement below also changes the caller's builder.
            mParams = param;
            mTextSprite = null;
			
			// rescale according to resolution
			CWindowManager.ScaleWindow(ref mParams.mRect);

            SetBackground(mParams.mBackgroundTextureName);
			SetCanGetFocus(false);

            // turn escaped line breaks into real ones
            if (mParams.mTextLabel != null && mParams.mTextLabel.ToString().Contains("\\n"))
                mParams.mTextLabel.Replace("\\n", "\n");
        }

        protected override void OnOpen()
        {
            // mTextLabel must be non-null here because ToString is called on it. The sprite gets
            // the render order one past the label's own.
            mTextSprite = GetScene().CreateTextSprite(mParams.mFontName, mParams.mTextLabel.ToString(), mParams.mCenterText);
			mTextSprite.SetPosition(mParams.mRect.X, mParams.mRect.Y, 0.0f);
			mTextSprite.SetDestWidth(mParams.mRect.Width);
			mTextSprite.SetDestHeight(mParams.mRect.Height);
			mTextSprite.SetRenderOrder(mParams.mRenderOrder + 1);
            mTextSprite.SetColor(mParams.mColor);
            mTextSprite.SetBorder(mParams.mBorder);
            SetBackground(mParams.mBackgroundTextureName);
        }

        protected override void OnClose()
        {
            base.OnClose();
            // The null check covers a close that runs without a preceding open, and DestroySprite
            // receives the field by reference.
            if (mTextSprite != null)
                GetScene().DestroySprite(ref mTextSprite);
        }
		
		protected override void OnUpdate(TTime elapsed)
		{
		}

		public void ChangeText(string text)
		{
            // Copying the string into a new builder detaches the label from any builder it held
            // before; the StringBuilder overload below instead stores the caller's builder itself.
            mParams.mTextLabel = new StringBuilder(text);
            if (mTextSprite != null)
                mTextSprite.SetText(text);
		}

        public void ChangeText(StringBuilder text)
        {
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
            if (mTextSprite != null)
                mTextSprite.SetColor(col);
        }

        public override void Hide(bool hide)
        {
            // disable rendering the contents
            base.Hide(hide);
            // The base call hides the window itself, while the text sprite is a separate scene
            // object and needs its own enable flag.
            if (mTextSprite != null)
                mTextSprite.Enable(!hide);
        }
		
        private TParams mParams;
        CSprite mTextSprite;
    }
}
