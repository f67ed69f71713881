using System;
using System.Collections;

namespace Swaf.Gui
{
	/// <summary>SpreadsheetLayoutAlg is an implementation of a spreadsheet layout.
	/// 
	/// The layout is modeled around a virtual spreadsheet where cells can be added.
	/// Row and column sizes are based on the maximum size of a cell in that row/column.
	/// In addition to cells, regions can be added to the layout. A region covers an area of the
	/// sheet and gives the cells inside it their own pixel origin.
	/// 
	/// Cells can be any size which has a natural minimum (through the MinSize property)
	/// 
	/// Rows and Columns can be set to be Expandable, which means they can get larger to fit the
	/// available dimensions can grow (or shrink) up to the area available.
	/// If no rows or cols are expandable and the calculated hight/width of the spreadsheet is
	/// less than the available space, the spreadsheet is aligned to the top-left with space to
	/// the right and/or bottom. If no rows or cols are expandable and the calculated hight/width
	/// of the spreadsheet is greater than the available space, the spreadsheet is clipped (the part
	/// of it outside the available space is not displayed). When rows or columns are expandable the
	/// hight/width is accurate because the row or col (or both) will grow to fill the space
	/// 
	/// Call recalc() with the available area in pixels to calculate the pixel position and size
	/// of every cell.
	/// </summary>
	public class SpreadsheetLayoutAlg
	{
		/// <summary>
		/// Builds the RowCol for a sheet position; subclasses use it to supply their own RowCol
		/// type.
		/// </summary>
		public delegate RowCol CreateRowCol(int pos);
		protected CreateRowCol m_rowColFactory;
		protected Rect m_dimension;
		protected IList m_elements;
		/// <summary>
		/// Index 0 holds columns and index 1 holds rows, each kept sorted by SheetPos with no
		/// duplicate positions.
		/// </summary>
		protected IList[] m_rowCols;
		protected IList m_regions;
		protected NumericPair  m_defaultCellSize;
		protected NumericPair[] m_defaultMargins;

		public SpreadsheetLayoutAlg(CreateRowCol rowColFactory) : base()
		{
			m_rowColFactory = rowColFactory;
			initLayout();
		}

		public SpreadsheetLayoutAlg() : base()
		{
			m_rowColFactory = new CreateRowCol(defaultRowColFactory);
			initLayout();
		}

		private void initLayout()
		{
			m_dimension = new Rect(0, 0, 0, 0);
			m_elements = new ArrayList();
			m_defaultCellSize = new NumericPair();

			m_rowCols = new IList[2];
			m_rowCols[0] = new ArrayList();
			m_rowCols[1] = new ArrayList();

			m_defaultMargins = new NumericPair[2];
			m_defaultMargins[0] = new NumericPair();
			m_defaultMargins[1] = new NumericPair();

			m_regions = new ArrayList();
		}

		/// <summary>Adds a cell to the spreadsheet </summary>
		public void addCell(Cell cell)
		{
			// Position.Num1 is the column and Num2 the row, so the cell is listed in both its
			// column and its row.
			findRowCol(m_rowCols[0], cell.SheetRect.Position.Num1, true).addCell(cell);
			findRowCol(m_rowCols[1], cell.SheetRect.Position.Num2, true).addCell(cell);
			m_elements.Add(cell);
		}

		/// <summary>Adds a region to the spreadsheet layout. Cells inside the region are
		/// positioned relative to the origin of the region </summary>
		public void addRegion(CellRegion reg)
		{
			m_regions.Add(reg);
		}

		/// <summary>Returns the region that a cell will reside in.
		/// The actual area of the region is based on the top left corner of the cell. </summary>
		protected CellRegion getRegionForCell(Cell cell)
		{
			CellRegion ret = null;
			foreach (CellRegion r in m_regions)
			{
				// Only the cell's top-left sheet position is tested, and the first matching region
				// in insertion order wins.
				if (r.CellArea.contains(cell.SheetRect.Position))
				{
					ret = r;
					break;
				}
			}
			return ret;
		}

