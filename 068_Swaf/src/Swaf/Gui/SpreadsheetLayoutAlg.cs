/*
 * Sizes the rows and columns of a sheet grid, then places each cell in pixels. A cell is
 * registered with the RowCol at its Position.Num1 in m_rowCols[0] and at its Position.Num2 in
 * m_rowCols[1]; MinSize treats these lists as columns and rows. Both lists stay sorted by
 * SheetPos, and RowCols are created on demand through the factory delegate. recalc resets sizes,
 * grows them to fit cell minimums, spreads spare area over expandable RowCols and then writes each
 * cell's CellRect. In every span, a sheet position with no RowCol counts as one default cell size.
 */
namespace Swaf.Gui
{

    public class SpreadsheetLayoutAlg
    {
        /// <summary>
        /// Lets a caller supply its own RowCol type; the parameterless constructor uses
        /// defaultRowColFactory.
        /// </summary>
        public delegate RowCol CreateRowCol(int pos);
        protected CreateRowCol m_rowColFactory;
        protected Swaf.Rect m_dimension;
        protected System.Collections.IList m_elements;
        protected System.Collections.IList[] m_rowCols;
        protected System.Collections.IList m_regions;
        /// <summary>
        /// Indexed by axis 0 or 1, it is both the size given on reset to a RowCol with no MinSize
        /// and the width of every sheet position that has no RowCol.
        /// </summary>
        protected Swaf.NumericPair m_defaultCellSize;
        protected Swaf.NumericPair[] m_defaultMargins;

        public SpreadsheetLayoutAlg(CreateRowCol rowColFactory)
        {
            m_rowColFactory = rowColFactory;
            initLayout();
        }

        public SpreadsheetLayoutAlg()
        {
            m_rowColFactory = new CreateRowCol(defaultRowColFactory);
            initLayout();
        }

        private void initLayout()
        {
            m_dimension = new Swaf.Rect(0, 0, 0, 0);
            m_elements = new System.Collections.ArrayList();
            m_defaultCellSize = new Swaf.NumericPair();
            m_rowCols = new System.Collections.IList[2];
            m_rowCols[0] = new System.Collections.ArrayList();
            m_rowCols[1] = new System.Collections.ArrayList();
            m_defaultMargins = new Swaf.NumericPair[2];
            m_defaultMargins[0] = new Swaf.NumericPair();
            m_defaultMargins[1] = new Swaf.NumericPair();
            m_regions = new System.Collections.ArrayList();

        }

        public void addCell(Cell cell)
        {
            findRowCol(m_rowCols[0], cell.SheetRect.Position.Num1, true).addCell(cell);
            findRowCol(m_rowCols[1], cell.SheetRect.Position.Num2, true).addCell(cell);
            m_elements.Add(cell);
        }

        public void addRegion(CellRegion reg)
        {
            m_regions.Add(reg);
        }

        /// <summary>
        /// The first region in insertion order whose area contains the cell's sheet position wins;
        /// null when none does.
        /// </summary>
        protected CellRegion getRegionForCell(Cell cell)
        {
            CellRegion ret = null;
            foreach (CellRegion r in m_regions)
                if (r.CellArea.contains(cell.SheetRect.Position))
                {
                    ret = r;
                    break;
                }
            return ret;
        }

        /// <summary>
        /// Registers the cell only in the Num2 list, unlike addCell, which uses both lists.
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

