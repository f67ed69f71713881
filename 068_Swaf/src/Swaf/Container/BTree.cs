using System;
using System.Runtime.Serialization;
using System.Threading;

namespace Swaf.Container
{

// Implementation notes.
// The tree is a B tree where all objects are stored at the leaf nodes as well
// as keys in the inner nodes. Ideally the height of the tree
// will be ceiling of log base m/2 of n where m is the tree id and n is the number
// of objects keyed on the tree.
// I do not attempt to make the tree construction or keyspace balanced.
//
// Some terminology of this class is as follows:
// Order or Order of the Tree:
//	 is the maximum number of children that an internal node of the tree can have.
//   The number of keys in an inner node is always one less than Order
//
// Low water mark
//   is the minimum number of keys that a an inner node can have it is order divided
//   by two, minus 1.
//


// the BTree data structure stores sorted data in an efficient manner
// it will hold up to max int (2.1 billion) items

// the leaf entries at the bottom of the tree are the id of where the data is stored

[Serializable()]
public class BTree : 
	System.Runtime.Serialization.ISerializable
{
	private int m_order=3;
	private int m_size;
	internal BTreeNode m_rootNode=null;
	/// <summary>
	/// For order 3 this is 8, so a leaf holds up to 8 entries (max index 7) while an inner node
	/// holds up to order + 1 items.
	/// </summary>
	private int m_order2;							// 2*(order+1)
	internal int m_innerLowWaterMark;
	internal int m_leafLowWaterMark;
	internal int m_innerMaxIndex;
	internal int m_leafMaxIndex;
	private bool m_allowDuplicateKeys;
	[NonSerialized()]
	private ReaderWriterLock m_rootLock;
	internal static int s_waitTimeout=300;

	private void Init(int order, bool allowDuplicateKeys)
	{
		// Orders below 3 would leave an inner low water mark of zero or less.
		if (order < 3)
		{
			throw(new BTreeException("order must be at least 3"));
		}

		m_order = order;

		m_order2 = 2*(m_order+1);
		m_leafMaxIndex = m_order2-1;
		m_innerMaxIndex = m_order;

		// For order 3 the leaf low water mark is 3 and the inner one is 1.
		m_leafLowWaterMark  = ((m_leafMaxIndex + 1) - 1) / 2 - 1;
		m_innerLowWaterMark = (m_order - 1) / 2;
		m_allowDuplicateKeys = allowDuplicateKeys;
		m_rootLock = new ReaderWriterLock();
	}

	public BTree(int order)
	{
		Init(order,true);
	}

	public BTree() : this(3) {}

	public BTree(bool allowDuplicates) : this(3, allowDuplicates) {}

	public BTree (int order, bool allowDuplicates)
	{
		Init(order,allowDuplicates);
	}


	// Count gets the number of items in the tree:
	public int Count { get { return m_size; } } 

	// FindObject and Contains are just utility methods not essential to the tree

	// FindObject returns the object associated with a key, or null if no
	// exact match is found

	public object FindObject(IComparable key) 
	{
		// The lock is not serialized, so a deserialized tree may reach here without one; it is
		// created lazily. Add, Remove and the positional readers rely on Init having set it.
		if (m_rootLock == null)
		{
			m_rootLock = new ReaderWriterLock();
		}

		// Acquire throws if the lock is not granted within s_waitTimeout milliseconds, before the
		// try, so no release is attempted.
		m_rootLock.AcquireReaderLock(s_waitTimeout);
	
		try
		{
			if (m_rootNode == null)	
			{
				return null;
			}		
			else
			{
				BTreeNode node = null;
				int where=0;
				return m_rootNode.Found(key, ref node, ref where);
			}
		}
		finally
		{
			m_rootLock.ReleaseReaderLock();
		}
	}



	// Contains returns true if the current query is in the table, always.
	public bool Contains(IComparable key) 
	{
		if (m_rootLock == null)
		{
			m_rootLock = new ReaderWriterLock();
		}

		m_rootLock.AcquireReaderLock(s_waitTimeout);
	
		try
		{
			if (m_rootNode == null)	
			{
				return false;
			}		
			else
			{
				BTreeNode node = null;
				int where=0;
				return m_rootNode.Contains(key, ref node, ref where);
			}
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


	// the Add method is where all the action happens, the entire recursion of
	// inserting is driven by this method, if we know this function we know all,
	// and vice-versa...
	//
	// It takes some getting used to how the tree is structured overall because 
	// there is no explicit "add items to the tree" code, the recursion happens
	// internally and by itself.
	public void Add  (IComparable key, object obj) 
	{
		m_rootLock.AcquireWriterLock(s_waitTimeout);	

		try
		{	
			if (key==null)
			{
				throw(new BTreeException("Cannot use null as key value"));
			}

			// if we are the first key

			if (m_rootNode == null)
			{
				m_rootNode = new BTreeLeafNode(null, new BTreeEntry(key,obj), this);
				IncrCount();
			}

			else
			{
				// find the appropriate leaf node where the item should be inserted into	
				BTreeNode whichNode=null;
				int index=0;

				// Contains also reports the leaf and slot where the key is or would be inserted.
				bool contains = m_rootNode.Contains(key, ref whichNode, ref index);

				// With duplicates off an existing key only has its value replaced, so Count is
				// unchanged.
				if (!m_allowDuplicateKeys && contains != false)
				{
					whichNode.UpdateValue(index, obj);
				}
				else
				{
					whichNode.Add(new BTreeEntry(key, obj), index, false);

				}				
			}
		}
		finally
		{
			m_rootLock.ReleaseWriterLock();		
		}
	}

	internal void validateAllParentage()
	{
		if (m_rootNode is BTreeInnerNode)
		{
			validateNodeParentage((BTreeInnerNode) m_rootNode);
		}
	}
	
	internal void validateNodeParentage(BTreeInnerNode node)
	{
		for (int i=0; i <= node.m_lastIndex; i++)
		{
			if (node.m_items[i].m_parentTree is BTreeInnerNode)
			{
				((BTreeInnerNode) node.m_items[i].m_parentTree).validateParentage();
				validateNodeParentage((BTreeInnerNode) node.m_items[i].m_parentTree);
			}
		}
	}



	// Remove removes an object in the tree and returns the object, or nulls if not found
	public object Remove  (IComparable key)
	{
		m_rootLock.AcquireWriterLock(s_waitTimeout);	

		try
		{
			if (m_rootNode == null)
			{
				return null;
			}

			// get the node it needs to be removed from:
			BTreeNode whichNode=null;
			int index=0;
			// A key stored with a null value cannot be told apart from a missing key and is never
			// removed.
			object obj = m_rootNode.Found(key, ref whichNode, ref index);
	
			if (obj == null)
			{
				return null;
			}
			else
			{
				whichNode.Remove(index);
				return obj;
			}
		}
		finally
		{
			m_rootLock.ReleaseWriterLock();		
		}
	}


	public object At (int idx)
	{
		m_rootLock.AcquireReaderLock(s_waitTimeout);	

		try
		{
			// The root is not checked for null, so positional access on an empty tree fails;
			// indexes are 0-based over the sorted order.
			return m_rootNode[idx];
		}
		finally
		{
			m_rootLock.ReleaseReaderLock();			
		}
	}


	public int Order ()
	{
		return m_order;
	}


	// First gets the first object in the tree (numeric indexing starting at 0)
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
			// Last relies on m_size matching the entries held in the nodes.
			return m_rootNode[m_size-1];
		}
		finally
		{
			m_rootLock.ReleaseReaderLock();			
		}
	}

	/// <summary>
	/// The old root becomes the sole child of a new inner root before splitting, so the split has a
	/// parent to push its middle key into.
	/// </summary>
	internal void RootIsFull ()
	{
		BTreeNode tmp = m_rootNode;

		m_rootNode = new BTreeInnerNode (null, this, tmp);

		tmp.Split();
	}


	/// <summary>
	/// An emptied leaf root leaves the tree empty; an inner root with one child is replaced by that
	/// child, shrinking the height by one.
	/// </summary>
	internal void RootIsEmpty()
	{
		if (m_rootNode.IsLeaf)
		{
			m_rootNode = null;
		}
		else
		{
			BTreeInnerNode node = (BTreeInnerNode) m_rootNode;
			m_rootNode = node.GetTree(0);
			m_rootNode.m_parentNode = null;
		}
	}


	protected internal void IncrCount()
	{
		m_size++;
	}


	protected internal void DecrCount()
	{
		m_size--;
	}


	// the indexer  method returns the object at index.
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


	// returns the given key (or the next less than key if thats closest) in index terms 
	public int Rank(IComparable key, bool useClosestMatch)
	{
		m_rootLock.AcquireReaderLock(s_waitTimeout);
	
		try
		{
			if (m_rootNode == null)
			{
				return -1;
			}

			return m_rootNode.FindRank(key, useClosestMatch);
		}
		finally
		{
			m_rootLock.ReleaseReaderLock();
		}
	}


	#region ISerializable Implementation
	public BTree(SerializationInfo info, StreamingContext context)
	{
		// Init runs after the size is read; it does not touch m_size, so the restored count stays.
		m_size = info.GetInt32("s");
		Init(info.GetInt32("o"), info.GetBoolean("d")) ;
		m_rootNode = (BTreeNode) info.GetValue("r", typeof(BTreeNode));
	}

	public void GetObjectData(SerializationInfo info, StreamingContext context) 
	{
		info.AddValue("s", m_size);
		info.AddValue("o", m_order);
		info.AddValue("d", m_allowDuplicateKeys);
		info.AddValue("r", m_rootNode);
	}
	#endregion

} // end of BTree

}
