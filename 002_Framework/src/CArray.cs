/*
 * Wraps a single List<T> behind method-style calls for counting, indexed access, adding,
 * inserting, removing, truncating, sorting, shuffling, reversing and copying out to a plain array.
 * Every member works on that one private list, so order and count are exactly the list's own.
 * Index arguments follow List<T> bounds rules and throw when out of range.
 */
using System;
using System.Collections.Generic;

namespace Framework
{
	/// <summary>
	/// Simple generic array wrapper class
	/// </summary>
	public class CArray<T>
	{
		////////////////////////////////////////////////////////////////////////////////

		private List<T> mItems;

		////////////////////////////////////////////////////////////////////////////////
		// Public
		////////////////////////////////////////////////////////////////////////////////
		public CArray()
		{
			mItems = new List<T>();
		}

		////////////////////////////////////////////////////////////////////////////////
		
		public CArray(int capacity)
		{
			mItems = new List<T>(capacity);
		}
		
		////////////////////////////////////////////////////////////////////////////////

		public CArray(T[] items)
		{
			mItems = new List<T>();
			// AddMultiple reads items.Length, so passing a null array throws here.
			AddMultiple(items);
		}

		////////////////////////////////////////////////////////////////////////////////

		public int Size()
		{
			return mItems.Count;
		}

		////////////////////////////////////////////////////////////////////////////////

		public int Capacity()
		{
			return mItems.Capacity;
		}

		////////////////////////////////////////////////////////////////////////////////

		public void Clear()
		{
			mItems.Clear();
		}

		////////////////////////////////////////////////////////////////////////////////

		public void Add(T item)
		{
			mItems.Add(item);
		}

		////////////////////////////////////////////////////////////////////////////////

		public void AddMultiple(T[] items)
		{
			// Appends in array order, so the new elements keep their relative order at the end of
			// the list.
			for (int i = 0; i < items.Length; i++)
			{
				mItems.Add(items[i]);
			}
		}

		////////////////////////////////////////////////////////////////////////////////

		public void Insert(T item, int index)
		{
			mItems.Insert(index, item);
		}

		////////////////////////////////////////////////////////////////////////////////

		public T Get(int index)
		{
			return mItems[index];
		}

		/// <summary>
		/// Read-only indexer: writes have to go through Set.
		/// </summary>
		public T this[int index]
		{
			get { return Get(index); }
		}

		////////////////////////////////////////////////////////////////////////////////

		public T GetLast()
		{
			// On an empty list this indexes -1 and throws.
			return mItems[mItems.Count - 1];
		}

		////////////////////////////////////////////////////////////////////////////////

		public int GetIndex(T item)
		{
			// Uses default equality and returns the first match, or -1 when the item is absent.
			return mItems.IndexOf(item);
		}
		
		////////////////////////////////////////////////////////////////////////////////

		public void Set(int index, T item)
		{
			mItems[index] = item;
		}

		////////////////////////////////////////////////////////////////////////////////

		public void Remove(T item)
		{
			// Removes only the first equal element; does nothing if none is found.
			mItems.Remove(item);
		}

		////////////////////////////////////////////////////////////////////////////////

		public void RemoveAt(int index)
		{
			mItems.RemoveAt(index);
		}

		////////////////////////////////////////////////////////////////////////////////

		public void Trim(int maxItems)
		{
			// Keeps the first maxItems elements and drops the tail; for example 7 items with
			// Trim(3) removes 4 items starting at index 3. A negative maxItems, or a list already
			// at or under the limit, is left unchanged.
			if ((maxItems >= 0) && (mItems.Count > maxItems))
			{
				int howMany = mItems.Count - maxItems;
				mItems.RemoveRange(maxItems, howMany);
			}
		}

		////////////////////////////////////////////////////////////////////////////////

		public void Sort(Comparison<T> comparison)
		{
			mItems.Sort(comparison);
		}
		
		////////////////////////////////////////////////////////////////////////////////
		
		public void Shuffle(Random randGen)
		{
            for (int i = 0; i < mItems.Count; i++)
            {
                // Next(Count) yields 0 to Count-1, so each position is swapped with any position,
                // including ones already visited.
                int j = randGen.Next(mItems.Count);
                if (i != j)
                {
                    T swap = mItems[j];
                    mItems[j] = mItems[i];
                    mItems[i] = swap;
                }
            }
        }
		
		////////////////////////////////////////////////////////////////////////////////

		public void Reverse()
		{
			if (mItems.Count > 1)
			{
				// Builds a fresh list rather than reversing in place, so mItems is replaced by a
				// new list; lists of 0 or 1 elements are left as they are.
				List<T> reversed = new List<T>();
				for (int i = mItems.Count - 1; i >= 0; i--)
				{
					reversed.Add(mItems[i]);
				}
				mItems = reversed;
			}
		}

		////////////////////////////////////////////////////////////////////////////////

		public T[] ToArray()
		{
			// Copies element values into a new array; for reference types both the array and the
			// list then point to the same objects.
			T[] arr = new T[mItems.Count];
			for (int i = 0; i < mItems.Count; i++)
			{
				arr[i] = mItems[i];
			}
			return arr;
		}
	}
}