        /// <summary>
        /// Emptied RowCols remain in the lists and still take space in later spans.
        /// </summary>
        protected void removeCell(Cell cell)
        {
            foreach (System.Collections.IList rowCols in m_rowCols)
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


        public void recalc(Swaf.Rect area)
        {
            // The reset comes first so repeated recalc calls do not pile extra space onto sizes
            // from the previous run; cell areas come last because they read the final sizes.
            resetRowColSizes();
            calculateRowColSizes(area, false);
            calculateCellAreas(area);
        }

        public RowCol getRowCol(RowColType type, int position)
        {
            return findRowCol(m_rowCols[(int)type], position, true);
        }

        public System.Collections.IList DefinedCells
        {
            get { return m_elements; }
        }

        public System.Collections.IList definedRowCols(RowColType type)
        {
            return m_rowCols[(int)type];
        }


        public Swaf.NumericPair getRowColSizePos(RowColType type, int position)
        {

            // Num1 is the pixel offset of the position from the start of the sheet and Num2 is its
            // own width. Example: with default size 20, zero margins and a single RowCol at
            // position 3 of size 50, Num1 = 2 * 20 = 40 and Num2 = 90 - 40 = 50.
            Swaf.NumericPair ret = new Swaf.NumericPair();
            ret.Num1 = pixelSpan(type, 1, position - 1);
            ret.Num2 = pixelSpan(type, 1, position) - ret.Num1;
            return ret;
        }
        
        
        public Swaf.NumericPair MinSize
        {
            get
            {
                // Returned early because the code below reads the last RowCol of each list.
                if (m_elements.Count == 0)
                    return new Swaf.NumericPair(0, 0);
                resetRowColSizes();
                Swaf.Rect area = new Swaf.Rect();
                // Sizes are computed for an empty area with forMinSize set, so no spare space is
                // handed out; calculateCellAreas then rewrites every cell's CellRect against that
                // area.
                calculateRowColSizes(area, true);
                calculateCellAreas(area);
                // The last entry of each sorted list has the largest SheetPos, so each span covers
                // the grid from position 1 to its end.
                return new Swaf.NumericPair(pixelSpan(RowColType.colType, 1, ((RowCol)m_rowCols[0][m_rowCols[0].Count - 1]).SheetPos)
                    , pixelSpan(RowColType.rowType, 1, ((RowCol)m_rowCols[1][m_rowCols[1].Count - 1]).SheetPos));
            }
        }


        /*=============================================
         *  Layout Configuration
         *============================================*/

        public void setDefaultCell(Swaf.NumericPair minSize)
        {
            m_defaultCellSize = minSize;
        }

        public void setDefaultMargins(RowColType type, Swaf.NumericPair margins)
        {
            m_defaultMargins[(int)type] = margins;
        }

        public Swaf.NumericPair getMargins(RowCol arc, RowColType rowCol)
        {
            return new Swaf.NumericPair();
        }

        public RowCol findRowCol(System.Collections.IList rcList, int position, bool createIfNotFound)
        {
            // A linear scan; on a miss with createIfNotFound set, the factory's RowCol is inserted
            // in sorted place, otherwise null is returned.
            foreach (RowCol r in rcList)
                if (r.SheetPos == position)
                    return r;

            if (createIfNotFound)
            {
                RowCol rc = m_rowColFactory(position);
                insertRowCol(rcList, rc);
                return rc;
            }
            return null;
        }

        public void insertRowCol(System.Collections.IList rclist, RowCol arc)
        {
            bool done = false;
            // Appending is the fast case when the new position exceeds the last one; otherwise the
            // RowCol goes before the first entry whose position is equal or larger. Example:
            // positions 1, 4, 7 and a new 5 give 1, 4, 5, 7.
            if (rclist.Count == 0 || ((RowCol)rclist[rclist.Count - 1]).SheetPos < arc.SheetPos)
            {
                rclist.Add(arc); //insert after all the others
                done = true;
            }
            else
            {
                for (int i = 0; i < rclist.Count; i++)
                {
                    if (((RowCol)rclist[i]).SheetPos >= arc.SheetPos)
                    {
                        rclist.Insert(i, arc);
                        done = true;
                        break;
                    }
                }
            }
            if (!done)
                throw new System.Exception("Unable to add rowcol");
        }


        public Swaf.Rect dimensions
        {
            get { return m_dimension; }
        }

        protected void resetRowColSizes()
        {
            // Each RowCol restarts at its MinSize when that is above 0, else at the default size
            // for its axis.
            for (int type = 0; type <= 1; type++)
                foreach (RowCol rc in m_rowCols[type])
                    rc.resetSize(m_defaultCellSize[type]);
        }

        protected void calculateRowColSizes(Swaf.Rect area, bool forMinSize)
        {
            int type;
            //step 1, Calc sizes of non-expandable RowCols that do not merge
            for (type = 0; type <= 1; type++)
                foreach (RowCol rc in m_rowCols[type])
                    foreach (Cell c in rc.Elements)
                        if (c.SheetRect.Size[type] == 1 && c.MinSize[type] > rc.RowColSize)
                            rc.RowColSize = c.MinSize[type];

            //step 2, Calc sizes of non-expandable RowCols that merge
            for (type = 0; type <= 1; type++)
                foreach (RowCol rc in m_rowCols[type])
                    foreach (Cell c in rc.Elements)
                        if (c.SheetRect.Size[type] > 1)
                        {
                            // rcsize is the current width of the positions the cell spans.
                            // Example: with zero margins, a cell of span 2 at position 2 over
                            // RowCols of 30 and 30 with MinSize 100 leaves a shortfall of 40; if
                            // both RowCols are expandable each grows by 20, and if neither is, the
                            // RowCol at 2 takes all 40.
                            int rcsize = pixelSpan(m_rowCols[type], rc.SheetPos, rc.SheetPos + c.SheetRect.Size[type] - 1
                                , m_defaultCellSize[type], (RowColType)type);
                            int holeSize = c.MinSize[type];
                            if (holeSize > rcsize)
                            {
                                int addSpace = holeSize - rcsize;
                                if (!addSpaceToExpandable(m_rowCols[type], addSpace, rc.SheetPos, rc.SheetPos + c.SheetRect.Size[type] - 1))
                                    rc.RowColSize += addSpace;
                            }
                        }

            //step 3, if min rect is large enough, add extra space to rowcols
            if (!forMinSize)
                for (int type1 = 0; type1 <= 1; type1++)
                {
                    // Step 3 counts expandable RowCols across the whole list and compares the
                    // grid's span from position 1 with the area on that axis.
                    int exp = numberOfExpandable(m_rowCols[type1]);
                    if (exp > 0)
                    {
                        RowCol lastrc = (RowCol)m_rowCols[type1][m_rowCols[type1].Count - 1];
                        int size = pixelSpan(m_rowCols[type1], 1, lastrc.SheetPos, m_defaultCellSize[type1], (RowColType)type1);
                        int exsize = 0;
                        if (area.Size[type1] > size)
                        {
                            exsize = area.Size[type1] - size;
                            // Example: area 500, grid span 380 and three expandable RowCols give
                            // 120 spare and 40 each; with a span of 381, each gets 39 and 2 pixels
                            // stay unused.
                            int spacePer = exsize / exp;
                            foreach (RowCol rc in m_rowCols[type1])
                                if (rc.Expandable)
                                    rc.RowColSize += spacePer;
                        }

                    }
                }
        }

        protected void calculateCellAreas(Swaf.Rect area)
        {
            for (int type = 0; type <= 1; type++)
            {
                // begin tracks the running position from the area origin, and regionOrigin tracks
                // the same distance from the current region's origin; both advance by each
                // RowCol's width plus its gap.
                int lastpos = 0;
                int begin = area.Position[type];
                CellRegion lastreg = null;
                int regionOrigin = 0;
                foreach (RowCol rc in m_rowCols[type])
                {
                    Swaf.NumericPair margins = getMargins(rc, (RowColType)type);
                    // gap is one default size for every skipped position. Example: with default
                    // 20, zero margins, area position 10 and RowCols at 1 (size 50) and 3, the
                    // first starts at 10, begin becomes 60, and position 3 gets a gap of 20 and
                    // starts at 80.
                    int gap = (rc.SheetPos - (lastpos + 1)) * m_defaultCellSize[type];
                    int pos = (lastreg == null ? begin : regionOrigin) + gap;


                    foreach (Cell c in rc.Elements)
                    {
                        CellRegion thisreg = getRegionForCell(c);
                        if (thisreg != lastreg)
                        {
                            lastreg = thisreg;
                            // Cells in a region start from the region origin; cells with no
                            // region start from the area offset.
                            if (lastreg != null)
                            {
                                regionOrigin = lastreg.Origin[type];
                                pos = regionOrigin + gap;
                            }
                            else
                                pos = begin + gap;
                        }
                        c.CellRect.Position[type] = (pos + margins.Num1);
                        // A single-position cell takes its RowCol's size; a spanning cell takes
                        // the span of all its positions less the margins.
                        if (c.SheetRect.Size[type] == 1)
                            c.CellRect.Size[type] = rc.RowColSize;
                        else
                        {
                            c.CellRect.Size[type] = pixelSpan(m_rowCols[type], rc.SheetPos
                                , rc.SheetPos + c.SheetRect.Size[type] - 1, m_defaultCellSize[type]
                                , (RowColType)type);
                            c.CellRect.Size[type] -= (margins.Num2 + margins.Num1);
                        }
                    }
                    lastpos = rc.SheetPos;
                    int add = gap + rc.RowColSize + margins.Num1 + margins.Num2;
                    begin += add;
                    regionOrigin += add;
                }
            }
        }

        private int pixelSpan(RowColType type, int startPos, int endPos)
        {
            // Sums RowColSize plus margins for each RowCol in startPos..endPos, adding the default
            // size for every missing position before it; the list must be sorted for the early
            // break to hold.
            int from = startPos - 1;
            int gaps = 0;
            int tot = 0;
            bool done = false;
            System.Collections.IList rclist = m_rowCols[(int)type];
            foreach (RowCol rc in rclist)
            {
                if (rc.SheetPos >= startPos && rc.SheetPos <= endPos)
                {
                    Swaf.NumericPair margins = getMargins(rc, RowColType.rowType);
                    gaps = (rc.SheetPos - (from + 1)) * m_defaultCellSize[(int)type];
                    tot += rc.RowColSize + gaps + margins.Num1 + margins.Num2;
                    if (rc.SheetPos == endPos)
                        done = true;
                    from = rc.SheetPos;
                }
                else if (rc.SheetPos > endPos) break;
            }
            // When endPos has no RowCol, the trailing missing positions are added at the default
            // size; with no RowCol in range, the result is (endPos - startPos + 1) times the
            // default.
            if (!done)
                tot += (endPos - from) * m_defaultCellSize[(int)type];
            return tot;
        }

        /// <summary>
        /// Same sum as the private overload, but for any list, with an explicit default size and
        /// the axis used for the margin lookup.
        /// </summary>
        protected int pixelSpan(System.Collections.IList rclist, int startPos, int endPos, int defaultSize, RowColType rowCol)
        {
            int from = startPos - 1;
            int tot = 0;
            int gaps = 0;
            bool done = false;
            foreach (RowCol rc in rclist)
            {
                if (rc.SheetPos >= startPos && rc.SheetPos <= endPos)
                {
                    Swaf.NumericPair margins = getMargins(rc, rowCol);
                    gaps = (rc.SheetPos - (from + 1)) * defaultSize;
                    tot += rc.RowColSize + gaps + margins.Num1 + margins.Num2;
                    if (rc.SheetPos == endPos)
                        done = true;
                    from = rc.SheetPos;
                }
                else if (rc.SheetPos > endPos) break;
            }
            if (!done)
                tot += (endPos - from) * defaultSize;
            return tot;
        }

        protected int numberOfExpandable(System.Collections.IList list)
        {
            // With skipRange set and a range of 0..0, this counts expandable RowCols at every
            // position except 0.
            return numberOfExpandable(list, true, 0, 0);
        }

        /// <summary>
        /// skipRange selects counting outside the range; otherwise only positions within
        /// rangeStart..rangeEnd count.
        /// </summary>
        protected int numberOfExpandable(System.Collections.IList rclist, bool skipRange, int rangeStart, int rangeEnd)
        {
            int n = 0;
            foreach (RowCol rc in rclist)
            {
                if (skipRange)
                {
                    if (rc.Expandable && (rc.SheetPos < rangeStart || rc.SheetPos > rangeEnd))
                        ++n;
                }
                else if (rc.Expandable && (rc.SheetPos >= rangeStart && rc.SheetPos <= rangeEnd))
                {
                    ++n;
                }
            }
            return n;
        }

        private bool addSpaceToExpandable(System.Collections.IList rclist, int space, int rangeStart, int rangeEnd)
        {
            bool added = false;
            // Returns false when no expandable RowCol lies in the range, and the caller then gives
            // the space to the first spanned RowCol.
            int exp = numberOfExpandable(rclist, false, rangeStart, rangeEnd);
            if (exp > 0)
            {
                added = true;
                // The share is an integer quotient, so a remainder is dropped: 40 over 3 RowCols
                // adds 13 to each.
                int amtPer = space / exp;
                foreach (RowCol rc in rclist)
                    if (rc.Expandable && rc.SheetPos >= rangeStart && rc.SheetPos <= rangeEnd)
                        rc.RowColSize += amtPer;
            }
            return added;
        }

        private RowCol defaultRowColFactory(int pos)
        {
            return new RowCol(pos);
        }
   }

}
