namespace Swaf.Container {

	using System;
	
	[Serializable()]
	class BTreeItem {

	// BTreeItem is an internal inner class of BTreeInnerNode. It is a glass to hold the
	// the keys of the node and the pointers to the children nodes.

	// attributes are not public since this is and should be internal to the BTree class only
		internal int m_numKeysInTree;
		internal BTreeEntry m_key;
		/// <summary>
		/// Despite the name, this is the child node this item points to.
		/// </summary>
		internal BTreeNode m_parentTree;

		public BTreeItem() {}

		public BTreeItem(BTreeItem item) {
			m_numKeysInTree = item.m_numKeysInTree;
			m_key = item.m_key;
			m_parentTree = item.m_parentTree;
		}

		public BTreeItem(BTreeNode n, BTreeEntry obj) {
			// The child's count plus one for the entry this item carries.
			m_numKeysInTree = n.Count()+1;	// for now N tree node's count is 0 plus 1 for the root obj
			m_parentTree = n;
			m_key = obj;
		}

		public void AssignFrom(BTreeItem item)	{
			m_numKeysInTree = item.m_numKeysInTree;
			m_key = item.m_key;
			m_parentTree = item.m_parentTree;
		}
	}
}
