using System;
using System.Diagnostics;

namespace Swaf.Container
{
	/// <summary>
	/// An inner node of the BTree. m_items[0..m_lastIndex] hold the children in key order:
	/// item 0 carries only a subtree, every later item i carries an entry (m_key) followed by
	/// its subtree, so the node reads tree0, key1, tree1, key2, tree2, ...
	/// </summary>
	/// <remarks>
	/// The entries in inner nodes are real entries of the tree, each stored once. Each item's
	/// m_numKeysInTree is the number of entries in its subtree plus one for its own key (item 0
	/// has no key), which gives positional access and ranks in O(log n).
	/// The array has m_innerMaxIndex+1 slots; when it fills the node splits (or the tree grows a
	/// new root). A non-root node with fewer than m_innerLowWaterMark keys borrows from or merges
	/// with a sibling; a root left with no key hands its only child to the tree as the new root.
	/// </remarks>
	[Serializable]
	class BTreeInnerNode : BTreeNode
	{
		internal		BTreeItem[]		m_items;

		/// <summary>
		/// Builds an inner node whose only child is oneChild (BTree.RootIsFull uses this to put a
		/// new root above the old one); with a null child the node is left empty to be filled.
		/// </summary>
		public BTreeInnerNode(BTreeInnerNode p, BTree t, BTreeNode oneChild) : base(p, t)
		{
			m_items = new BTreeItem[m_parentTree.m_innerMaxIndex + 1];
			if (oneChild != null)
			{
				m_items[0] = MakeItem(oneChild, null);
				oneChild.m_parentNode = this;
				m_lastIndex = 0;
			}
		}

		public override bool IsLeaf
		{
			get { return false; }
		}

		/// <summary>
		/// Number of keys in this node (BTree.RootIsEmpty expects 0 when only one child is left).
		/// </summary>
		internal int Psize()
		{
			return m_lastIndex;
		}

		/// <summary>
		/// The subtree held by item index.
		/// </summary>
		internal BTreeNode GetTree(int index)
		{
			return m_items[index].m_parentTree;
		}

		public override void Add(BTreeEntry obj, int index)
		{
			Add(obj, index, false);
		}

		/// <summary>
		/// Inserts obj just before the key at index, that is at the end of the subtree left of it
		/// (this is where BTree.Add puts a duplicate of a key found in an inner node); an index
		/// of 0 or less inserts in front of everything below. With replaceAtIndex the key at
		/// index is replaced instead.
		/// </summary>
		public override void Add(BTreeEntry obj, int index, bool replaceAtIndex)
		{
			if (replaceAtIndex)
			{
				if (index < 1 || index > m_lastIndex)
					throw new IndexOutOfRangeException();
				m_items[index].m_key = obj;
				return;
			}
			if (index > m_lastIndex + 1)
				throw new IndexOutOfRangeException();
			BTreeLeafNode leaf;
			if (index <= 0)
			{
				leaf = GetTree(0).FirstLeafNode();
				leaf.Add(obj, 0);
			}
			else
			{
				leaf = GetTree(index - 1).LastLeafNode();
				leaf.Add(obj, leaf.m_lastIndex + 1);
			}
		}

		/// <summary>
		/// Removes the key at index: the first entry of the subtree to its right (its successor)
		/// takes its place and is removed from its leaf, which rebalances as needed.
		/// </summary>
		public override void Remove(int index)
		{
			if (index < 1 || index > m_lastIndex)
				throw new IndexOutOfRangeException();
			BTreeLeafNode leaf = GetTree(index).FirstLeafNode();
			m_items[index].m_key = leaf.m_items[0];
			leaf.Remove(0);
		}

		public override BTreeEntry GetKey(int index)
		{
			if (index < 1 || index > m_lastIndex)
				throw new IndexOutOfRangeException();
			return m_items[index].m_key;
		}

		/// <summary>
		/// The i-th entry (in key order) of the subtree rooted here.
		/// </summary>
		public override BTreeEntry this[int i]
		{
			get
			{
				if (i < 0)
					throw new IndexOutOfRangeException();
				int n = m_items[0].m_numKeysInTree;
				if (i < n)
					return GetTree(0)[i];
				i -= n;
				for (int j = 1; j <= m_lastIndex; j++)
				{
					if (i == 0)
						return m_items[j].m_key;
					n = m_items[j].m_numKeysInTree;
					if (i < n)
						return GetTree(j)[i - 1];
					i -= n;
				}
				throw new IndexOutOfRangeException();
			}
		}

