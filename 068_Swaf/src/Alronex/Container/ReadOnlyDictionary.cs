/*
 * Wraps an existing IDictionary so callers can read it but cannot change it through this object.
 * Queries, enumeration, counts and copying go straight to the wrapped dictionary, while the
 * setter, Add, Remove and Clear throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Security.Permissions;

namespace Alronex.Container
{
	// A class to implement a read-only Hashtable wrapper 
	// around a standard dictionary.
	// Any non-query methods will throw a NotSupportedException.
	public class ReadOnlyDictionary : IDictionary
	{
		protected IDictionary m_d;

        public ReadOnlyDictionary(IDictionary d)
        {
			// Only the reference is kept, so changes made to the dictionary elsewhere show through
			// this wrapper.
			m_d = d;
		}

	#region IEnumerable
        public IEnumerator GetEnumerator()
        {
			return m_d.GetEnumerator();
		}
        public bool IsReadOnly
        {
            get
            {
                // Reports true whatever the wrapped dictionary says, matching the mutators below,
                // which always throw.
                return true;
            }
		}
	#endregion

	#region IDictionary
		IDictionaryEnumerator IDictionary.GetEnumerator()
		{
			return m_d.GetEnumerator();
		}

		public object this[object key]
		{
			get
			{
				return m_d[key];
			}
			set
			{
				throw new NotSupportedException();
			}
		}
		
		public void Remove(object key)
		{
			throw new NotSupportedException();
		}
		
		public bool Contains(object key)
		{
			return m_d.Contains(key);
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public ICollection Values
		{
			get
			{
				return m_d.Values;
			}
		}
		
		public void Add(object key, object value)
		{
			throw new NotSupportedException();
		}
		
		public ICollection Keys
		{
			get
			{
				return m_d.Keys;
			}
		}
		
		public bool IsFixedSize
		{
			get
			{
				// Fixed size comes from the wrapped dictionary, unlike IsReadOnly, which is fixed
				// at true.
				return m_d.IsFixedSize;
			}
		}
	#endregion
	
	#region ICollection
		public bool IsSynchronized
		{
			get
			{
				return m_d.IsSynchronized;
			}
		}
		
		public int Count
		{
			get
			{
				return m_d.Count;
			}
		}
		
		public void CopyTo(Array array, int index)
		{
			m_d.CopyTo(array,index);
		}
		
		public object SyncRoot
		{
			get
			{
				return m_d.SyncRoot;
			}
		}
	#endregion
	}

}
