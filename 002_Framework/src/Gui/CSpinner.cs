/*
 * Provides a focusable GUI control that cycles through a fixed list of text labels. The value is
 * an index into that list, kept inside a min/max window. The text sprite showing the current label
 * exists only between OnOpen and OnClose. Left and right navigation update that sprite and fire
 * the optional callback, while SetValue updates the text without firing it. Accept behaves like
 * moving right.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

using Framework.Gfx;

namespace Framework.Gui
{
    public class CSpinner : CWindow
    {
        /// <summary>
        /// Receives the new label index.
        /// </summary>
        public delegate void ChangeValueCallback(int value);

        public struct TParams
        {
            public string mWindowName;
            public Rectangle mRect;
            public string mBackgroundTextureName;

            public string mFontName;
            public String[] mTextLabels;

            public CScene mScene;

            public int mDefaultValue;
            public int mRenderOrder;

            public TColor mColor;
        }

        TParams mParams;
        CSprite mTextSprite;
        int mValue;
        int mMinValue;
        int mMaxValue;
        ChangeValueCallback mCallback;

        public CSpinner(TParams param)
            : base(param.mWindowName, param.mRect, param.mScene, param.mRenderOrder, false)
        {
            mParams = param;
            mTextSprite = null;

            mMinValue = 0;
            // By default the window covers every label, from index 0 up to the last one.
            mMaxValue = param.mTextLabels.Length - 1;

            mValue = CMathUtils.Clamp(param.mDefaultValue, 0, mMaxValue);

            mCallback = null;

            SetBackground(mParams.mBackgroundTextureName);

            SetCanGetFocus(true);
        }

        public void SetChangeValueCallback(ChangeValueCallback cb)
        {
            mCallback = cb;
        }

        protected override void OnOpen()
        {
            // OnSelectLeft and OnSelectRight call SetText on this sprite without a null check, so
            // they expect the window to be open.
            mTextSprite = GetScene().CreateTextSprite(
                mParams.mFontName, mParams.mTextLabels[mValue], true);

            mTextSprite.SetPosition(mParams.mRect.X, mParams.mRect.Y, 0);

            mTextSprite.SetDestWidth(mParams.mRect.Width);
            mTextSprite.SetDestHeight(mParams.mRect.Height);
            mTextSprite.SetRenderOrder(mParams.mRenderOrder + 1);
            mTextSprite.SetColor(mParams.mColor);

            SetBackground(mParams.mBackgroundTextureName);

            // Reports the starting value as soon as the control opens.
            if (mCallback != null)
            {
                mCallback(mValue);
            }
        }

        protected override void OnClose()
        {
            if (mTextSprite != null)
            {
                GetScene().DestroySprite(ref mTextSprite);
            }
        }

        protected override void OnUpdate(TTime elapsed)
        {
        }

        public override void OnAccept()
        {
            base.OnAccept();

            OnSelectRight();
        }

        public override void OnCancel()
        {
            base.OnCancel();
        }

        public override void OnSelectLeft()
        {
            base.OnSelectLeft();

            // Stepping below the minimum wraps to the maximum. For example, with a range of 0..3,
            // value 0 becomes 3. When min equals max, val equals mValue, so no text change or
            // callback happens.
            int val = mValue > mMinValue ? mValue - 1 : mMaxValue;
            if (val != mValue)
            {
                mValue = val;
                mTextSprite.SetText(mParams.mTextLabels[mValue]);

                if (mCallback != null)
                {
                    mCallback(mValue);
                }
            }
        }

        public override void OnSelectRight()
        {
            base.OnSelectRight();

            // The modulo wraps past the maximum to 0, and the clamp then lifts the result to the
            // minimum. For example, with max 3 and min 2, value 3 gives 4 % 4 = 0, which is
            // clamped to 2.
            int val = (mValue + 1) % (mMaxValue + 1);
            val = CMathUtils.Clamp(val, mMinValue, mMaxValue);
            if (val != mValue)
            {
                mValue = val;
                mTextSprite.SetText(mParams.mTextLabels[mValue]);

                if (mCallback != null)
                {
                    mCallback(mValue);
                }
            }
        }

        public int GetValue()
        {
            return mValue;
        }

        public string GetValueLabel()
        {
            return mParams.mTextLabels[mValue];
        }

        public void SetMinValue(int val)
        {
            // The minimum is clamped against the whole label list, not against mMaxValue. The
            // current value is then re-clamped into the new window.
            mMinValue = CMathUtils.Clamp(val, 0, mParams.mTextLabels.Length - 1);
            mValue = CMathUtils.Clamp(mValue, mMinValue, mMaxValue);
        }

        public void SetMaxValue(int maxValue)
        {
            mMaxValue = CMathUtils.Clamp(maxValue, 0, mParams.mTextLabels.Length - 1);
            mValue = CMathUtils.Clamp(mValue, mMinValue, mMaxValue);
        }

        public void SetValue(int value)
        {
            // Fires no callback. The text updates only while the sprite exists, and OnOpen shows
            // the stored value later.
            mValue = CMathUtils.Clamp(value, mMinValue, mMaxValue);

            if (mTextSprite != null)
            {
                mTextSprite.SetText(mParams.mTextLabels[mValue]);
            }
        }

        public void SetValue(string label)
        {
            // Selects the first matching label. If nothing matches, the value stays unchanged.
            for (int i = 0; i < mParams.mTextLabels.Length; i++)
            {
                if (mParams.mTextLabels[i] == label)
                {
                    SetValue(i);
                    break;
                }
            }
        }

        public override void Hide(bool hide)
        {
            base.Hide(hide);

            if (mTextSprite != null)
            {
                mTextSprite.Enable(!hide);
            }
        }
    }
}