		/// <summary>
		/// The cell is listed only under a row, so only the row pass sizes and positions it.
		/// </summary>
		protected void addCellToRow(int row, Cell cell)
		{
			findRowCol(m_rowCols[1], row, true).addCell(cell);
			m_elements.Add(cell);
		}

		protected void addCellToCol(int col, Cell cell)
		{
			findRowCol(m_rowCols[0], col, true).addCell(cell);
			m_elements.Add(cell);
		}

		protected void removeCell(Cell cell)
		{
			// The cell leaves every row and column list too, so recalc no longer sizes or positions it.
			foreach (IList rowCols in m_rowCols)
				foreach (RowCol rc in rowCols)
					rc.removeCell(cell);
			m_elements.Remove(cell);
		}

		private void removeAll()
		{
			m_elements.Clear();
			m_rowCols[1].Clear();
			m_rowCols[0].Clear();
		}

		public void recalc(Rect area)
		{
			// Sizes are reset first because the later steps only ever grow them; without the reset
			// each recalc would add on top of the last.
			resetRowColSizes();
			calculateRowColSizes(area, false);
			calculateCellAreas(area);
		}

		public RowCol getRowCol(RowColType type, int position)
		{
			return findRowCol(m_rowCols[(int)type], position, true);
		}

		public IList DefinedCells
		{
			get
			{
				return m_elements;
			}
		}

		public IList definedRowCols(RowColType type)
		{
			return m_rowCols[(int)type];
		}

		//gets position and size in pixels of given col/row
		public NumericPair getRowColSizePos(RowColType type, int position)
		{
			NumericPair ret = new NumericPair();
			// pixelSpan is inclusive of endPos, so the span up to position - 1 gives the pixel
			// start of this position.
			ret.Num1 = pixelSpan(type, 1, position - 1); //have to specify startPos as a position before the one in which we want to calc, hence the -1
			// Span through position minus span before it gives its size, e.g. spans 30 and 48 give
			// start 30, size 18.
			ret.Num2 = pixelSpan(type, 1, position) - ret.Num1;

			return ret;
		}

		public NumericPair MinSize
		{
			get
			{
				// With no cells both lists are empty, and indexing the last RowCol below would
				// throw.
				if (m_elements.Count == 0)
					return new NumericPair(0, 0);
				// This recomputes and overwrites every cell's CellRect, so call recalc again
				// afterwards before drawing.
				resetRowColSizes();
				Rect area = new Rect();	//area doesn't matter
				// forMinSize skips handing out spare space, so the result is the natural size
				// regardless of area.
				calculateRowColSizes(area, true);
				calculateCellAreas(area);
				return new NumericPair(pixelSpan(RowColType.colType, 1, ((RowCol)m_rowCols[0][m_rowCols[0].Count - 1]).SheetPos), pixelSpan(RowColType.rowType, 1, ((RowCol)m_rowCols[1][m_rowCols[1].Count - 1]).SheetPos));
			}
		}

		public void setDefaultCell(NumericPair minSize)
		{
			m_defaultCellSize = minSize;
		}

		public void setDefaultMargins(RowColType type, NumericPair margins)
		{
			m_defaultMargins[(int)type] = margins;
		}

		//not implemented, margins pertain to the frame within the app: so: ______________
		//                                                                | gray | white |
		//                                                                | gray | white |
		// not implemented because how do you set the margins other than fixed? Do you have a margin size per column?
		// we just want to keep applications from being able to touch the edges of the screen, so the margin will
		// be generic based on the whole app, not the specifics of this layout
		public NumericPair getMargins(RowCol arc, RowColType rowCol)
		{
			return new NumericPair();
		}

