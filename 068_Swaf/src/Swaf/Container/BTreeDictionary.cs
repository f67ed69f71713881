/*
 * Adapts a BTree to the non-generic IDictionary interface, so keyed data can be used wherever a
 * dictionary is expected. Every key is cast to IComparable before it reaches the tree. Enumeration
 * goes through BTreeDictionaryEnumerator, which wraps a BTreeIterator over the same tree.
 */
using System;
using System.Collections;

namespace Swaf.Container
{
	[Serializable()]
	public class BTreeDictionary : IDictionary
	{
		public BTreeDictionary() {
			m_tree = new BTree(false);
		}

		public bool IsReadOnly { get { return false; } }
		public IDictionaryEnumerator GetEnumerator() {
			return new BTreeDictionaryEnumerator(m_tree);
		}
		/// <summary>
		/// A key that does not implement IComparable fails the cast with InvalidCastException. The
		/// setter and Add both call BTree.Add, so the tree decides what happens to a duplicate key.
		/// </summary>
		public object this[object key] {
			get {
				return (m_tree.FindObject((IComparable)key));}
			set { m_tree.Add((IComparable)key, (object)value); }
		}
		public void Remove(object key) { m_tree.Remove((IComparable)key); }
		public bool Contains(object key) { return m_tree.Contains((IComparable)key); }
		/// <summary>
		/// Clears by swapping in a new empty BTree, built with the same argument as in the
		/// constructor, instead of removing entries one by one.
		/// </summary>
		public void Clear() { m_tree = new BTree(false); }
		public ICollection Values { get { return null; } }
		public void Add(object key, object value) {
			m_tree.Add((IComparable)key, (object)value);
		}
		public ICollection Keys { get { return null; } }
		public bool IsFixedSize { get { return false; } }
		public bool IsSynchronized { get { return true; } }
		public int Count { get { return m_tree.Count; } }
		public void CopyTo(Array array, int index) {

		}
		public object SyncRoot  { get { return this; } }
		IEnumerator IEnumerable.GetEnumerator() {
			return new BTreeDictionaryEnumerator(m_tree);
		}

		BTree m_tree;
	}
	/// <summary>
	/// Reader support for btree dictionary class.
	/// </summary>
	[Serializable()]
	public class BTreeDictionaryEnumerator : IDictionaryEnumerator
	{
		BTreeIterator m_iterator;
		public BTreeDictionaryEnumerator(BTree tree) {
			m_iterator = new BTreeIterator(tree, true);
		}

		public object Key {
			get {
				return m_iterator.CurrentElement.Key;
			}
		}
		public object Value  {
			get {
				return m_iterator.CurrentElement.Value;
			}
		}
		public DictionaryEntry Entry  {
			get {
				return new DictionaryEntry(Key, Value);
			}
		}
		public void Reset() {
			m_iterator.Reset();
		}
		public object Current {
			get {
				BTreeEntry entry = m_iterator.CurrentElement;
				return new DictionaryEntry(entry.Key, entry.Value);
			}
		}
		/// <summary>
		/// As IEnumerator requires, MoveNext must be called before Key, Value, Entry or Current is
		/// read; the position is kept by the wrapped BTreeIterator.
		/// </summary>
		public bool MoveNext() {
			return m_iterator.Next();
		}
	}
}
