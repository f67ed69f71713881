/*
 * Stores key/value entries in an ordered B-tree. The node classes do the searching, splitting and
 * merging, while BTree owns the root, the entry count and the size limits the nodes read. Every
 * public read takes a shared ReaderWriterLock, and every insert or removal takes it exclusively,
 * so node code runs under the tree lock. RootIsFull, RootIsEmpty, IncrCount and DecrCount are
 * internal hooks for growing or shrinking the tree by one level and for keeping Count current.
 * Serialization stores only size, order, duplicate flag and root; Init rebuilds the lock and the
 * limits.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Swaf.Container
{
	/// <summary>
	/// Raised for misuse of the tree, such as an order below 3 or a null key.
	/// </summary>
	[Serializable]
	public class BTreeException : BaseException
	{
		public BTreeException(string msg) : base(msg)
		{
		}
		public BTreeException(string msg, Exception innerException) : base(msg, innerException)
		{
		}
		public BTreeException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}
	/// <summary>
	/// A class to manage B-Trees of arbitrary size.
	/// </summary>
    [Serializable]
    public class BTree : System.Runtime.Serialization.ISerializable
	{
		/// <summary>
		/// Number of stored entries, reported by Count and used by Last.
		/// </summary>
		private		int				m_size;
		private		int				m_order = 3;
		internal	BTreeNode		m_rootNode;
		/// <summary>
		/// Slot count per node: twice order+1, for example 8 for order 3.
		/// </summary>
		private		int				m_order2;
		internal	int				m_innerLowWaterMark;
		internal	int				m_leafLowWaterMark;
		internal	int				m_innerMaxIndex;
		internal	int				m_leafMaxIndex;
		private		bool			m_allowDuplicateKeys;
		/// <summary>
		/// Milliseconds any tree waits for its lock; one value shared by all instances.
		/// </summary>
		internal	static int				s_waitTimeout = 300;
		[NonSerialized]
		private		ReaderWriterLock		m_rootLock;

		/// <summary>
		/// Derives the node limits from order. For order 3 this gives m_order2 = 8, m_leafMaxIndex
		/// = 7, m_innerMaxIndex = 3, m_leafLowWaterMark = 7/2-1 = 2 and m_innerLowWaterMark = 2/2 =
		/// 1.
		/// </summary>
		private void Init(int order, bool allowDuplicateKeys)
		{
			if (order < 3)
				throw new BTreeException("order must be at least 3");
			
			m_order = order;
			/* Make room for m_order+1 keys. */
			m_order2 = 2 * (m_order + 1);

			/* Calculate max indexes.
			 * Note that some extra room is given to all nodes, so that they can be
			 * filled, and then a new item can be added in a batch manner,
			 * before any expensive maintenance is done to the tree structure.
			 */
			m_leafMaxIndex = m_order2 - 1;
			m_innerMaxIndex = m_order;
			m_leafLowWaterMark = (int)(((m_leafMaxIndex+1-1) / 2) - 1);
			m_innerLowWaterMark = (int)((m_order-1) / 2);
			m_allowDuplicateKeys = allowDuplicateKeys;
			m_rootLock = new ReaderWriterLock();
		}
		/// <summary>
		/// Grows the tree by one level: a new inner node built around the old root is installed as
		/// root before the old root is split.
		/// </summary>
		internal void RootIsFull()
		{
			BTreeNode oldRootNode = m_rootNode;
			m_rootNode = new BTreeInnerNode(null, this, oldRootNode);
			Debug.Assert(m_rootNode != null);
			oldRootNode.Split();
		}
		internal void RootIsEmpty()
		{
			/* This must be done, to prevent future splitting (down below) from destroying
			 * values. 
			 * This occurs when the root node has been given a useless value by a split,
			 * and the root must be replaced before future insertion is to occure.
			 */
			if (m_rootNode.IsLeaf)
			{
				/* Root node is leaf... no items make root node the top! */
				BTreeLeafNode thisLeaf = (BTreeLeafNode)m_rootNode;
				Debug.Assert(thisLeaf.Psize() == 0);
				// An empty leaf root means the tree holds nothing, so the root is dropped and the
				// next Add starts a fresh leaf.
				m_rootNode = null;
			}
			else
			{
				BTreeInnerNode thisNode = (BTreeInnerNode)m_rootNode;
				Debug.Assert(thisNode.Psize() == 0);
				// An emptied inner root keeps only its first child, which is promoted and detached
				// from its former parent.
				m_rootNode = thisNode.GetTree(0);
				m_rootNode.m_parentNode = null;
			}
		}
		internal protected void IncrCount()
		{
			m_size++;
		}
		internal protected void DecrCount()
		{
			m_size--;
		}
		/// <summary>
		/// Duplicate keys are allowed unless the two-argument constructor says otherwise; order
		/// defaults to 3.
		/// </summary>
		public BTree(int order)
		{
			Init(order, true);
		}
		public BTree() : this(3)
		{
		}
		public BTree(bool allowDuplicates) : this(3, allowDuplicates)
		{
		}
		public BTree(int order, bool allowDuplicates)
		{
			Init(order, allowDuplicates);
		}

		public int Count
		{
			get { return m_size; }
		}
        public object FindObject(IComparable key)
		{
			// The lock field is not serialized, so it is created here if absent.
			if (m_rootLock == null)
				m_rootLock = new ReaderWriterLock();
			// ReaderWriterLock throws ApplicationException if the lock is not granted within
			// s_waitTimeout milliseconds.
			m_rootLock.AcquireReaderLock(s_waitTimeout);
			try
			{
				if (m_rootNode == null)
					return null;

				// Found and Contains report the matching node and slot through these refs; plain
				// lookups discard them.
				BTreeNode		dummyNodeRef = null;
				int		dummyWhere = 0;
				return m_rootNode.Found(key, ref dummyNodeRef, ref dummyWhere);
			}
			finally
			{
				m_rootLock.ReleaseReaderLock();
			}
		}
		public bool Contains(IComparable key)
		{
			if (m_rootLock == null)
				m_rootLock = new ReaderWriterLock();

			m_rootLock.AcquireReaderLock(s_waitTimeout);
			try
			{
				if (m_rootNode == null)
					return false;

				BTreeNode	dummyNodeRef = null;
				int			dummyWhere = 0;

				return m_rootNode.Contains(key, ref dummyNodeRef, ref dummyWhere);
			}
			finally
			{
				m_rootLock.ReleaseReaderLock();
			}
		}
		public BTreeIterator MakeIterator(bool moveForward)
		{
			return new BTreeIterator(this, moveForward);
		}
		public void Add(IComparable key, object obj)
		{
			// The null-key check runs inside try, so the writer lock is still released when it
			// throws.
			m_rootLock.AcquireWriterLock(s_waitTimeout);
			try
			{
				if (key == null)
					throw new BTreeException("Cannot use null as key value");

				/* No root node... create it and return. */
				if (m_rootNode == null)
				{
					// First entry: a single leaf becomes the root, and the count is bumped here
					// directly.
					m_rootNode = new BTreeLeafNode(null, new BTreeEntry(key, obj), this);
					Debug.Assert(m_rootNode != null);
					IncrCount();
				}
				else
				{
					BTreeNode	thisNode = null;
					int			thisWhere = 0;

					// Contains yields the node and slot where the key sits or belongs. With
					// duplicates disallowed and a match, the entry's value is replaced and Count
					// is unchanged; otherwise a new entry is inserted at that slot.
					bool	foundIt = m_rootNode.Contains(key, ref thisNode, ref thisWhere);
					Debug.Assert(thisNode != null);
					if (m_allowDuplicateKeys == false && foundIt == true)
						thisNode.UpdateValue(thisWhere, obj);
					else
						thisNode.Add(new BTreeEntry(key, obj), thisWhere, false);
				}
			}
			finally
			{
				m_rootLock.ReleaseWriterLock();
			}
		}
		internal void validateAllParentage()
		{
			// Debug check that walks every inner node below the root and asks each one to validate
			// its parentage.
			if (m_rootNode is BTreeInnerNode)
				validateNodeParentage((BTreeInnerNode)m_rootNode);
		}
		internal void validateNodeParentage(BTreeInnerNode node)
		{
			for (int i=0; i <= node.m_lastIndex; i++)
			if (node.m_items[i].m_parentTree is BTreeInnerNode)
			{
				((BTreeInnerNode)node.m_items[i].m_parentTree).validateParentage();
				validateNodeParentage((BTreeInnerNode)node.m_items[i].m_parentTree);
			}
		}
        public object Remove(IComparable key)
		{
			m_rootLock.AcquireWriterLock(s_waitTimeout);
			try
			{
				if (m_rootNode == null)
					return null;

				BTreeNode				thisNode = null;
				int				where = 0;
				
				// Found yields the stored value with its node and slot; null means there is no
				// such key, and nothing is changed.
				object			removed = m_rootNode.Found(key, ref thisNode, ref where);

				if (removed == null)
					return null;

				Debug.Assert(thisNode != null);
				thisNode.Remove(where);
				return removed;
			}
			finally
			{
				m_rootLock.ReleaseWriterLock();
			}
		}
        public object At(int idx)
		{
			m_rootLock.AcquireReaderLock(s_waitTimeout);
			try
			{
				// Returns the BTreeEntry at that sorted position, not its bare value, and needs a
				// non-empty tree.
				return m_rootNode[idx];
			}
			finally
			{
				m_rootLock.ReleaseReaderLock();
			}
		}
        public object First()
		{
			m_rootLock.AcquireReaderLock(s_waitTimeout);
			try
			{
				return m_rootNode[0];
			}
			finally
			{
				m_rootLock.ReleaseReaderLock();
			}
		}
        public object Last()
		{
			m_rootLock.AcquireReaderLock(s_waitTimeout);
			try
			{
				// Position m_size-1 holds the largest key; with 5 entries it reads index 4.
				return m_rootNode[m_size-1];
			}
			finally
			{
				m_rootLock.ReleaseReaderLock();
			}
		}
		public int Order()
		{
			return m_order;
		}

		public BTreeEntry this[int i]
		{
			get
			{
				m_rootLock.AcquireReaderLock(s_waitTimeout);
				try
				{
					return m_rootNode[i];
				}
				finally
				{
					m_rootLock.ReleaseReaderLock();
				}
			}
		}

        public int Rank(IComparable key, bool useClosestMatch)
		{
			m_rootLock.AcquireReaderLock(s_waitTimeout);
			try
			{
				// Returns -1 for an empty tree; otherwise the node code ranks the key, with
				// useClosestMatch passed through.
				if (m_rootNode == null)
					return -1;

				return m_rootNode.FindRank(key, useClosestMatch);
			}
			finally
			{
				m_rootLock.ReleaseReaderLock();
			}
		}
        public BTree(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // Size is read before Init, which leaves m_size alone while it rebuilds the limits and
            // the lock from the stored order and duplicate flag.
            m_size= info.GetInt32("s");
            Init(info.GetInt32("o"), info.GetBoolean("d"));
            m_rootNode = (BTreeNode)info.GetValue("r",typeof(BTreeNode));
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // The short names s, o, d and r must match those read by the deserializing
            // constructor.
            info.AddValue("s", m_size);
            info.AddValue("o", m_order);
            info.AddValue("d", m_allowDuplicateKeys);
            info.AddValue("r", m_rootNode);
        }
    }
}
