namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for Cell.
	/// </summary>
	public abstract class Cell
	{
		/// <summary>
		/// Sheet units: Position is column and row (1-based from the template), Size is columns and
		/// rows spanned.
		/// </summary>
		protected Rect m_sheetRect; //represents the area in the sheet this cell will occupy, in rows and cols, a multi cell would
		//have a width and height greater than 1
		protected Rect m_cellRect; //the size in pixels of this cell, need to use these setting setting the size of the gui element
		/// <summary>
		/// Indexed by RowColType: 0 is width, 1 is height.
		/// </summary>
		public abstract NumericPair MinSize //the smallest size in pixels of the gui element being represented by this cell
		{
			get;
		}
		public abstract NumericPair MaxSize //the largest the gui element can be pixel wide
		{
			get;
		}

		public Cell(Rect sheetRect)
		{
			m_sheetRect = sheetRect;
			m_cellRect = new Rect();
		}

		public Rect SheetRect
		{
			get
			{
				return m_sheetRect;
			}
		}

		public Rect CellRect
		{
			get
			{
				return m_cellRect;
			}
		}
	}
}
