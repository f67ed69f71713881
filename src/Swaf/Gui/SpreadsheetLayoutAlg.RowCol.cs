using System.Collections;
using System.Drawing;

namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for RowCol.
	/// </summary>
	public class RowCol
	{
		protected int m_sheetPos; //the position in the layout not on the screen
		protected int m_size; //current size
		protected int m_minSize; //smallest possible size
		protected int m_maxSize; //maximum size
		protected bool m_expandable; //can expand to fill the whole layout
		protected Size m_margins; //should be a margin structure which relates margin to width, for cols, and height for rows
		protected IList m_elements; //cell objects that are a part of this RowCol

		public RowCol(int pos)
		{
			m_sheetPos = pos;
			m_elements = new ArrayList();
		}

		public int SheetPos
		{
			get
			{
				return m_sheetPos;
			}
		}

		public IList Elements
		{
			get
			{
				return m_elements;
			}
		}

		public int RowColSize
		{
			get
			{
				return m_size;
			}
			set
			{
				m_size = value;
			}
		}

		public int MinSize
		{
			get
			{
				return m_minSize;
			}
			set
			{
				m_minSize = value;
			}
		}

		public int MaxSize
		{
			get
			{
				return m_maxSize;
			}
			set
			{
				m_maxSize = value;
			}
		}

		public bool Expandable
		{
			get
			{
				return m_expandable;
			}
			set
			{
				m_expandable = value;
			}
		}

		public Size Margins
		{
			get
			{
				return m_margins;
			}
			set
			{
				m_margins = value;
			}
		}

		protected internal void addCell(Cell cell)
		{
			m_elements.Add(cell);
		}

		protected internal void removeCell(Cell cell)
		{
			m_elements.Remove(cell);
		}

		// called when recalculating
		protected internal void resetSize(int defaultSize)
		{
			// A positive MinSize takes priority over the layout's default size.
			m_size = (m_minSize > 0) ? m_minSize : defaultSize;
		}
	}
}
