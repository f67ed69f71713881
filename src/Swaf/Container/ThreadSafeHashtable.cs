/*
 * Wraps a Hashtable behind a ReaderWriterLock: reads take the reader lock and writes the writer
 * lock, with no timeout. Enumerators and the key and value views lock each member access
 * separately, not a whole enumeration. Only the table and the read-only flag are serialized. The
 * lock and the views are NonSerialized and are recreated lazily, so they also exist after
 * deserialization.
 */
using System;
using System.Threading;
using System.Collections;
namespace Swaf.Container
{
	[Serializable]
	public class ThreadSafeHashtable : IDictionary, ICloneable {
		protected Hashtable m_innerTable;
		protected bool m_readOnly;
		[NonSerialized]
		protected ReaderWriterLock m_accessSem;
		[NonSerialized]
		protected ICollection m_innerTableValues;
		[NonSerialized]
		protected ICollection m_innerTableKeys;

    public ThreadSafeHashtable()
    {
      m_innerTable = new Hashtable();
    }

    /// <summary>
    /// Holds the source's reader lock while the table is cloned. Hashtable.Clone is shallow, so
    /// keys and values are shared, and the copy gets its own lock when it is first used.
    /// </summary>
    public ThreadSafeHashtable(ThreadSafeHashtable clone)
    {
      try
      {
        clone.AccessSem.AcquireReaderLock(Timeout.Infinite);
        m_innerTable = (Hashtable)clone.m_innerTable.Clone();
      }
      finally
      {
        clone.AccessSem.ReleaseReaderLock();
      }

    }

    /// <summary>
    /// Double-checked creation under lock(this). The field can be null after construction or
    /// deserialization, and every member reaches the lock through this property.
    /// </summary>
    protected ReaderWriterLock AccessSem
    {
      get
      {
        if (m_accessSem == null)
        {
          lock (this)
          {
            if (m_accessSem == null)
            {
              m_accessSem = new ReaderWriterLock();
             }
          }
        }
        return m_accessSem;
      }
    }

    public bool IsReadOnly
    {
      get
      {
        return m_readOnly;
      }
    }

    public IDictionaryEnumerator GetEnumerator()
    {
      return new ThreadedHashtableEnumerator(this);
    }

    public object this[object key]
    {
      get
      {
        object result = null;
        try
        {
          // A missing key yields null, as with Hashtable.
          AccessSem.AcquireReaderLock(Timeout.Infinite);
          result = m_innerTable[key];
          return result;
        }
        finally
        {
          AccessSem.ReleaseReaderLock();
        }
      }

      set
      {
        try
        {
          AccessSem.AcquireWriterLock(Timeout.Infinite);
          // Adds a new key or replaces an existing value, unlike Add, which throws on a duplicate
          // key.
          m_innerTable[key] = value;
        }
        finally
        {
          AccessSem.ReleaseWriterLock();
        }
      }
    }

    public void Remove(object key)
    {
      try
      {
        AccessSem.AcquireWriterLock(Timeout.Infinite);
        m_innerTable.Remove(key);
      }
      finally
      {
        AccessSem.ReleaseWriterLock();
      }
    }

    /// <summary>
    /// Returns false when the lookup throws, as Hashtable does for a null key, instead of passing
    /// the exception on.
    /// </summary>
    public bool Contains(object key)
    {
      try
      {
        AccessSem.AcquireReaderLock(Timeout.Infinite);
        return m_innerTable.Contains(key);
      }
      catch (Exception)
      {

      }
      finally
      {
        AccessSem.ReleaseReaderLock();
      }
      return false;
    }

    public void Clear()
    {
      try
      {
        AccessSem.AcquireWriterLock(Timeout.Infinite);
        m_innerTable.Clear();
      }
      finally
      {
        AccessSem.ReleaseWriterLock();
      }
    }

    public ICollection Keys
    {
      get
      {
        // The view is built once and wraps the live Keys collection of the inner table, so later
        // changes to the table show through it.
        if (m_innerTableKeys == null)
        {
          lock (this)
          {
            if (m_innerTableKeys == null)
            {
              m_innerTableKeys = new ThreadedHashtableCollection(this, m_innerTable.Keys);
            }
          }
        }
        return m_innerTableKeys;
      }
    }

    public ICollection Values
    {
      get
      {
        if (m_innerTableValues == null)
        {
          lock (this)
          {
            if (m_innerTableValues == null)
            {
              m_innerTableValues = new ThreadedHashtableCollection(this, m_innerTable.Values);
            }
          }
        }
        return m_innerTableValues;
      }
    }

    //----------------ICollection---------------------------

    public void Add(object key, object value)
    {
      try
      {
        AccessSem.AcquireWriterLock(Timeout.Infinite);
        // A duplicate key makes Hashtable.Add throw ArgumentException. The writer lock is still
        // released in finally.
        m_innerTable.Add(key, value);
      }
      finally
      {
        AccessSem.ReleaseWriterLock();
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
        return true;
      }
    }

