/*
 * Doubly linked list whose callers see nodes only through NodeRef, while the list keeps head and
 * tail pointers and rewires DoubleLinkNode links directly. addHead and addTail point both ends at
 * the new node when the list is empty. insert and moveNode share insertNode, which splices a node
 * before or after an existing one and moves the matching end pointer when that node was an end.
 * Index lookup walks from the head.
 */
namespace Alronex.Container
{
	public class LinkedList
	{
		public virtual NodeRef Head 
		{
			get { return m_head; }
		}

		public virtual NodeRef Tail
		{
			get { return m_tail; }
		}

		public virtual NodeRef this[int i]
		{
			get
			{
				NodeRef curNode = Head;
				// Walks i steps from the head. A negative i gives the head, and an index at or
				// past the count gives null; for example, i = 3 on a two-node list returns null.
				for (int n = 0; n < i && curNode != null; n++, curNode = curNode.Next);
				return curNode;
			}
		}

		public virtual NodeRef addTail(object element)
		{
			DoubleLinkNode curNode = new DoubleLinkNode(element);
			if (m_tail != null)
			{
				m_tail.Next = curNode;
				curNode.Prev = m_tail;
				m_tail = curNode;
			}
			else
			{
				m_head = curNode;
				m_tail = curNode;
			}

			return curNode;
		}

		public virtual NodeRef addHead(object element)
		{
			DoubleLinkNode curNode = new DoubleLinkNode(element);
			if (m_head != null)
			{
				m_head.Prev = curNode;
				curNode.Next = m_head;
				m_head = curNode;
			}
			else
			{
				m_head = curNode;
				m_tail = curNode;
			}

			return curNode;
		}

		public virtual void moveNode(NodeRef nodeRef, NodeRef locationRef, bool afterLocation)
		{
			// Unlinks the node first. insertNode then overwrites both of its links, so the Next
			// and Prev that remove leaves on the node have no effect.
			remove(nodeRef);
			insertNode((DoubleLinkNode)nodeRef, (DoubleLinkNode)locationRef, afterLocation);
		}

		public virtual NodeRef insert(object element, NodeRef locationRef, bool afterLocation)
		{
			DoubleLinkNode newNode = new DoubleLinkNode(element);
			insertNode(newNode, (DoubleLinkNode)locationRef, afterLocation);
			return newNode;
		}

		/// <summary>
		/// Requires location to be a node already in this list, because its neighbour is read and
		/// relinked to node.
		/// </summary>
		protected virtual void insertNode(DoubleLinkNode node, DoubleLinkNode location, bool afterLocation)
		{
			if (afterLocation)
			{
				if (m_tail == location)
					m_tail = node;

				node.m_prev = location;
				node.m_next = location.m_next;
				location.m_next = node;
				if (node.Next != null)
					node.m_next.m_prev = node;
			}
			else
			{
				if (m_head == location)
					m_head = node;

				node.m_next = location;
				node.m_prev = location.m_prev;
				location.m_prev = node;
				if (node.Prev != null)
					node.m_prev.m_next = node;
			}
		}

		public virtual void remove(NodeRef nref)
		{
			if (nref == null)
				return;

			// End pointers are moved before the neighbours are relinked. Removing the only node
			// sets both head and tail to null.
			if (nref == m_head)
				m_head = (DoubleLinkNode)m_head.Next;
			if (nref == m_tail)
				m_tail = (DoubleLinkNode)m_tail.Prev;

			DoubleLinkNode node = (DoubleLinkNode)nref;
			if (node.Next != null)
				((DoubleLinkNode)node.Next).Prev = node.Prev;
			if (node.Prev != null)
				((DoubleLinkNode)node.Prev).Next = node.Next;
        }
		
		// types //////////////////////////////////////////////////////////////
		public interface NodeRef
		{
			NodeRef Next { get; }
			NodeRef Prev { get; }
			object Element { get; }
		};

		protected class DoubleLinkNode : NodeRef
		{
			public DoubleLinkNode(object element)
			{
				m_element = element;
			}

			public NodeRef Next
			{
				get { return m_next; }
				set { m_next = (DoubleLinkNode)value; }
			}

			public NodeRef Prev
			{
				get { return m_prev; }
				set { m_prev = (DoubleLinkNode)value; }
			}

			public object Element
			{
				get { return m_element; }
				set { m_element = value; }
			}

			protected internal DoubleLinkNode m_next;
			protected internal DoubleLinkNode m_prev;
			protected internal object m_element;
		}
		
		// members /////////////////////////////////////////////////////////////
		private DoubleLinkNode m_head;
		private DoubleLinkNode m_tail;
	}
}