		/// <summary>
		/// Linear search; when missing, a new RowCol is made by the factory and inserted in sorted
		/// order.
		/// </summary>
		public RowCol findRowCol(IList rcList, int position, bool createIfNotFound)
		{
			RowCol ret;
			foreach (object o in rcList)
			{
				ret = (RowCol)o;
				if (ret.SheetPos == position)
					return ret;
			}
			// Not found
			if (createIfNotFound)
			{
				ret = m_rowColFactory(position);
				insertRowCol(rcList, ret);
				return ret;
			}
			else
				return null;
		}

		public void insertRowCol(IList rclist, RowCol arc)
		{
			bool inserted = false;
			// Appending when the new position is past the last keeps the common in-order case
			// fast.
			if (rclist.Count == 0 || ((RowCol)rclist[rclist.Count - 1]).SheetPos < arc.SheetPos)
			{
				rclist.Add(arc);
				inserted = true;
			}
			else
			{
				for (int i = 0; i < rclist.Count; i++)
				{
					// Insert before the first equal or larger position to keep the list sorted.
					if (((RowCol)rclist[i]).SheetPos >= arc.SheetPos)
					{
						rclist.Insert(i, arc);
						inserted = true;
						break;
					}
				}
			}
			if (!inserted)
				throw new Exception("Unable to add rowcol");
		}

		public Rect dimensions
		{
			get
			{
				return m_dimension;
			}
		}

		#region Private and Protected functions for managing the row/col segments of the layout algorithm

		//step one in calculating col and row sizes: default the row and col sizes to the default (to min-size, or default if min-size is not set)
		protected void resetRowColSizes()
		{
			// Rows and columns reset separately; a RowCol's own MinSize overrides the default when
			// above zero.
			for (int type = 0; type <= 1; type++)
			{
				foreach (RowCol rc in m_rowCols[type])
					rc.resetSize(m_defaultCellSize[type]);
			}
		}


		//step 2 in calculating row and col sizes. After this function individual cells are each guaranteed to have the neccesary
		//space they need to be displayed. Before this function each row or col will be at least as big as the largest cell that needs that room
		//but other cells in that row/col may have other min sizes so they need to have that min size available or the program will scale the cell.
		//After this page is calculated, all cells will take up as many cells as they are suppsosed to
		protected void calculateRowColSizes(Rect area, bool forMinSize)
		{
			int type = 0;
			RowCol arc = null;
			Cell cell;
			//sizes of first calc row cols
			for (; type <= 1; type++)
			{
				foreach (RowCol rc in m_rowCols[type])
				{
					arc = (RowCol)rc;
					foreach (Cell aCell in arc.Elements)
					{
						cell = aCell;
						System.Diagnostics.Debug.Assert(cell.SheetRect != null);
						System.Diagnostics.Debug.Assert(cell.MinSize != null);
						// Only single-span cells set a row or column size here; cells spanning
						// several are handled in the second pass once singles are known.
						if (cell.SheetRect.Size[type] == 1 && cell.MinSize[type] > arc.RowColSize)
							arc.RowColSize = cell.MinSize[type];
					}
				}
			}

			//fix column sizes to include space required by multi cols
			type = 0;
			for (; type <= 1; type++)
			{
				foreach (RowCol rc in m_rowCols[type])
				{
					arc = (RowCol)rc;
					foreach (Cell aCell in arc.Elements)
					{
						cell = aCell;
						if (cell.SheetRect.Size[type] > 1)
						{
							// Gaps in the span with no RowCol count at the default cell size.
							int spaceRequired = pixelSpan(m_rowCols[type],
								arc.SheetPos, arc.SheetPos + cell.SheetRect.Size[type] - 1,
								m_defaultCellSize[type], (RowColType)type); //this is the current space available for the multicol cell
							int desiredSpace = cell.MinSize[type];	//this is the ideal space (the minimum size of the cell
							if (desiredSpace > spaceRequired)
							{
								int spaceToDistribute = desiredSpace - spaceRequired;
								// Extra space is split among expandable rows or columns inside the
								// span; if there are none, the first row or column of the span
								// takes it all.
								if (!addSpaceToExpandable(m_rowCols[type],
									spaceToDistribute,
									arc.SheetPos, arc.SheetPos + cell.SheetRect.Size[type] - 1))
									arc.RowColSize += spaceToDistribute;
							}
						}
					}
				}
			}

			if (!forMinSize)
			{
				//Adds excess pixels to expandable columns
				type = 0;
				for (; type <= 1; type++)
				{
					int expandableCount = numberOfExpandable(m_rowCols[type]);
					if (expandableCount > 0)
					{
						// The list is sorted, so the last entry gives the full extent from
						// position 1.
						arc = (RowCol)m_rowCols[type][m_rowCols[type].Count - 1];
						int totalFreeSpace = pixelSpan(m_rowCols[type],
							1, arc.SheetPos,
							m_defaultCellSize[type], (RowColType)type);
						int spareSpace = 0;
						int freeSpace = area.Size[type];
						// When the content already fills or exceeds the area, nothing is shrunk.
						if (freeSpace > totalFreeSpace)
						{
							spareSpace = freeSpace - totalFreeSpace;
							// Integer division drops the remainder, e.g. 10 spare pixels over 3
							// expandable adds 3 each and leaves 1 unused.
							int spacePerCol = spareSpace / expandableCount;
							foreach (RowCol rc in m_rowCols[type])
								if (rc.Expandable)
									rc.RowColSize += spacePerCol;
						}
					}
				}
			}
		}

