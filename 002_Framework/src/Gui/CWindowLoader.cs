/*
 * Builds a window tree from an XML layout by handling each Window element in document order, with
 * the Type attribute selecting the builder. Unknown types go to callbacks in the window creator.
 * The first window created becomes the root and later ones are added as its direct children,
 * regardless of XML nesting. Spinners attach to a named button instead, and a Dialog replaces the
 * root. A running render order advances after every element. Plain and custom windows reset that
 * order from their RenderOrder attribute. Callers construct the loader, call Read, then take the
 * root from GetLoadedWindow.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using Framework.Gfx;

namespace Framework.Gui
{
	internal class CWindowLoader : CXmlFile
	{
		internal CWindowLoader(string fileName, CWindowCreator creator, CScene scene) : base(fileName)
		{
			mParent = null;
			mCreator = creator;
			mScene = scene;
			mRenderOrder = 0;
		}

		/// <summary>
		/// Every widget in a layout uses the element name Window, matched case-insensitively, and
		/// is told apart by its Type attribute.
		/// </summary>
		internal void Read()
		{
			Read("Window");
		}

		internal CWindow GetLoadedWindow()
		{
			// Returns null when no element produced a root, for example when every custom type was
			// unregistered.
			return mParent;
		}

		protected override void OnReadNode()
		{
			string windowType = GetStringAttrib("Type");
			// A missing or empty Type builds a plain window. The other type names are compared
			// case-insensitively.
			if (string.IsNullOrEmpty(windowType))
				OnReadWindowNode();
			else if (string.Compare(windowType, "Button", true) == 0)
				OnReadButtonNode();
			else if (string.Compare(windowType, "Label", true) == 0)
				OnReadLabelNode();
			else if (string.Compare(windowType, "Spinner", true) == 0)
				OnReadSpinnerNode();
			else if (string.Compare(windowType, "ProgressBar", true) == 0)
				OnReadProgressBarNode();
			else if (string.Compare(windowType, "Dialog", true) == 0)
				OnReadDialogNode();
			else
				OnReadCustomWindowNode(windowType);
			
			// The counter advances even when an element created nothing. For example, a root with
			// RenderOrder 5 followed by a button and a label gives orders 5, 6 and 7.
			++mRenderOrder;
		}

		private void OnReadWindowNode()
		{
			Rectangle rect = new Rectangle();
			string name = GetStringAttrib("Name");
			rect.X = GetIntAttrib("X");
			rect.Y = GetIntAttrib("Y");
			rect.Width = GetIntAttrib("Width");
			rect.Height = GetIntAttrib("Height");
			string bgndTexture = GetStringAttrib("BackgroundTexture");
			bool closeOnAccept = GetBoolAttrib("CloseOnAccept", false);
			bool closeOnCancel = GetBoolAttrib("CloseOnCancel", false);
			// The RenderOrder attribute is required here, because GetIntAttrib has no default, and
			// it restarts the counter for the elements that follow.
			mRenderOrder = GetIntAttrib("RenderOrder");

			CWindow wnd = new CWindow(name, rect, mScene, mRenderOrder, true);
			wnd.SetBackground(bgndTexture);
			wnd.SetCloseOnAccept(closeOnAccept);
			wnd.SetCloseOnCancel(closeOnCancel);

			if (mParent == null)
				mParent = wnd;
			else
				mParent.AddChild(wnd);
		}

		private void OnReadButtonNode()
		{
			CButton.TParams param = new CButton.TParams();
			param.mWindowName = GetStringAttrib("Name");
			param.mRect.X = GetIntAttrib("X");
			param.mRect.Y = GetIntAttrib("Y");
			param.mRect.Width = GetIntAttrib("Width");
			param.mRect.Height = GetIntAttrib("Height");
			param.mBackgroundTextureName = GetStringAttrib("BackgroundTexture");
			param.mSelectedBackgroundTextureName = GetStringAttrib("SelectedBackgroundTexture");
			param.mFontName = GetStringAttrib("Font");
			param.mTextLabel = GetStringAttrib("Text");
			// Buttons center their text unless told otherwise, whereas labels default to
			// left-aligned text.
			param.mCenterText = GetBoolAttrib("CenterText", true);
			param.mScene = mScene;
			param.mRenderOrder = mRenderOrder;
			// Color and SelectedColor must both be present, because GetColorAttrib splits the raw
			// attribute value.
			param.mColor = GetColorAttrib("Color");
			param.mSelectedColor = GetColorAttrib("SelectedColor");
			CButton button = new CButton(param);

			if (mParent == null)
				mParent = button;
			else
				mParent.AddChild(button);	
		}

		private void OnReadLabelNode()
		{
			CLabel.TParams param = new CLabel.TParams();
			param.mWindowName = GetStringAttrib("Name");
			param.mRect.X = GetIntAttrib("X");
			param.mRect.Y = GetIntAttrib("Y");
			param.mRect.Width = GetIntAttrib("Width");
			param.mRect.Height = GetIntAttrib("Height");
			param.mBackgroundTextureName = GetStringAttrib("BackgroundTexture");
			param.mFontName = GetStringAttrib("Font");
			// A missing Text gives an empty builder, since StringBuilder treats a null string as
			// empty.
			param.mTextLabel = new StringBuilder(GetStringAttrib("Text"));
			param.mCenterText = GetBoolAttrib("CenterText", false);
			param.mBorder = GetBoolAttrib("Border", false);
			param.mColor = GetColorAttrib("Color");
			param.mScene = mScene;
			param.mRenderOrder = mRenderOrder;
			CLabel lbl = new CLabel(param);
			
			if (mParent == null)
				mParent = lbl;
			else
				mParent.AddChild(lbl);	
		}

        private void OnReadCustomWindowNode(string windowType)
        {
			// With no registered callback the element is skipped, though the render order still
			// advances.
			CWindowCreator.CreationCallback callback = mCreator.GetCallback(windowType);
			if (callback != null)
			{
				Rectangle rect = new Rectangle();
				string name = GetStringAttrib("Name");
				rect.X = GetIntAttrib("X");
				rect.Y = GetIntAttrib("Y");
				rect.Width = GetIntAttrib("Width");
				rect.Height = GetIntAttrib("Height");
				string bgndTexture = GetStringAttrib("BackgroundTexture");
				bool closeOnAccept = GetBoolAttrib("CloseOnAccept", false);
				bool closeOnCancel = GetBoolAttrib("CloseOnCancel", false);
				mRenderOrder = GetIntAttrib("RenderOrder");

				// The callback gets the unscaled rectangle. Background and close flags are applied
				// by the loader afterwards, so factories need not read them.
				CWindow wnd = callback(name, rect, mRenderOrder);
				if (wnd != null)
				{
					wnd.SetBackground(bgndTexture);
					wnd.SetCloseOnAccept(closeOnAccept);
					wnd.SetCloseOnCancel(closeOnCancel);

					if (mParent == null)
						mParent = wnd;
					else
						mParent.AddChild(wnd);
				}
			}
        }

		private void OnReadSpinnerNode()
		{
			CSpinner.TParams param = new CSpinner.TParams();
			param.mWindowName = GetStringAttrib("Name");
			string parentButtonName = GetStringAttrib("ParentButton");
			param.mRect.X = 0;
			param.mRect.Y = 0;
			param.mRect.Width = GetIntAttrib("Width");
			param.mRect.Height = GetIntAttrib("Height");

			// The parent button is looked up among the root's children, so it must appear earlier
			// in the file. The X and Y values from the XML are not used.
			CButton parentButton = mParent == null ? null : mParent.GetChild(parentButtonName) as CButton;

			if (parentButton != null)
			{
				// The spinner sits one pixel right of the button, with its top aligned to the
				// button's top. For example, a button at X 100 with width 200 has Right 300, so
				// the spinner starts at 301.
				param.mRect.X = parentButton.GetParams().mRect.Right + 1;
				param.mRect.Y = parentButton.GetParams().mRect.Top;
			}

			param.mBackgroundTextureName = GetStringAttrib("BackgroundTexture");
			param.mFontName = GetStringAttrib("Font");
			param.mTextLabels = GetStringListAttrib("Texts");
			param.mScene = mScene;
			param.mDefaultValue = GetIntAttrib("DefaultValue");
			param.mRenderOrder = mRenderOrder;
			// Without a parent button the color keeps the struct's default value.
			if (parentButton != null)
				param.mColor = parentButton.GetParams().mColor;
			CWindowManager.ScaleWindowSize(ref param.mRect);

			CSpinner spinner = new CSpinner(param);

			// A spinner whose parent button is not found is built but attached to nothing.
			if (parentButton != null)
				parentButton.AddChild(spinner);
		}

		private void OnReadProgressBarNode()
		{
			CProgressBar.TParams param = new CProgressBar.TParams();
			param.mWindowName = GetStringAttrib("Name");
			param.mRect.X = GetIntAttrib("X");
			param.mRect.Y = GetIntAttrib("Y");
			param.mRect.Width = GetIntAttrib("Width");
			param.mRect.Height = GetIntAttrib("Height");
			param.mEmptyTexture = GetStringAttrib("EmptyTexture");
			param.mFullTexture = GetStringAttrib("FullTexture");
			param.mHorizontal = GetBoolAttrib("Horizontal", true);
			param.mScene = mScene;
			param.mRenderOrder = mRenderOrder;
			CProgressBar pb = new CProgressBar(param);

			if (mParent == null)
				mParent = pb;
			else
				mParent.AddChild(pb);
		}

        private void OnReadDialogNode()
        {
            CDialog.TParams param = new CDialog.TParams();
            param.mWindowName = GetStringAttrib("Name");
            param.mScene = mScene;
            param.mRenderOrder = 0; // always on top
            param.mMessage = GetStringAttrib("Message");
            param.mAnswer1 = GetStringAttrib("Answer1");
            param.mAnswer2 = GetStringAttrib("Answer2");
            param.mAnswer3 = GetStringAttrib("Answer3");
            CDialog dlg = new CDialog(param);
            // The dialog becomes the root outright, so any window built before it drops out of the
            // loader's result.
            mParent = dlg;
        }

		/// <summary>
		/// mParent is the root of the loaded tree, not the parent of the element currently being
		/// read.
		/// </summary>
		CWindow mParent;
		CWindowCreator mCreator;
		CScene mScene;
		int mRenderOrder;
	}
}
