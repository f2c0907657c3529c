/*
 * Entity identified by an int id, holding properties keyed by each property's own id. Update
 * passes elapsed time to every property that reports itself enabled.
 */
namespace Framework.Logic
{
	public class CEntity
	{
		////////////////////////////////////////////////////////////////////////////////
		
		int mId;
		CDictionary<int, CProperty> mProperties;

		////////////////////////////////////////////////////////////////////////////////
		// public
		////////////////////////////////////////////////////////////////////////////////
		public CEntity(int id)
		{
			mId = id;
			mProperties = new CDictionary<int, CProperty>();
		}

		////////////////////////////////////////////////////////////////////////////////
		
		public int GetId()
		{
			return mId;
		}
		
		////////////////////////////////////////////////////////////////////////////////
		
		public void AddProperty(CProperty prop)
		{
			if (null != prop)
			{
				// Null properties are silently ignored; the key comes from the property itself,
				// not from the caller.
				mProperties.Add(prop.GetId(), prop);
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		
		public void RemoveProperty(CProperty prop)
		{
			if (null != prop)
			{
				mProperties.Remove(prop.GetId());
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		
		public void RemoveAllProperties()
		{
			mProperties.Clear();
		}

		////////////////////////////////////////////////////////////////////////////////
		
		public CProperty GetProperty(int id)
		{
			CProperty result = null;
			// Get signals through its return value whether the id was found.
			if (!mProperties.Get(id, out result))
			{
				return null;
			}
			return result;
		}
		
		////////////////////////////////////////////////////////////////////////////////
		
		public virtual void Update(TTime elapsed)
		{
			CProperty prop = null;
			// Resets the dictionary's cursor; the Enumerate loop relies on this to start from the
			// first property.
			mProperties.BeginEnumeration();
			while (mProperties.Enumerate(ref prop))
			{
				if (prop.IsEnabled())
				{
					prop.Update(elapsed);
				}
			}
		}
	}
}
