/*
 * Wraps a BTree as a non-generic IDictionary, casting every key to IComparable before handing it
 * to the tree for lookup, insertion, removal and membership tests. Enumeration goes through
 * BTreeDictionaryEnumerator, which walks the same tree with a BTreeIterator and exposes each
 * BTreeEntry's key and value as a DictionaryEntry. The dictionary and any enumerators it creates
 * share one tree instance until Clear swaps in a new one.
 */
using System;
using System.Collections;

namespace Swaf.Container
{
    [Serializable]
    public class BTreeDictionary : IDictionary
    {
        #region Data Members

        /// <summary>
        /// Holds every entry; Clear replaces it rather than emptying it, so enumerators created
        /// before Clear keep walking the old tree.
        /// </summary>
        BTree                       m_tree;
        
        #endregion
        
        #region Construction

        public BTreeDictionary () : base()
        {
            m_tree = new BTree(false);
        }

        // Properties
        public bool IsReadOnly { get { return false; } }
        
        // Iterators
        public IDictionaryEnumerator    GetEnumerator       ()  { return new BTreeDictionaryEnumerator(m_tree); }

        // Indexer
        public object       this[object key]
        { 
            get 
            { 
                // A key that does not implement IComparable throws InvalidCastException at this
                // cast, before the tree is consulted; the same holds for every key-taking member
                // below.
                return m_tree.FindObject ((System.IComparable)key); 
            }
            set 
            { 
                // The setter and Add make the identical tree call, so both behave the same way for
                // a key already present.
                m_tree.Add ((System.IComparable)key, value); 
            }
        }

        // Accessors
        public  void                Remove          (object key)    { m_tree.Remove((System.IComparable)key); }
        public  bool                Contains        (object key)    { return m_tree.Contains ((System.IComparable)key); }
        public  void                Clear           ()              { m_tree = new BTree (false); }
        public  ICollection         Values          { get { return null; } }

        #endregion
        #region new accessors

        public  void                Add         (object key, object value)  { m_tree.Add ((System.IComparable)key, value); }

        #endregion

        #region ICollection Accessors
        public  ICollection         Keys            { get { return null; } }
        public  bool                IsFixedSize     { get { return false; } }
        public  bool                IsSynchronized  { get { return true; } }
        public  int                 Count           { get { return m_tree.Count; } }
        public  void                CopyTo          (Array array, int index) { }
        public  object              SyncRoot        { get { return this; } }

        #endregion

        #region IEnumerable Accessors

        IEnumerator   IEnumerable.GetEnumerator    ()  { return new BTreeDictionaryEnumerator(m_tree); }

        #endregion
    }

    [Serializable]
    public class BTreeDictionaryEnumerator : IDictionaryEnumerator
    {
        #region Data Members

        BTreeIterator       m_iterator;
        
        #endregion

        public BTreeDictionaryEnumerator (BTree   tree) 
        { 
            // One iterator serves the enumerator's whole life; Reset rewinds this same iterator
            // instead of building a new one.
            m_iterator = new BTreeIterator (tree, true); 
        }

        // Properties
        public object Key
        {
            get
            {
                System.Diagnostics.Debug.Assert (m_iterator != null);
                return m_iterator.CurrentElement.Key;
            }
        }
        public object Value
        {
            get
            {
                System.Diagnostics.Debug.Assert (m_iterator != null);
                return m_iterator.CurrentElement.Value;
            }
        }
        public DictionaryEntry Entry
        {
            get
            {
                // Reads CurrentElement twice, once through Key and once through Value, and pairs
                // the results.
                return new DictionaryEntry (Key, Value);
            }
        }

        // Accessors
        public  void    Reset           ()  { m_iterator.Reset (); }

        #region IEnumerator Accessors
        public  object  Current
        {
            get
            { 
                BTreeEntry  entry = m_iterator.CurrentElement;
                System.Diagnostics.Debug.Assert (entry != null);
                // Returns a boxed DictionaryEntry, so a foreach over the dictionary yields
                // DictionaryEntry values.
                return new DictionaryEntry (entry.Key, entry.Value);
            }
        }
        /// <summary>
        /// As IEnumerator requires, callers advance with MoveNext before reading Current, Key or
        /// Value.
        /// </summary>
        public  bool    MoveNext        ()  { return m_iterator.Next (); }


        #endregion

    }
}