		public override object Found(IComparable key, ref BTreeNode which, ref int where)
		{
			if (Contains(key, ref which, ref where))
				return which.GetKey(where).Value;
			return null;
		}

		/// <summary>
		/// Looks for key here and below. If found, which/where give the node and index holding it
		/// (possibly this inner node); if not, the leaf and index where it would be inserted.
		/// </summary>
		public override bool Contains(IComparable key, ref BTreeNode which, ref int where)
		{
			int lo = 1;
			int hi = m_lastIndex;
			while (lo <= hi)
			{
				int mid = (lo + hi) / 2;
				int cmp = key.CompareTo(m_items[mid].m_key.Key);
				if (cmp == 0)
				{
					which = this;
					where = mid;
					return true;
				}
				if (cmp < 0)
					hi = mid - 1;
				else
					lo = mid + 1;
			}
			// lo is the first key greater than key; it belongs in the subtree left of that key.
			return GetTree(lo - 1).Contains(key, ref which, ref where);
		}

		/// <summary>
		/// Rank of the first entry equal to key; otherwise, with useClosestMatch, the rank of the
		/// last entry less than key (-1 if none), else -1.
		/// </summary>
		public override int FindRank(IComparable key, bool useClosestMatch)
		{
			return RankFromLowerBound(this, key, useClosestMatch);
		}

		/// <summary>
		/// Number of entries below.
		/// </summary>
		public override int Count()
		{
			int n = 0;
			for (int i = 0; i <= m_lastIndex; i++)
				n += m_items[i].m_numKeysInTree;
			return n;
		}

		public override BTreeLeafNode FirstLeafNode()
		{
			return GetTree(0).FirstLeafNode();
		}

		public override BTreeLeafNode LastLeafNode()
		{
			return GetTree(m_lastIndex).LastLeafNode();
		}

		/// <summary>
		/// Splits this full node in two around its middle key: the keys after it, with their
		/// subtrees, move to a new right sibling and the middle key moves up into the parent.
		/// The parent must exist (BTree.RootIsFull gives the root one before calling this).
		/// </summary>
		public override void Split()
		{
			Debug.Assert(m_parentNode != null);
			Debug.Assert(m_lastIndex >= 2);

			int mid = m_lastIndex / 2 + 1;
			BTreeEntry separator = m_items[mid].m_key;
			BTreeInnerNode right = new BTreeInnerNode(m_parentNode, m_parentTree, null);

			right.m_items[0] = MakeItem(GetTree(mid), null);
			int j = 1;
			for (int i = mid + 1; i <= m_lastIndex; i++)
				right.m_items[j++] = m_items[i];
			right.m_lastIndex = j - 1;
			for (int i = mid; i <= m_lastIndex; i++)
				m_items[i] = null;
			m_lastIndex = mid - 1;
			for (int i = 0; i <= right.m_lastIndex; i++)
				right.GetTree(i).m_parentNode = right;

			m_parentNode.InsertAfterChild(this, separator, right);
		}

		/// <summary>
		/// Checks that every child points back at this node and that the item counts match the
		/// subtrees (used by BTree.validateNodeParentage).
		/// </summary>
		internal void validateParentage()
		{
			for (int i = 0; i <= m_lastIndex; i++)
			{
				BTreeNode child = GetTree(i);
				if (child == null || child.m_parentNode != this)
					throw new BTreeException("BTree child " + i + " does not point back to its parent node");
				if (i > 0 && m_items[i].m_key == null)
					throw new BTreeException("BTree inner node item " + i + " has no key");
				if (m_items[i].m_numKeysInTree != child.Count() + (i == 0 ? 0 : 1))
					throw new BTreeException("BTree inner node item " + i + " has a wrong entry count");
			}
		}

		// --- structure maintenance ---

		private static BTreeItem MakeItem(BTreeNode tree, BTreeEntry key)
		{
			BTreeItem item = new BTreeItem();
			item.m_parentTree = tree;
			item.m_key = key;
			item.m_numKeysInTree = tree.Count() + (key == null ? 0 : 1);
			return item;
		}

