namespace Swaf.Gui{public abstract class Cell
{
    /// <summary>
    /// The sheet rectangle is measured in grid units. The cell rectangle is filled in later during
    /// layout.
    /// </summary>
    protected Rect m_sheetRect;   // physical dimensions in spreadsheet
    protected Rect m_cellRect;    // size of cell and position within cell
    
    public Cell(Rect sheetRect)
    {
        m_sheetRect = sheetRect;
        m_cellRect = new Rect();
    }
    
    public Rect SheetRect
    {
        get { return m_sheetRect; }
    }
    public Rect CellRect
    {
        get { return m_cellRect; }
    }
    
    // Minimum the cell can be
    public abstract NumericPair MinSize{get;}
    // max the hold layout can be
   public abstract NumericPair MaxSize{get;}
}
}
