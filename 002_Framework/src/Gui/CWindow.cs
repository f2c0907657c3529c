using Microsoft.Xna.Framework;
using Framework.Input;
using Framework.Gfx;

namespace Framework.Gui
{
	/// <summary>
	/// A rectangle of the screen with a background and child windows. Opening a window opens its
	/// children that are not hidden and gives the focus to the first child that can take it; Up and
	/// Down move the focus among the children, Left, Right, Accept and Cancel go to the focused
	/// child before the window acts on them itself.
	/// </summary>
	public class CWindow
	{
		public enum EState
		{
			CLOSED,
			OPEN,
		}

		public delegate void Callback();

		public CWindow(string name, Rectangle rect, CScene scene, int renderOrder, bool scaleRect)
		{
			mName = name;
			mRect = rect;
			// Layout coordinates become screen pixels; a rect given in pixels is kept as it is.
			if (scaleRect)
				CWindowManager.ScaleWindow(ref mRect);
			mScene = scene;
			mRenderOrder = renderOrder;
			mState = EState.CLOSED;
			mChildren = new CArray<CWindow>();
			mCanGetFocus = false;
		}

		public string GetName()		{ return mName; }
		public int GetX()			{ return mRect.X; }
		public int GetY()			{ return mRect.Y; }
		public int GetWidth()		{ return mRect.Width; }
		public int GetHeight()		{ return mRect.Height; }
		public EState GetState()	{ return mState; }
		protected CScene GetScene()	{ return mScene; }

		#region Open and close
		/// <summary>
		/// Opening a window shows it, even one hidden before.
		/// </summary>
		internal void Open()
		{
			mState = EState.OPEN;
			mHidden = false;
			CreateBackground();
			OnOpen();

			// OnOpen may hide children first: those stay closed until shown.
			for (int i = 0; i < mChildren.Size(); ++i)
			{
				CWindow child = mChildren.Get(i);
				if (child.mState == EState.CLOSED && !child.mHidden)
					child.Open();
			}
			ResetFocus();
		}

		internal void Close()
		{
			SetFocusChild(null);
			mState = EState.CLOSED;
			for (int i = 0; i < mChildren.Size(); ++i)
			{
				CWindow child = mChildren.Get(i);
				if (child.mState == EState.OPEN)
					child.Close();
			}
			OnClose();
			if (mBackground != null)
				mScene.DestroySprite(ref mBackground);

			// Closed before the callback, so the callback may open it again.
			if (mCloseCallback != null)
				mCloseCallback();
		}

		/// <summary>
		/// Closes this window; a top window also leaves the open stack, so it stops getting input.
		/// </summary>
		protected void CloseThis()
		{
			if (mParent == null)
				CWindowManager.CloseWindow(mName);
			else if (mState == EState.OPEN)
				Close();
		}

		internal void Update(TTime elapsed)
		{
			OnUpdate(elapsed);
			for (int i = 0; i < mChildren.Size() && mState == EState.OPEN; ++i)
			{
				CWindow child = mChildren.Get(i);
				if (child.mState == EState.OPEN)
					child.Update(elapsed);
			}
		}

		protected virtual void OnOpen()
		{
		}

		protected virtual void OnClose()
		{
		}

		protected virtual void OnUpdate(TTime elapsed)
		{
		}

		public void SetCloseOnAccept(bool close)	{ mCloseOnAccept = close; }
		public void SetCloseOnCancel(bool close)	{ mCloseOnCancel = close; }
		#endregion

		#region Children
		public void AddChild(CWindow child)
		{
			child.mParent = this;
			mChildren.Add(child);
		}

		/// <summary>
		/// A direct child only; null when there is none of that name.
		/// </summary>
		public CWindow GetChild(string name)
		{
			for (int i = 0; i < mChildren.Size(); ++i)
			{
				if (mChildren.Get(i).mName == name)
					return mChildren.Get(i);
			}
			return null;
		}

		protected void HideChild(string name, bool hide)
		{
			CWindow child = GetChild(name);
			if (child != null)
				child.Hide(hide);
		}

		/// <summary>
		/// Spinners are the children of their buttons.
		/// </summary>
		protected CSpinner GetSpinner(string buttonName, string spinnerName)
		{
			CWindow button = GetChild(buttonName);
			return button == null ? null : button.GetChild(spinnerName) as CSpinner;
		}

		/// <summary>
		/// A hidden window is not drawn and cannot take the focus. A hidden child is left closed
		/// when its parent opens, and opens when it is shown again.
		/// </summary>
		public virtual void Hide(bool hide)
		{
			mHidden = hide;
			if (mBackground != null)
				mBackground.Enable(!hide);
			if (!hide && mState == EState.CLOSED && mParent != null && mParent.mState == EState.OPEN)
				Open();
		}
		#endregion

		#region Background
		public void SetBackground(string textureName)
		{
			mBackgroundName = textureName;
			mRenderTargetScene = null;
			if (mState == EState.OPEN)
				CreateBackground();
		}

		/// <summary>
		/// Shows what the given scene renders into its target.
		/// </summary>
		protected void SetBackgroundFromRenderTarget(CScene scene)
		{
			mRenderTargetScene = scene;
			if (mState == EState.OPEN)
			{
				if (mBackground == null)
					CreateBackground();
				else
					mBackground.SetTexture(scene.GetRenderTarget());
			}
		}

