using System;

namespace Swaf.BizObj.basic
{
	/// <summary>
	/// Supports generic navigation through a bizobj list, where the entire list is mapped into memory.
	/// </summary>
	[Serializable]
	public class FullBizObjCursor : IBizObjCursor, ICloneable
	{
		/// <summary>Construct a basic bizobj cursor.</summary>
		public FullBizObjCursor(IBizObjList objs)
		{
			// The cursor begins on the first element; on an empty list that position is already
			// past the end.
			m_source = objs;
			m_cursorPos = 0;
		}

		/// <summary>The record that the cursor is currently referencing. </summary>
		public  IBizObj currentElement
		{
			get
			{
				// Positions outside 0..numElements-1 yield null instead of throwing.
				if (m_cursorPos >=0 && m_cursorPos < m_source.numElements)
					return m_source[m_cursorPos];

				return null;
			}
		}

		/// <summary>Delete the current record.</summary>
		public void deleteCurrent()
		{
			// Removes at the current position without moving the cursor, so the next element
			// slides into it.
			m_source.removeAt(m_cursorPos);
		}

		/// <summary>True if the cursor is moved past the end of the list.</summary>
		public bool eof
		{
			get 
			{
				if (numElements == 0)
					return true;

				// eof is the position one past the last element, which moveNext can reach.
				if (m_cursorPos == numElements)
					return true;

				return false;
			}
		}

		/// <summary>True if the cursor is moved before the beginning of the list.</summary>
		public bool bof
		{
			get
			{
				if (numElements == 0)
					return true;

				// bof needs position -1, reached by movePrevious from the first element.
				if (m_cursorPos == -1)
					return true;

				return false;
			}
		}

		/// <summary>Move the cursor to a specific element.</summary>
		/// <param name="pos">The row index (0-based) of the element to repositon for.</param>
		public void moveTo(int pos)
		{
			// Only the upper bound is checked, so negative positions are accepted.
			if (pos < m_source.numElements)
				m_cursorPos = pos;
			else
				throw new IndexOutOfRangeException(String.Format("Index {0} is out of range.", pos));
		}

		/// <summary>Move to the previous element in the set.</summary>
		public void movePrevious()
		{
			// Stops at -1, the bof position, and goes no further.
			if (m_cursorPos >= 0)
				m_cursorPos--;
		}

		/// <summary>Get the number of elements in the current result set.</summary>
		public int numElements
		{
			get { return m_source.numElements; }
		}

		/// <summary>Move to the last element in the set.</summary>
		public void moveLast()
		{
			// On an empty list this sets -1.
			m_cursorPos = m_source.numElements - 1;
		}
		
		/// <summary>Refresh the data in the set from source.</summary>
		public void refresh()
		{
		}

		/// <summary>Move to the first element in the set.</summary>
		public void moveFirst()
		{
			m_cursorPos = 0;
		}

		/// <summary>Move to the next element in the set.</summary>
		public void moveNext()
		{
			// Stops at numElements, the eof position, and goes no further.
			if (m_cursorPos < numElements)
				m_cursorPos++;
		}
		
		/// <summary>Get the current row position of the cursor.</summary>
		public int currentPosition
		{
			get
			{
				return m_cursorPos;
			}
		}

		/// <summary>Clone the cursor.</summary>
		public object Clone()
		{
			return null;
		}

		/// <summary>The bizobj list the cursor is referencing.</summary>
		public IBizObjList Source { get { return m_source; }}

		/// <summary>The bizobj list the cursor is referencing.</summary>
		protected IBizObjList m_source;

		/// <summary>The current element of the set we're pointing at.</summary> 
		protected int m_cursorPos;
	}
}
