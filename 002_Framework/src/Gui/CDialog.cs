/*
 * Shows a message box through the XNA Guide and reports which answer the user picked. The
 * constructor prepares the message and collects the non-empty answers, and OnOpen clears any
 * pending request. Each OnUpdate either starts the box, when none is pending and the Guide is
 * hidden, or, once it completes, maps the chosen index to EResult. It then closes the window and
 * calls the callback set by SetResultCallback.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

using Framework.Gfx;

namespace Framework.Gui
{
    public class CDialog : CWindow
    {
		public enum EResult
		{
			BUTTON1,
			BUTTON2,
			BUTTON3,
			DISCARDED,
		}
		public struct TParams
		{
			public string mWindowName;
			public CScene mScene;
			public int mRenderOrder;
			public string mMessage;
			public string mAnswer1;
			public string mAnswer2;
			public string mAnswer3;
		}

		public delegate void ResultCallback( EResult res );

		TParams mParams;
		ResultCallback mResultCB;
		IAsyncResult mAsyncResult;
		CArray<string> mAnswers;

		public CDialog(TParams param) : base( param.mWindowName, new Rectangle(), param.mScene, param.mRenderOrder, false )
		{
			mParams = param;
			mResultCB = null;

			mAsyncResult = null;
			SetCanGetFocus( true );

			// Fix the message
			if (mParams.mMessage != null && mParams.mMessage.Contains("\\n"))
            {
				// Turns the two-character sequence backslash-n, as found in plain text, into real
				// line breaks.
				mParams.mMessage = mParams.mMessage.Replace("\\n", "\n");
            }
			// A null message becomes empty, and a leading newline is always added.
			mParams.mMessage = (mParams.mMessage ?? string.Empty).Insert(0, "\n");

			// Add the answers
			mAnswers = new CArray<string>();
			// Empty answers are skipped, so the indices shift: with only mAnswer2 and mAnswer3
			// set, mAnswer2 is button index 0 and is reported as BUTTON1.
			if (!string.IsNullOrEmpty(mParams.mAnswer1))
            {
				mAnswers.Add(mParams.mAnswer1);
            }
			if (!string.IsNullOrEmpty(mParams.mAnswer2))
            {
				mAnswers.Add(mParams.mAnswer2);
            }
			if (!string.IsNullOrEmpty(mParams.mAnswer3))
            {
				mAnswers.Add(mParams.mAnswer3);
			}
		}

		public void SetResultCallback( ResultCallback cb )
		{
			mResultCB = cb;
		}

		protected override void OnOpen()
		{
			// Start the message box
			mAsyncResult = null;
		}

		protected override void OnClose()
		{
			// Noop
		}

		protected override void OnUpdate(TTime elapsed)
		{
			if (mAsyncResult == null)
			{
                if ( ! Guide.IsVisible )
				{
					// A failed start is swallowed and mAsyncResult stays null, so the next update
					// tries again.
					try
					{
						mAsyncResult = Guide.BeginShowMessageBox(Framework.Input.CReader.First().GetCurrentPlayerIndex(),
							" ",
							mParams.mMessage,
							mAnswers.ToArray(),
							0,
							MessageBoxIcon.None,
							null, null);
                    }
					catch
					{

					}
				}
			}
			else if (mAsyncResult.IsCompleted)
			{
				// Stays DISCARDED when the box returns no index, such as when it is cancelled, or
				// when ending it throws.
				EResult result = EResult.DISCARDED;
				try
				{
					switch (Guide.EndShowMessageBox(mAsyncResult))
					{
						case 0:
							result = EResult.BUTTON1;
							break;
						case 1:
							result = EResult.BUTTON2;
							break;
						case 2:
							result = EResult.BUTTON3;
							break;

						default:
							break;
					}
				}
				catch
				{
				}

				mAsyncResult = null;
				CloseThis();

				if (mResultCB != null)
				{
					mResultCB(result);
				}
			}
		}
    }
}