		private void CreateBackground()
		{
			if (mBackground != null)
				mScene.DestroySprite(ref mBackground);
			if (mRenderTargetScene != null)
			{
				mBackground = mScene.CreateSprite(null);
				mBackground.SetTexture(mRenderTargetScene.GetRenderTarget());
			}
			else if (!string.IsNullOrEmpty(mBackgroundName))
			{
				mBackground = mScene.CreateSprite(mBackgroundName);
			}

			if (mBackground != null)
			{
				mBackground.SetPosition(mRect.X, mRect.Y, 0.0f);
				mBackground.SetDestWidth(mRect.Width);
				mBackground.SetDestHeight(mRect.Height);
				mBackground.SetRenderOrder(mRenderOrder);
				mBackground.Enable(!mHidden);
			}
		}
		#endregion

		#region Focus
		public void SetCanGetFocus(bool canGetFocus)	{ mCanGetFocus = canGetFocus; }

		public bool CanGetFocus()
		{
			return mCanGetFocus && !mHidden;
		}

		/// <summary>
		/// Gives the focus to the first child that can take it.
		/// </summary>
		protected void ResetFocus()
		{
			CWindow focus = null;
			for (int i = 0; i < mChildren.Size() && focus == null; ++i)
			{
				if (mChildren.Get(i).CanGetFocus())
					focus = mChildren.Get(i);
			}
			SetFocusChild(focus);
		}

		/// <summary>
		/// Keeps the focused child if it can still take the focus, giving it the focus again.
		/// </summary>
		protected void RestoreFocus()
		{
			if (mFocus != null && mFocus.CanGetFocus())
				mFocus.SetFocus(true);
			else
				ResetFocus();
		}

		// Steps through the children from the focused one, wrapping round, to the next that can
		// take the focus.
		private void MoveFocus(int step)
		{
			int count = mChildren.Size();
			int index = mFocus == null ? -1 : mChildren.GetIndex(mFocus);
			if (index < 0)
			{
				ResetFocus();
				return;
			}
			for (int i = 1; i < count; ++i)
			{
				CWindow child = mChildren.Get((index + step * i + count) % count);
				if (child.CanGetFocus())
				{
					SetFocusChild(child);
					return;
				}
			}
		}

		private void SetFocusChild(CWindow child)
		{
			CWindow previous = mFocus;
			mFocus = child;
			if (previous != null)
				previous.SetFocus(false);
			if (child != null)
				child.SetFocus(true);
		}

		/// <summary>
		/// Called when the parent gives this window the focus or takes it away.
		/// </summary>
		internal virtual void SetFocus(bool focus)
		{
			Callback callback = focus ? mGainFocusCallback : mLoseFocusCallback;
			if (callback != null)
				callback();
		}
		#endregion

		#region Callbacks
		public void SetAcceptCallback(Callback cb)	{ mAcceptCallback = cb; }
		public void SetCancelCallback(Callback cb)	{ mCancelCallback = cb; }
		public void SetCloseCallback(Callback cb)	{ mCloseCallback = cb; }

		public void SetAcceptCallback(string childName, Callback cb)
		{
			CWindow child = GetChild(childName);
			if (child != null)
				child.mAcceptCallback = cb;
		}

		public void SetCancelCallback(string childName, Callback cb)
		{
			CWindow child = GetChild(childName);
			if (child != null)
				child.mCancelCallback = cb;
		}

		public void SetCloseCallback(string childName, Callback cb)
		{
			CWindow child = GetChild(childName);
			if (child != null)
				child.mCloseCallback = cb;
		}

		protected void SetGainFocusCallback(string childName, Callback cb)
		{
			CWindow child = GetChild(childName);
			if (child != null)
				child.mGainFocusCallback = cb;
		}

		protected void SetLoseFocusCallback(string childName, Callback cb)
		{
			CWindow child = GetChild(childName);
			if (child != null)
				child.mLoseFocusCallback = cb;
		}
		#endregion

		#region Input
		/// <summary>
		/// The focused child accepts first; then the window closes if it closes on accept, and its
		/// own accept callback runs.
		/// </summary>
		public virtual void OnAccept()
		{
			if (mFocus != null)
				mFocus.OnAccept();
			if (mCloseOnAccept)
				CloseThis();
			if (mAcceptCallback != null)
				mAcceptCallback();
		}

		public virtual void OnCancel()
		{
			if (mFocus != null)
				mFocus.OnCancel();
			if (mCloseOnCancel)
				CloseThis();
			if (mCancelCallback != null)
				mCancelCallback();
		}

		public virtual void OnSelectUp()	{ MoveFocus(-1); }
		public virtual void OnSelectDown()	{ MoveFocus(+1); }

		public virtual void OnSelectLeft()
		{
			if (mFocus != null)
				mFocus.OnSelectLeft();
		}

		public virtual void OnSelectRight()
		{
			if (mFocus != null)
				mFocus.OnSelectRight();
		}

		public virtual void OnButtonPressed(TAction action)
		{
		}

		public virtual void OnPause()
		{
		}

		public virtual void OnGamepadDisconnected()
		{
		}

		public virtual void OnRightStickMoveLeft(float analogX)
		{
		}

		public virtual void OnRightStickMoveRight(float analogX)
		{
		}
		#endregion

		private string mName;
		private Rectangle mRect;
		private CScene mScene;
		private int mRenderOrder;
		private EState mState;
		private bool mHidden;

		private CWindow mParent;
		private CArray<CWindow> mChildren;
		private CWindow mFocus;
		private bool mCanGetFocus;

		private string mBackgroundName;
		private CScene mRenderTargetScene;
		private CSprite mBackground;

		private bool mCloseOnAccept;
		private bool mCloseOnCancel;
		private Callback mAcceptCallback;
		private Callback mCancelCallback;
		private Callback mCloseCallback;
		private Callback mGainFocusCallback;
		private Callback mLoseFocusCallback;
	}
}
