namespace Swaf.Gui
{

    /// <summary>
    /// One row or column of the grid, with its 1-based sheet position, its size and the cells that
    /// touch it.
    /// </summary>
    public class RowCol
    {

        ///<summary>
        ///Position in the grid
        ///</summary>
        protected int m_sheetPos = 0;



        protected internal void addCell(Cell cell)
        {
            m_elements.Add(cell);
        }
        protected internal void removeCell(Cell cell)
        {
            m_elements.Remove(cell);
        }


        ///<summary>
        /// Returns the position of this RowCol
        ///</summary>
        public int SheetPos
        {
            get { return m_sheetPos; }
        }

        ///<summary>
        /// The list of elements in this RowCol
        ///</summary>
        public System.Collections.IList Elements
        {
            get { return m_elements; }
        }

        ///<summary>
        /// Size of the row or column
        ///</summary>
        public int RowColSize
        {
            get { return m_size; }
            set { m_size = value; }
        }

        ///<summary>
        /// The min size of the Row or Column
        ///</summary>
        public int MinSize
        {
            get { return m_minSize; }
            set { m_minSize = value; }
        }

        ///<summary>
        /// The max size of the Row or Column
        ///</summary>
        public int MaxSize
        {
            get { return m_maxSize; }
            set { m_maxSize = value; }
        }

        ///<summary>
        /// Whether this Row or Column is expandable
        ///</summary>
        public bool Expandable
        {
            get { return m_expandable; }
            set { m_expandable = value; }
        }

        ///<summary>
        /// Row or Column Margins
        ///</summary>
        public System.Drawing.Size Margins
        {
            get { return m_margins; }
            set { m_margins = value; }
        }


        ///<summary>
        /// The construcor
        ///</summary>
        public RowCol(int pos)
        {
            m_sheetPos = pos;
            m_elements = new System.Collections.ArrayList();

        }


        ///<summary>
        /// The size of the row or column
        ///</summary>
        protected int m_size;

        ///<summary>
        /// The min size of the Row or Column
        ///</summary>
        protected int m_minSize;

        ///<summary>
        /// The max size of the Row or Column
        ///</summary>
        protected int m_maxSize;

        ///<summary>
        /// Whether this Row or Column is expandable
        ///</summary>
        protected bool m_expandable;

        ///<summary>
        /// The margins in the Row or Column
        ///</summary>
        protected System.Drawing.Size m_margins;

        ///<summary>
        /// The list of elements defined in this Row or Column
        ///</summary>
        protected System.Collections.IList m_elements;

        /// <summary>
        /// A positive MinSize takes priority over the layout default.
        /// </summary>
        protected internal void resetSize(int defaultSize)
        {
            m_size = m_minSize > 0 ? m_minSize : defaultSize;
        }

    }

}