    public int Count
    {
      get
      {
        try
        {
          AccessSem.AcquireReaderLock(Timeout.Infinite);
          return m_innerTable.Count;
        }
        finally
        {
        AccessSem.ReleaseReaderLock();
        }
      }
    }

    public void CopyTo(Array array, int index)
    {
      try
      {
        AccessSem.AcquireReaderLock(Timeout.Infinite);
        m_innerTable.CopyTo(array, index);
      }
      finally
      {
        AccessSem.ReleaseReaderLock();
      }
    }

    public object SyncRoot
    {
      get
      {
        // The same object is used by lock(this) in the lazy initializers.
        return this;
      }
    }

    //---------------ICollection------------------------
    //---------------IEnumerable------------------------

    IEnumerator IEnumerable.GetEnumerator()
    {
      return new ThreadedHashtableEnumerator(this);
    }

    //---------------IEnumerable------------------------

    public object Clone()
    {
      // Clone goes through the copy constructor, so it is shallow and is taken under the reader
      // lock.
      return new ThreadSafeHashtable(this);
    }
    /// <summary>
    /// Wraps the inner table's own enumerator. Key, Value, Entry and Current read under the reader
    /// lock, while MoveNext and Reset run without it. A write to the table between steps makes the
    /// inner Hashtable enumerator throw InvalidOperationException.
    /// </summary>
    protected class ThreadedHashtableEnumerator : IDictionaryEnumerator
    {
      protected ThreadSafeHashtable m_parent;
      protected IDictionaryEnumerator m_innerEnum;

      public ThreadedHashtableEnumerator(ThreadSafeHashtable parent)
      {
        m_parent = parent;
        m_innerEnum = parent.m_innerTable.GetEnumerator();
      }

      public object Key
      {
        get
        {
          try
          {
            m_parent.AccessSem.AcquireReaderLock(Timeout.Infinite);
            return m_innerEnum.Key;
          }
          finally
          {
            m_parent.AccessSem.ReleaseReaderLock();
          }
        }
      }

      public object Value
      {
        get
        {
          try
          {
            m_parent.AccessSem.AcquireReaderLock(Timeout.Infinite);
            return m_innerEnum.Value;
          }
          finally
          {
            m_parent.AccessSem.ReleaseReaderLock();
          }
        }
      }

      public DictionaryEntry Entry
      {
        get
        {
          try
          {
            m_parent.AccessSem.AcquireReaderLock(Timeout.Infinite);
            return m_innerEnum.Entry;
          }
          finally
          {
            m_parent.AccessSem.ReleaseReaderLock();
          }
        }
      }


      //----------------IEnumerator---------------------------
      public void Reset()
      {
        m_innerEnum.Reset();
      }

      public object Current
      {
        get
        {
          try
          {
            m_parent.AccessSem.AcquireReaderLock(Timeout.Infinite);
            return m_innerEnum.Current;
          }
          finally
          {
            m_parent.AccessSem.ReleaseReaderLock();
          }
        }
      }

      public bool MoveNext()
      {
        return m_innerEnum.MoveNext();
      }

      //----------------IEnumerator---------------------------

    }

    //This is a nested class used to implement the keys and values parts for the ThreadSafeHashtable
    protected class ThreadedHashtableCollection : ICollection
    {
      /// <summary>
      /// A keys or values view over the table. Count and CopyTo take the parent's reader lock, and
      /// SyncRoot is the view itself rather than the table.
      /// </summary>
      protected ThreadSafeHashtable m_parentTable;
      protected System.Collections.ICollection m_myInner;

      public ThreadedHashtableCollection(ThreadSafeHashtable parent, System.Collections.ICollection inner)
      {
        m_parentTable = parent;
        m_myInner = inner;
      }

      public bool IsSynchronized
      {
        get
        {
          return true;
        }
      }

      public int Count
      {
        get
        {
          try
          {
            m_parentTable.AccessSem.AcquireReaderLock(Timeout.Infinite);
            return m_myInner.Count;
          }
          finally
          {
            m_parentTable.AccessSem.ReleaseReaderLock();
          }
        }
      }

      public void CopyTo(System.Array array, int index)
      {
        try
        {
          m_parentTable.AccessSem.AcquireReaderLock(Timeout.Infinite);
          m_myInner.CopyTo(array, index);
        }
        finally
        {
          m_parentTable.AccessSem.ReleaseReaderLock();
        }
      }

      public object SyncRoot
      {
        get
        {
          return this;
        }
      }
      public System.Collections.IEnumerator GetEnumerator()
      {
        // Hands out the inner collection's enumerator directly, so moving through it takes no
        // lock.
        return m_myInner.GetEnumerator();
      }
    }

	}


}
