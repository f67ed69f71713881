using System;
using System.Diagnostics;

namespace Swaf.Container
{
	/// <summary>
	/// A bottom level node of the BTree. It holds the entries themselves, kept sorted by key,
	/// in m_items[0..m_lastIndex].
	/// </summary>
	/// <remarks>
	/// The array has m_leafMaxIndex+1 slots. An insert that fills the last slot splits the node
	/// at once (or, for the root, has the tree grow a new root), so a leaf at rest is never full.
	/// A non-root leaf whose m_lastIndex drops below m_leafLowWaterMark is rebalanced by its
	/// parent; a root leaf that loses its last entry empties the tree.
	/// Each insert or removal adjusts the tree's Count and the entry counts of every ancestor.
	/// </remarks>
	[Serializable]
	class BTreeLeafNode : BTreeNode
	{
		internal		BTreeEntry[]	m_items;

		/// <summary>
		/// Builds a leaf holding just the given entry, or an empty leaf when obj is null.
		/// The tree's Count is not changed here; BTree.Add counts the entry of a new root itself.
		/// </summary>
		public BTreeLeafNode(BTreeInnerNode p, BTreeEntry obj, BTree t) : base(p, t)
		{
			m_items = new BTreeEntry[m_parentTree.m_leafMaxIndex + 1];
			if (obj != null)
			{
				m_items[0] = obj;
				m_lastIndex = 0;
			}
		}

		public override bool IsLeaf
		{
			get { return true; }
		}

		/// <summary>
		/// Number of entries in this leaf (BTree.RootIsEmpty expects 0 once the root leaf is empty).
		/// </summary>
		internal int Psize()
		{
			return m_lastIndex + 1;
		}

		public override void Add(BTreeEntry obj, int index)
		{
			Add(obj, index, false);
		}

		/// <summary>
		/// Inserts obj before the entry at index (index == Psize() appends), or replaces the entry
		/// at index when replaceAtIndex is true.
		/// </summary>
		public override void Add(BTreeEntry obj, int index, bool replaceAtIndex)
		{
			if (replaceAtIndex)
			{
				if (index < 0 || index > m_lastIndex)
					throw new IndexOutOfRangeException();
				m_items[index] = obj;
				return;
			}
			if (index < 0 || index > m_lastIndex + 1)
				throw new IndexOutOfRangeException();
			Debug.Assert(m_lastIndex < m_items.Length - 1);

			for (int i = m_lastIndex; i >= index; i--)
				m_items[i + 1] = m_items[i];
			m_items[index] = obj;
			m_lastIndex++;

			m_parentTree.IncrCount();
			BTreeInnerNode.AdjustAncestorCounts(this, 1);

			if (m_lastIndex == m_parentTree.m_leafMaxIndex)
			{
				if (m_parentNode == null)
					m_parentTree.RootIsFull();
				else
					Split();
			}
		}

		/// <summary>
		/// Removes the entry at index, then lets the parent rebalance if this leaf ran low.
		/// </summary>
		public override void Remove(int index)
		{
			if (index < 0 || index > m_lastIndex)
				throw new IndexOutOfRangeException();

			for (int i = index; i < m_lastIndex; i++)
				m_items[i] = m_items[i + 1];
			m_items[m_lastIndex] = null;
			m_lastIndex--;

			m_parentTree.DecrCount();
			BTreeInnerNode.AdjustAncestorCounts(this, -1);

			if (m_parentNode == null)
			{
				if (m_lastIndex < 0)
					m_parentTree.RootIsEmpty();
			}
			else if (m_lastIndex < m_parentTree.m_leafLowWaterMark)
				m_parentNode.ChildIsLow(this);
		}

		public override BTreeEntry GetKey(int index)
		{
			if (index < 0 || index > m_lastIndex)
				throw new IndexOutOfRangeException();
			return m_items[index];
		}

		/// <summary>
		/// The i-th entry of this leaf in key order.
		/// </summary>
		public override BTreeEntry this[int i]
		{
			get
			{
				if (i < 0 || i > m_lastIndex)
					throw new IndexOutOfRangeException();
				return m_items[i];
			}
		}

