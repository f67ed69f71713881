namespace Swaf.Container {

	using System;

	[Serializable()]
	abstract class BTreeNode {
		// The leaf and inner nodes are similar enough that some methods are common to both, so
		// we make an abstract base class that contains the shared methods and fields.
		internal int m_lastIndex = -1;		// num items in node minus 1, or index of last item
										// in the node's Items array
		internal BTreeInnerNode m_parentNode;
		protected BTree m_parentTree;

		/// <summary>
		/// Only the root has no parent node; every other node takes its owning tree from its
		/// parent.
		/// </summary>
		public BTreeNode(BTreeInnerNode p, BTree t) {
			if (p == null) {
				m_parentTree = t;	// special case for the root node
			} else {
				m_parentNode = p;
				m_parentTree = p.m_parentTree;
			}
		}

		public abstract bool IsLeaf {get;}

		public abstract void Add  (BTreeEntry obj, int index);
		public abstract void Add  (BTreeEntry obj, int index, bool replaceAtIndex);
		public abstract void Remove  (int index);
		public abstract BTreeEntry GetKey (int index);
		public abstract BTreeEntry this [int i] {get;}
		public abstract object Found(IComparable key, 
			ref BTreeNode which, ref int where);
		public abstract bool Contains(IComparable key, 
			ref BTreeNode which, ref int where);
		public abstract int FindRank(IComparable key, bool useClosestMatch);
		public abstract int Count();
		public abstract BTreeLeafNode FirstLeafNode(); 
		public abstract BTreeLeafNode LastLeafNode();
		public abstract void Split();

		/// <summary>
		/// Replaces the value in place; the key and its position are untouched, so ordering still
		/// holds.
		/// </summary>
		public void UpdateValue(int idx, object val) {
			BTreeEntry E = GetKey(idx);
			E.Value = val;
		}

		public virtual BTree GetParentTree() {
			return m_parentTree;
	   }
	}
}
