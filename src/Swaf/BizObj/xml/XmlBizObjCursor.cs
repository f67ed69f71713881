using System;

namespace Swaf.BizObj.xml
{
	/// <summary>
	/// <p>
	/// IBizObjCursor implementation for XML based BizObjects.
	/// </p>
	/// </summary>
	public class XmlBizObjCursor : IBizObjCursor, ICloneable
	{
		/// <summary>
		/// Only an index is kept. The count is read from the list on each call, so changes to the
		/// list show up at once.
		/// </summary>
		protected IBizObjList m_source;
		/// <summary>
		/// Ranges from -1 (bof) to numElements (eof). moveLast on an empty list is one way to reach
		/// -1.
		/// </summary>
		protected int m_cursorPos;

		/// <summary>
		/// <p>
		/// This constructor is used to create our cursor.
		/// </p>
		/// </summary>
		/// <param name="objs">List of objects to move through using this cursor</param>
		public XmlBizObjCursor(IBizObjList objs)
		{
			m_source = objs;
			// Starting at 0 means a new cursor on a non-empty list already points at the first
			// element, so currentElement can be read before any moveNext.
			m_cursorPos = 0;
		}

		#region IBizObjCursor Members

		/// <summary>
		/// <p>
		/// IBizObj this cursor points to.
		/// </p>
		/// <p>If the cursor's position can be changed, this value can change all the time.</p>
		/// </summary>
		public IBizObj currentElement
		{
			get
			{
				// Checks both ends so that positions -1 and numElements yield null rather than an
				// index error.
				if ((m_cursorPos >= 0) && (m_cursorPos < m_source.numElements))
					return m_source[m_cursorPos];
				else
					return null;
			}
		}

		/// <summary>
		/// <p>
		/// Deletes the current object and repositions the cursor to the next valid object.
		/// </p>
		/// </summary>
		public void deleteCurrent()
		{
			m_source.removeAt(m_cursorPos);
		}

		/// <summary>
		/// <p>
		/// true if the cursor is currently past the end of the list.
		/// </p>
		/// <p>Cursor's must always be positioned somewhere in the list; otherwise
		/// calls to methods like currentElement or deleteCurrent might result in exceptions
		/// being thrown</p>
		/// </summary>
		public bool eof
		{
			// With 3 elements, only position 3 is eof; positions 0 to 2 are not.
			get
			{
				// If we are empty, then we are always past end
				if (numElements == 0)
					return true;
				// If we point at the position right after
				// the last element, then we are past end
				else if (m_cursorPos == numElements)
					return true;
				else
					return false;
			}
		}

		/// <summary>
		/// <p>
		/// true if the cursor is positioned at or before the first element in the list
		/// </p>
		/// <p>Cursor's must always be positioned somewhere in the list; otherwise
		/// calls to methods like currentElement or deleteCurrent might result in exceptions
		/// being thrown</p>
		/// </summary>
		public bool bof
		{
			// When elements exist, only position -1 counts; position 0 reports false.
			get
			{
				// if there are no elements, then we are always at
				// file start
				if (numElements == 0)
					return true;
				// If we are at a position before the
				// start, then we are before file start as well
				else if (m_cursorPos == -1)
					return true;
				else
					return false;
			}
		}

		/// <summary>
		/// <p>
		/// moves the cursor to the indicator position.
		/// </p>
		/// <p>As a precondition, pos should be 0 <= x < count of elements in the list being cursored over.</p>
		/// </summary>
		/// <param name="pos">index to move position to</param>
		public void moveTo(int pos)
		{
			// pos equal to numElements throws, so moveTo never places the cursor at the eof
			// position. Only moveNext from the last element gets there.
			if (pos < m_source.numElements)
			{
				m_cursorPos = pos;
			}
			else
			{
				throw new IndexOutOfRangeException(string.Format("Index {0} is out of range.",pos));
			}
		}

		/// <summary>
		/// <p>
		/// moves the cursor to previous position.
		/// </p>
		/// </summary>
		public void movePrevious()
		{
			// If we are already before the first position, leave us there
			if (m_cursorPos > -1)
				m_cursorPos--;
		}

		/// <summary>
		/// <p>
		/// Current list's size.
		/// </p>
		/// </summary>
		public int numElements
		{
			get
			{
				// Don't keep a copy, just resync whenever someone asks us this
				return m_source.numElements;
			}
		}

		/// <summary>
		/// <p>
		/// moves the cursor to last position in list
		/// </p>
		/// </summary>
		public void moveLast()
		{
			// On an empty list this gives -1, which bof reports as true and currentElement maps to
			// null.
			m_cursorPos = m_source.numElements - 1;
		}

		/// <summary>
		/// <p>
		/// This operation forces a cursor to reload the underlying
		/// list's contents.  This can be handy if the original query
		/// has expired and creates an empty list, for example.
		/// </p>
		/// </summary>
		public void refresh()
		{
			// NO-OP in this implementation
		}

		/// <summary>
		/// <p>
		/// moves the cursor to first position in list.
		/// </p>
		/// </summary>
		public void moveFirst()
		{
			// Move to the start of the list
			m_cursorPos = 0;
		}

		/// <summary>
		/// <p>
		/// moves the cursor to next position in list.
		/// </p>
		/// </summary>
		public void moveNext()
		{
			// If we are already past the end, leave 
			// us there
			if (m_cursorPos < numElements)
				m_cursorPos++;
		}


		/// <summary>
		/// <p>
		/// current 0 based cursor index into the list it is pointing at.
		/// </p>
		/// </summary>
		public int currentPosition
		{
			get
			{
				return m_cursorPos;
			}
		}

		#endregion

		#region ICloneable Members

		/// <summary>
		/// <p>
		/// Cloning is not supported by this cursor.
		/// </p>
		/// </summary>
		/// <returns>always null</returns>
		public object Clone()
		{
			return null;
		}

		/// <summary>
		/// <p>return this cursor's source list</p>
		/// </summary>
		public IBizObjList Source
		{
			get { return m_source; }
		}
		#endregion
	}
}
