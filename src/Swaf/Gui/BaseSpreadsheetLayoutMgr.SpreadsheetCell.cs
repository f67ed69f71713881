using Swaf.Xml;

namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for BaseSpecialCell.
	/// </summary>
	/// 
	public abstract class SpreadsheetCell : Cell
	{
		protected IGuiWidget m_child;
		protected string m_name;

		/// <include file="Swaf.Doc.xml" path='SpreadDoc/Method[@name="handleStyleDefinition"]/*' />
		public abstract void handleStyleDefinition(string style);

		public SpreadsheetCell(IGuiWidget child, Rect sheetRect, string style, string name) : base(sheetRect) //this is the area in the sheet that this cell will reside in
		{
			m_name = name;
			m_child = child;
			// Called from the constructor, so subclass overrides run before subclass fields are
			// set.
			handleStyleDefinition(style);
		}

		public virtual IGuiWidget Child
		{
			get
			{
				return m_child;
			}
			set
			{
				m_child = value;
			}
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}

		/// <summary>
		/// Zero minimum means cells impose no size; rows and columns then stay at their defaults.
		/// </summary>
		public override NumericPair MinSize
		{
			get
			{
				return new NumericPair();
			}
		}

		public override NumericPair MaxSize
		{
			get
			{
				return new NumericPair();
			}
		}

		/// <summary>informs the child that it needs to resize itself to the cell size, should be called only after
		/// all resizing for the spreadsheet is done
		/// m_cellRec is the screenposition and size
		/// m_SheetRect is the position in the spreadsheet and how many rows/cols is takes up (w,h)
		/// </summary>
		public void resize()
		{
			//here is where I had to make the decision of whether to allow access to the .Net Control object, in this case
			//which doesn't work in other guis, versus accessing the actual child
			if (m_child != null)
			{
				// Uses the CellRect from the last recalc or MinSize, so call after layout is done.
				m_child.sizePositionTo(this.CellRect);
			}
		}
	}
}