		//step 3 in calculating row and col sizes
		protected void calculateCellAreas(Rect area)
		{
			int type = 0;
			for (; type <= 1; type++)
			{
				int prevEnd = 0;
				int top = area.Position[type];
				CellRegion currReg = null;
				int origin = 0;
				foreach (RowCol arc in m_rowCols[type])
				{
					NumericPair margins = getMargins(arc, (RowColType)type);
					// Skipped positions between defined RowCols take the default size, e.g.
					// default 5 and a jump from 2 to 5 adds 10.
					int intOffset = (arc.SheetPos - (prevEnd + 1)) * m_defaultCellSize[type];
					int absOffset = ((currReg == null) ? top : origin) + intOffset;
					foreach (Cell cell in arc.Elements)
					{
						CellRegion nextReg = getRegionForCell(cell);
						// A cell outside any region gives null here and is placed from top.
						if (nextReg != currReg)
						{
							currReg = nextReg;
							origin = (currReg == null) ? top : currReg.Origin[type];
							absOffset = origin + intOffset;
						}
						cell.CellRect.Position[type] = absOffset + margins.Num1;
						if (cell.SheetRect.Size[type] == 1)	//one wide cell
							cell.CellRect.Size[type] = arc.RowColSize;
						else
						{	//multi cell
							cell.CellRect.Size[type] = pixelSpan(m_rowCols[type],
								arc.SheetPos, arc.SheetPos + cell.SheetRect.Size[type] - 1,
								m_defaultCellSize[type], (RowColType)type);
							cell.CellRect.Size[type] -= (margins.Num2 + margins.Num1);
						}
					}
					// Both running offsets advance, so positions stay correct whether or not a
					// region is active.
					prevEnd = arc.SheetPos;
					int changed = intOffset + arc.RowColSize + margins.Num1 + margins.Num2;
					top += changed;
					origin += changed;
				}
			}
		}

