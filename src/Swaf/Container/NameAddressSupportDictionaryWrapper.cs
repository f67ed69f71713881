/*
 * Presents an INameAddressSupport object as an IDictionary. The indexer, Add and Contains pass the
 * key's ToString() as a name to the inner object's get, put and containsField. The counting and
 * collection members return zero or null.
 */
using System;
using System.Collections;

using Swaf;
using Swaf.DataAccess;
using Swaf.Container;
using Swaf.BGuid;

namespace Swaf.Container
{
	public class NameAddressSupportDictionaryWrapper : IDictionary
	{
		protected INameAddressSupport m_inner;

		public NameAddressSupportDictionaryWrapper(INameAddressSupport inner)
		{
			this.m_inner = inner;
		}

		/// <summary>The wrapped element; it can be swapped to reuse one wrapper.</summary>
		public INameAddressSupport InnerElement
		{
			get { return m_inner; }
			set { m_inner = value; }
		}

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

		public IDictionaryEnumerator GetEnumerator()
		{
			// The inner object must be IEnumerable. An enumerator that is not an
			// IDictionaryEnumerator comes back as null.
			return ((IEnumerable)m_inner).GetEnumerator() as IDictionaryEnumerator;
		}

		public object this[object key]
		{
			get
			{
				// With no inner element, reads yield null and writes are silently ignored. A null
				// key throws NullReferenceException from ToString.
				if(m_inner != null)
				{
					return m_inner.get(key.ToString());
				}
				return null;
			}
			set
			{
				if(m_inner != null)
				{
					m_inner.put(key.ToString(), value);
				}
			}
		}
		
		public void Remove(object key)
		{
		}
		
		public bool Contains(object key)
		{
			// Contains is false whenever no inner element is set.
			return m_inner != null && m_inner.containsField(key.ToString());
		}

		public void Clear()
		{
		}

		public ICollection Values
		{
			get
			{
				return null;
			}
		}
		
		public void Add(object key, object value)
		{
			if(m_inner != null)
			{
				m_inner.put(key.ToString(), value);
			}
		}
		
		public ICollection Keys
		{
			get
			{
				return null;
			}
		}
		
		public bool IsFixedSize
		{
			get
			{
				return false;
			}
		}
		
		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}
		
		public int Count
		{
			get
			{
				return 0;
			}
		}
		
		public void CopyTo(Array array, int index)
		{
		}
		
		public object SyncRoot
		{
			get
			{
				return null;
			}
		}
		/// <summary>
		/// Unlike the typed GetEnumerator, this one returns null when no inner element is set.
		/// </summary>
		System.Collections.IEnumerator 
			System.Collections.IEnumerable.GetEnumerator() { return m_inner==null?null:((IEnumerable)m_inner).GetEnumerator(); }
	}
}
