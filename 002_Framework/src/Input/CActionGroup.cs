/*
 * Keeps an ordered list of actions together with an on/off flag. Groups start disabled, and Clear
 * empties the list without changing the flag.
 */
namespace Framework.Input
{
	internal class CActionGroup
	{
		internal CActionGroup()
		{
			mActions = new CArray<TAction>();
			mEnabled = false;
		}

		internal void AddAction(TAction action)
		{
			mActions.Add(action);
		}
		
		internal int Size()
		{
			return mActions.Size();
		}

		internal TAction Get(int index)
		{
			return mActions.Get(index);
		}

		internal void Enable(bool enable)
		{
			mEnabled = enable;
		}

		internal bool IsEnabled()
		{
			return mEnabled;
		}

		internal void Clear()
		{
			mActions.Clear();
		}

		private CArray<TAction> mActions;
		private bool mEnabled;
	}
}