		private int IndexOf(BTreeNode child)
		{
			for (int i = 0; i <= m_lastIndex; i++)
				if (m_items[i].m_parentTree == child)
					return i;
			throw new BTreeException("BTree node is not a child of its parent node");
		}

		private void RecountItem(int i)
		{
			m_items[i].m_numKeysInTree = GetTree(i).Count() + (i == 0 ? 0 : 1);
		}

		/// <summary>
		/// Adds delta to the entry count of every item on the path from node up to the root.
		/// </summary>
		internal static void AdjustAncestorCounts(BTreeNode node, int delta)
		{
			BTreeInnerNode p = node.m_parentNode;
			while (p != null)
			{
				p.m_items[p.IndexOf(node)].m_numKeysInTree += delta;
				node = p;
				p = p.m_parentNode;
			}
		}

		/// <summary>
		/// Number of entries less than key in the subtree rooted at node.
		/// </summary>
		private static int LowerBound(BTreeNode node, IComparable key)
		{
			int rank = 0;
			while (!node.IsLeaf)
			{
				BTreeInnerNode inner = (BTreeInnerNode)node;
				// first key index i with key <= k_i; everything before subtree i-1 is less than key.
				int lo = 1;
				int hi = inner.m_lastIndex;
				while (lo <= hi)
				{
					int mid = (lo + hi) / 2;
					if (key.CompareTo(inner.m_items[mid].m_key.Key) <= 0)
						hi = mid - 1;
					else
						lo = mid + 1;
				}
				for (int i = 0; i < lo - 1; i++)
					rank += inner.m_items[i].m_numKeysInTree;
				if (lo > 1)
					rank++;		// the key of item lo-1
				node = inner.GetTree(lo - 1);
			}
			return rank + ((BTreeLeafNode)node).LowerBound(key);
		}

		internal static int RankFromLowerBound(BTreeNode node, IComparable key, bool useClosestMatch)
		{
			int lb = LowerBound(node, key);
			if (lb < node.Count() && key.CompareTo(node[lb].Key) == 0)
				return lb;
			return useClosestMatch ? lb - 1 : -1;
		}

		/// <summary>
		/// Puts key and newChild right after child (after a split of child), fixes the counts of
		/// both items and splits this node in turn if it is now full.
		/// </summary>
		internal void InsertAfterChild(BTreeNode child, BTreeEntry key, BTreeNode newChild)
		{
			int idx = IndexOf(child);
			Debug.Assert(m_lastIndex < m_items.Length - 1);
			for (int i = m_lastIndex; i > idx; i--)
				m_items[i + 1] = m_items[i];
			newChild.m_parentNode = this;
			m_items[idx + 1] = MakeItem(newChild, key);
			m_lastIndex++;
			RecountItem(idx);

			if (m_lastIndex == m_parentTree.m_innerMaxIndex)
			{
				if (m_parentNode == null)
					m_parentTree.RootIsFull();
				else
					Split();
			}
		}

		/// <summary>
		/// Called when child has fallen below its low water mark: it borrows one entry (through
		/// the separating key) from a sibling that can spare it, or else is merged with a
		/// sibling. A merge takes a key from this node, which may in turn run low or, as root,
		/// empty out.
		/// </summary>
		internal void ChildIsLow(BTreeNode child)
		{
			int idx = IndexOf(child);
			bool leaf = child.IsLeaf;
			int lowWater = leaf ? m_parentTree.m_leafLowWaterMark : m_parentTree.m_innerLowWaterMark;

			if (idx > 0 && GetTree(idx - 1).m_lastIndex > lowWater)
			{
				if (leaf)
					BorrowFromLeftLeaf(idx);
				else
					BorrowFromLeftInner(idx);
				return;
			}
			if (idx < m_lastIndex && GetTree(idx + 1).m_lastIndex > lowWater)
			{
				if (leaf)
					BorrowFromRightLeaf(idx);
				else
					BorrowFromRightInner(idx);
				return;
			}
			if (m_lastIndex == 0)
				return;		// no sibling at all; only a root being emptied can get here

			MergeChildren(idx > 0 ? idx - 1 : idx);

			if (m_parentNode == null)
			{
				if (m_lastIndex == 0)
					m_parentTree.RootIsEmpty();
			}
			else if (m_lastIndex < m_parentTree.m_innerLowWaterMark)
				m_parentNode.ChildIsLow(this);
		}

