/*
 * Wraps an existing IDictionary and exposes its lookups, keys, values and enumeration, while the
 * indexer setter, Add, Remove and Clear throw NotSupportedException. The wrapped dictionary is
 * held by reference, not copied, so changes made to it stay visible through this view.
 */
using System;
using System.Collections;

namespace Swaf.Container
{
	/// <summary>
	/// This class holds a dictionary, but doesn't allow changes (the interface is read only to the map).
	/// </summary>
	public class ReadOnlyDictionary : IDictionary
	{
		//Fields
		protected System.Collections.IDictionary m_d;

		public ReadOnlyDictionary( IDictionary d )
		{
			m_d = d;
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return m_d.GetEnumerator();
		}

		public bool IsReadOnly
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// The explicit IDictionary enumerator returns the same wrapped enumerator as the public
		/// GetEnumerator.
		/// </summary>
		System.Collections.IDictionaryEnumerator IDictionary.GetEnumerator() 
		{
			return m_d.GetEnumerator();
		}


		public object this[ object key ]
		{
			get
			{
				return m_d[ key ];
			}
			set
			{
				throw new NotSupportedException( );
			}
		}

		public void Remove( object key )
		{
			throw new NotSupportedException( );
		}

		public bool Contains( object key )
		{
			return m_d.Contains( key );
		}

		public void Clear()
		{
			throw new NotSupportedException( );
		}

		public ICollection Values
		{
			get 
			{
				return m_d.Values;
			}
		}

		public void Add( object key, object value )
		{
			throw new NotSupportedException( );
		}

		public ICollection Keys
		{
			get 
			{
				return m_d.Keys;
			}
		}

		/// <summary>
		/// Reports the wrapped dictionary's setting, even though this view always reports
		/// IsReadOnly as true.
		/// </summary>
		public bool IsFixedSize
		{
			get 
			{
				return m_d.IsFixedSize;
			}
		}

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

		public void CopyTo( Array array, int index )
		{
			m_d.CopyTo( array, index );
		}

		public object SyncRoot
		{
			get 
			{
				return m_d.SyncRoot;
			}
		}

	}
}
