using System;
using System.Diagnostics;

namespace Swaf.Container
{
	/// <summary>
	///  LinkedList container where you can walk the list if you have a NodeRef.
	/// </summary>
	public class LinkedList 
	{
		/// <summary>
		/// Head and tail are both null when the list is empty, or both point at the only node when
		/// it holds one element.
		/// </summary>
		private DoubleLinkNode m_head;
		private DoubleLinkNode m_tail;

		/// <summary>
		/// Type of LinkedList that supports indexer methods.
		/// </summary>
		public LinkedList()
		{
		}


		public virtual NodeRef Head
		{
			get
			{
				return m_head;
			}
		}

		public virtual NodeRef Tail
		{
			get
			{
				return m_tail;
			}
		}



		/// <summary>
		/// Walks forward from the head, so each lookup costs O(i). An index at or past the count,
		/// or an empty list, gives null. A negative index gives the head.
		/// </summary>
		public virtual NodeRef this[int i]
		{
			get 
			{
				NodeRef current = Head;
				for (int c=0; c<i && current!=null; current = current.Next, c++) {}
				return current;
			}
		}


		public virtual NodeRef addTail(object element)
		{
			DoubleLinkNode newNode = new DoubleLinkNode(element);
			if (m_tail != null)
			{
				// The head and tail are already set so add at the end.
				m_tail.Next = newNode;
				newNode.Prev = m_tail;
				m_tail = newNode;
			}
			else
			{
				// No head and tail so add at beginning 
				m_head = newNode;
				m_tail = newNode;
			}

			return newNode;
		}

		public virtual NodeRef addHead(object element)
		{
			DoubleLinkNode newNode = new DoubleLinkNode(element);
			if (m_head != null)
			{
				// The head and tail are already set so add at the front.
				m_head.Prev = newNode;
				newNode.Next = m_head;
				m_head = newNode;
			}
			else
			{
				// No head and tail so add at beginning 
				m_head = newNode;
				m_tail = newNode;
			}

			return newNode;
		}

		/// <summary>
		/// The node is unlinked first so insertNode can relink it cleanly. Both references must be
		/// nodes of this list, and the node must not be the location itself.
		/// </summary>
		public virtual void moveNode(NodeRef nodeRef, NodeRef locationRef, bool afterLocation)
		{
			Debug.Assert(nodeRef != null);
			Debug.Assert(locationRef != null);

			remove(nodeRef);
			insertNode((DoubleLinkNode) nodeRef, (DoubleLinkNode) locationRef, afterLocation);
		}

		public virtual NodeRef insert(object element, NodeRef locationRef, bool afterLocation)
		{
			DoubleLinkNode newNode = new DoubleLinkNode(element);
			insertNode(newNode, (DoubleLinkNode) locationRef, afterLocation);

			return newNode;
		}

		/// <summary>
		/// The head or tail is moved before relinking so that inserting next to an end keeps that
		/// end accurate. The location must already be linked into this list.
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


		/// <summary>
		/// Head and tail are advanced before the neighbours are joined. For a single-node list both
		/// become null, which leaves the list empty. The removed node keeps its own Next and Prev
		/// links.
		/// </summary>
		public virtual void remove(NodeRef nref)
		{
			if (nref == null)
				return;

			if (nref == m_head)
				m_head = (DoubleLinkNode) m_head.Next;
			if (nref == m_tail)
				m_tail = (DoubleLinkNode) m_tail.Prev;
			

			DoubleLinkNode node = (DoubleLinkNode) nref;
			if (node.Next != null)
				((DoubleLinkNode) node.Next).Prev = node.Prev;
			if (node.Prev != null)
				((DoubleLinkNode) node.Prev).Next = node.Next;

		}


		protected class DoubleLinkNode : NodeRef
		{
			protected internal DoubleLinkNode m_next;
			protected internal DoubleLinkNode m_prev;
			protected internal object m_element;

			public DoubleLinkNode(object element)
			{
				m_element = element;
			}

			public NodeRef Next 
			{
				get 
				{
					return m_next;
				}
				set 
				{
					m_next = (DoubleLinkNode) value;
				}
			}

			public NodeRef Prev 
			{
				get
				{
					return m_prev;
				}
				set 
				{
					m_prev = (DoubleLinkNode) value;
				}
			}

			public object Element
			{
				get 
				{
					return m_element;
				}
				set 
				{
					m_element = value;
				}
			}
		}

		/// <summary>
		///  A node reference for LinkedLists
		/// </summary>
		public interface NodeRef
		{
			NodeRef Next { get; }
			NodeRef Prev { get; }
			object Element { get; }
		}
	
	}

}