		private void BorrowFromLeftLeaf(int idx)
		{
			BTreeLeafNode left = (BTreeLeafNode)GetTree(idx - 1);
			BTreeLeafNode child = (BTreeLeafNode)GetTree(idx);
			child.PrependEntry(m_items[idx].m_key);
			m_items[idx].m_key = left.TakeLastEntry();
			RecountItem(idx - 1);
			RecountItem(idx);
		}

		private void BorrowFromRightLeaf(int idx)
		{
			BTreeLeafNode child = (BTreeLeafNode)GetTree(idx);
			BTreeLeafNode right = (BTreeLeafNode)GetTree(idx + 1);
			child.AppendEntry(m_items[idx + 1].m_key);
			m_items[idx + 1].m_key = right.TakeFirstEntry();
			RecountItem(idx);
			RecountItem(idx + 1);
		}

		private void BorrowFromLeftInner(int idx)
		{
			BTreeInnerNode left = (BTreeInnerNode)GetTree(idx - 1);
			BTreeInnerNode child = (BTreeInnerNode)GetTree(idx);

			// the child's first subtree moves right, under the separator coming down
			for (int i = child.m_lastIndex; i >= 0; i--)
				child.m_items[i + 1] = child.m_items[i];
			child.m_lastIndex++;
			child.m_items[1] = MakeItem(child.m_items[1].m_parentTree, m_items[idx].m_key);

			// the left sibling's last subtree becomes the child's first one
			BTreeItem moved = left.m_items[left.m_lastIndex];
			left.m_items[left.m_lastIndex] = null;
			left.m_lastIndex--;
			child.m_items[0] = MakeItem(moved.m_parentTree, null);
			moved.m_parentTree.m_parentNode = child;
			m_items[idx].m_key = moved.m_key;

			RecountItem(idx - 1);
			RecountItem(idx);
		}

		private void BorrowFromRightInner(int idx)
		{
			BTreeInnerNode child = (BTreeInnerNode)GetTree(idx);
			BTreeInnerNode right = (BTreeInnerNode)GetTree(idx + 1);

			// the separator comes down with the right sibling's first subtree
			BTreeNode movedTree = right.GetTree(0);
			child.m_items[child.m_lastIndex + 1] = MakeItem(movedTree, m_items[idx + 1].m_key);
			child.m_lastIndex++;
			movedTree.m_parentNode = child;

			// the right sibling's first key goes up; its subtree becomes the sibling's first one
			m_items[idx + 1].m_key = right.m_items[1].m_key;
			right.m_items[0] = MakeItem(right.GetTree(1), null);
			for (int i = 1; i < right.m_lastIndex; i++)
				right.m_items[i] = right.m_items[i + 1];
			right.m_items[right.m_lastIndex] = null;
			right.m_lastIndex--;

			RecountItem(idx);
			RecountItem(idx + 1);
		}

		/// <summary>
		/// Merges child idx+1 into child idx, with the separating key between them.
		/// </summary>
		private void MergeChildren(int idx)
		{
			BTreeNode left = GetTree(idx);
			BTreeNode right = GetTree(idx + 1);
			BTreeEntry separator = m_items[idx + 1].m_key;

			if (left.IsLeaf)
			{
				BTreeLeafNode l = (BTreeLeafNode)left;
				BTreeLeafNode r = (BTreeLeafNode)right;
				l.AppendEntry(separator);
				for (int i = 0; i <= r.m_lastIndex; i++)
					l.AppendEntry(r.m_items[i]);
			}
			else
			{
				BTreeInnerNode l = (BTreeInnerNode)left;
				BTreeInnerNode r = (BTreeInnerNode)right;
				l.m_items[++l.m_lastIndex] = MakeItem(r.GetTree(0), separator);
				r.GetTree(0).m_parentNode = l;
				for (int i = 1; i <= r.m_lastIndex; i++)
				{
					l.m_items[++l.m_lastIndex] = r.m_items[i];
					r.GetTree(i).m_parentNode = l;
				}
			}

			for (int i = idx + 1; i < m_lastIndex; i++)
				m_items[i] = m_items[i + 1];
			m_items[m_lastIndex] = null;
			m_lastIndex--;
			RecountItem(idx);
		}
	}
}