		/// <summary>
		/// Returns the value stored under key (null when absent); which/where are set to this leaf
		/// and the entry's index, or the index the key would be inserted at.
		/// </summary>
		public override object Found(IComparable key, ref BTreeNode which, ref int where)
		{
			if (Contains(key, ref which, ref where))
				return m_items[where].Value;
			return null;
		}

		/// <summary>
		/// Binary search of this leaf. which is always this leaf; where is the matching index, or
		/// the insertion point that keeps the entries sorted.
		/// </summary>
		public override bool Contains(IComparable key, ref BTreeNode which, ref int where)
		{
			int lo = 0;
			int hi = m_lastIndex;
			which = this;
			while (lo <= hi)
			{
				int mid = (lo + hi) / 2;
				int cmp = key.CompareTo(m_items[mid].Key);
				if (cmp == 0)
				{
					where = mid;
					return true;
				}
				if (cmp < 0)
					hi = mid - 1;
				else
					lo = mid + 1;
			}
			where = lo;
			return false;
		}

		/// <summary>
		/// Rank of the first entry equal to key; otherwise, with useClosestMatch, the rank of the
		/// last entry less than key (-1 if none), else -1.
		/// </summary>
		public override int FindRank(IComparable key, bool useClosestMatch)
		{
			return BTreeInnerNode.RankFromLowerBound(this, key, useClosestMatch);
		}

		/// <summary>
		/// Number of entries below (all in this leaf).
		/// </summary>
		public override int Count()
		{
			return m_lastIndex + 1;
		}

		public override BTreeLeafNode FirstLeafNode()
		{
			return this;
		}

		public override BTreeLeafNode LastLeafNode()
		{
			return this;
		}

		/// <summary>
		/// Number of entries less than key in this leaf.
		/// </summary>
		internal int LowerBound(IComparable key)
		{
			int lo = 0;
			int hi = m_lastIndex;
			while (lo <= hi)
			{
				int mid = (lo + hi) / 2;
				if (key.CompareTo(m_items[mid].Key) <= 0)
					hi = mid - 1;
				else
					lo = mid + 1;
			}
			return lo;
		}

		/// <summary>
		/// Splits this leaf in two: the upper half moves to a new right sibling and the middle
		/// entry moves up into the parent as their separator. The parent must exist (BTree.RootIsFull
		/// gives the root one before calling this); a parent that fills up splits in turn.
		/// </summary>
		public override void Split()
		{
			Debug.Assert(m_parentNode != null);
			Debug.Assert(m_lastIndex >= 2);

			int mid = (m_lastIndex + 1) / 2;
			BTreeEntry separator = m_items[mid];
			BTreeLeafNode right = new BTreeLeafNode(m_parentNode, null, m_parentTree);
			int j = 0;
			for (int i = mid + 1; i <= m_lastIndex; i++)
			{
				right.m_items[j++] = m_items[i];
				m_items[i] = null;
			}
			right.m_lastIndex = j - 1;
			m_items[mid] = null;
			m_lastIndex = mid - 1;

			m_parentNode.InsertAfterChild(this, separator, right);
		}

		// --- helpers for the parent's rebalancing ---

		internal void AppendEntry(BTreeEntry obj)
		{
			m_items[++m_lastIndex] = obj;
		}

		internal void PrependEntry(BTreeEntry obj)
		{
			for (int i = m_lastIndex; i >= 0; i--)
				m_items[i + 1] = m_items[i];
			m_items[0] = obj;
			m_lastIndex++;
		}

		internal BTreeEntry TakeFirstEntry()
		{
			BTreeEntry first = m_items[0];
			for (int i = 0; i < m_lastIndex; i++)
				m_items[i] = m_items[i + 1];
			m_items[m_lastIndex--] = null;
			return first;
		}

		internal BTreeEntry TakeLastEntry()
		{
			BTreeEntry last = m_items[m_lastIndex];
			m_items[m_lastIndex--] = null;
			return last;
		}
	}
}
