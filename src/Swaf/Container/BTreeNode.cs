/*
 * Base for the leaf and inner nodes of a BTree. Each node knows its parent inner node, its owning
 * tree and the index of its last used slot, and subclasses supply search, insert, removal,
 * splitting and positional access.
 */
using System;
using System.Diagnostics;

namespace Swaf.Container
{
	/// <summary>
	/// Summary description for BTreeNode.
	/// </summary>
    [Serializable]
	abstract class BTreeNode
	{
		internal		int				m_lastIndex;
		internal		BTreeInnerNode	m_parentNode;
		protected		BTree			m_parentTree;

		public BTreeNode(BTreeInnerNode p, BTree t)
		{
			// -1 marks a node with no entries.
			m_lastIndex = -1;
			m_parentNode = p;
			// Only the root has no parent and takes the tree directly; every other node inherits
			// the tree from its parent.
			if (p == null)
			{
				// special case for root.
				Debug.Assert(t != null);
				m_parentTree = t;
			}
			else
				m_parentTree = p.m_parentTree;
		}
		public abstract bool IsLeaf {get;}
		public abstract void			Add(BTreeEntry obj, int index);
		public abstract void			Add(BTreeEntry obj, int index, bool replaceAtIndex);
		public abstract void			Remove(int index);
		public abstract BTreeEntry		GetKey(int index);
		/// <summary>
		/// Changes the value inside the existing entry, leaving its key and position untouched.
		/// </summary>
		public void UpdateValue(int idx, object val)
		{
			BTreeEntry thisKey = GetKey(idx);
			thisKey.Value = val;
		}
		public abstract BTreeEntry this[int i] {get;}
		public abstract object			Found(IComparable key, ref BTreeNode which, ref int where);
		public abstract bool			Contains(IComparable key, ref BTreeNode which, ref int where);
		public abstract int				FindRank(IComparable key, bool useClosestMatch);
		public abstract int				Count();
		public abstract BTreeLeafNode	FirstLeafNode();
		public abstract BTreeLeafNode	LastLeafNode();
		public abstract void			Split();
		public virtual BTree GetParentTree()
		{
			return m_parentTree;
		}
	}
}