		// calculates the pixel size between two rows or columns if given arcs (if the arcs (startPos,endPos) are the
		// beginning and the end of a multi-arc cell). If a row/col requires more pixels than the default size, that size is
		// used (important for multi-width cells), if the arc does not exist, it's pixel space is assumed to be the default size
		//represents drawing a line from { startPos to  endPos (inclusive); }
		private int pixelSpan(RowColType type, int startPos, int endPos)
		{
			int prevEnd = startPos - 1;
			int intOffset = 0, addToEnd = 0;
			bool endMarginCounted = false;
			IList arcList = m_rowCols[(int)type];
			NumericPair margins;
			foreach (RowCol arc in arcList)
			{
				if (arc.SheetPos >= startPos && arc.SheetPos <= endPos) // within the region
				{
					// Margins are always read as rowType here even for columns; getMargins
					// currently returns zeros so it does not matter.
					margins = getMargins(arc, RowColType.rowType);
					intOffset = (arc.SheetPos - (prevEnd + 1)) * m_defaultCellSize[(int)type];
					addToEnd += arc.RowColSize + intOffset + margins.Num1 + margins.Num2;
					if (arc.SheetPos == endPos)
						endMarginCounted = true;
					prevEnd = arc.SheetPos;
				} else if (arc.SheetPos > endPos)
				{
					break;
				}
			}
			//fill in any blanks to endPos
			if (!endMarginCounted)
				addToEnd += (endPos - prevEnd) * m_defaultCellSize[(int)type];
			return addToEnd;
		}

		//calculates the pixel size between two rows or columns (arc representing a multi-arc cell) deals with individual rows or columns as well
		protected int pixelSpan(IList rclist, int startPos, int endPos, int defaultSize, RowColType rowCol)
		{
			int prevEnd = startPos - 1;
			int total = 0, intOffset = 0, addToEnd = 0;
			bool endMarginCounted = false;
			NumericPair margins;
			foreach (RowCol arc in rclist)
			{
				if (arc.SheetPos >= startPos && arc.SheetPos <= endPos) // within the region
				{
					margins = getMargins(arc, rowCol);
					// This holds only the gap before this RowCol and is reset each step, not
					// accumulated.
					addToEnd = (arc.SheetPos - (prevEnd + 1)) * defaultSize;
					total += arc.RowColSize + addToEnd + margins.Num1 + margins.Num2;
					if (arc.SheetPos == endPos)
						endMarginCounted = true;
					prevEnd = arc.SheetPos;
				} else if (arc.SheetPos > endPos)
				{
					break;
				}
			}
			//fill in any blanks to endPos
			if (!endMarginCounted)
				total += (endPos - prevEnd) * defaultSize;
			return total;
		}

		//return the number of "expandable" rows/cols in a region
		protected int numberOfExpandable(IList list)
		{
			return numberOfExpandable(list, true, 0, 0);
		}

		//return the number of "expandable" rows/cols in a region, not including, or including a given range of rows/cols
		//used for multi-width expanding cols/rows calcs
		protected int numberOfExpandable(IList rclist, bool skipRange, int rangeStart, int rangeEnd)
		{
			int ret = 0;
			foreach (RowCol rc in rclist)
			{
				// skipRange true counts expandables outside the range; false counts those inside
				// it.
				if (skipRange)
				{
					if (rc.Expandable)
						if (rc.SheetPos < rangeStart || rc.SheetPos > rangeEnd)
							ret++;
				}
				else
				{
					if (rc.Expandable)
						if (rc.SheetPos >= rangeStart && rc.SheetPos <= rangeEnd)
							ret++;
				}
			}
			return ret;
		}

		private bool addSpaceToExpandable(IList rclist, int space, int rangeStart, int rangeEnd)
		{
			bool foundExp = false;
			int eCount = numberOfExpandable(rclist, false, rangeStart, rangeEnd);
			if (eCount > 0)
			{
				foundExp = true;
				// Remainder from integer division is dropped.
				int spacePerExpandable = space / eCount;

				foreach (RowCol rc in rclist)
				{
					if (rc.Expandable)
						if (rc.SheetPos >= rangeStart && rc.SheetPos <= rangeEnd)
							rc.RowColSize += spacePerExpandable;
				}
			}
			return foundExp;
		}

		#endregion


		private RowCol defaultRowColFactory(int pos)
		{
			return new RowCol(pos);
		}
	}
}
