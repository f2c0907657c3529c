/*
 * Wraps a Dictionary behind method calls. Values can be walked without a foreach by calling
 * BeginEnumeration once and then Enumerate until it returns false; changing the dictionary in
 * between makes the stored enumerator throw.
 */
using System.Collections.Generic;


namespace Framework
{
    /// <summary>
    /// Template for a dictionary (hash map) container
    /// </summary>
    public class CDictionary<K, V>
    {
        private Dictionary<K, V> mDict;
        private Dictionary<K, V>.Enumerator mEnumerator;

        public CDictionary()
        {
            mDict = new Dictionary<K, V>();
        }

        public int Size()
        {
            return mDict.Count;
        }

        public void Clear()
        {
            mDict.Clear();
        }

        public void Add(K key, V item)
        {
            // The indexer is used, so adding an existing key replaces its value instead of
            // throwing.
            mDict[key] = item;
        }

        public bool Get(K key, out V item)
        {
            // On a missing key this returns false and item gets V's default value.
            return mDict.TryGetValue(key, out item);
        }

        public void Remove(K key)
        {
            mDict.Remove(key);
        }

        public void BeginEnumeration()
        {
            mEnumerator = mDict.GetEnumerator();
        }

        /// <summary>
        /// Yields only values, in the dictionary's own order; on false, item is left as it was.
        /// </summary>
        public bool Enumerate(ref V item)
        {
            bool res = mEnumerator.MoveNext();
            if (res)
            {
                item = mEnumerator.Current.Value;
            }
            return res;
        }

        public CArray<K> GetKeys()
        {
            CArray<K> res = new CArray<K>();
            foreach (KeyValuePair<K, V> pair in mDict)
            {
                res.Add(pair.Key);
            }
            return res;
        }
    }
}
