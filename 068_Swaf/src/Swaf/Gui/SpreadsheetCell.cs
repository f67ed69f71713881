namespace Swaf.Gui{public abstract class SpreadsheetCell : Cell
{
    protected IGuiWidget m_child; // also must support IGuiWidget interface
    protected string m_name; //name used when being looked up for instance in laoutmanager
    
    public SpreadsheetCell(IGuiWidget child, Rect sheetRect, string style, string name) : base(sheetRect)
    {
        m_name = name;
        m_child = child; //this could be null
		handleStyleDefinition(style);
    }
    
    public virtual IGuiWidget Child
    {
        get { return m_child; }
        set { m_child = value; }
    }
    ///<summary>
    /// Returns the name of this cell.
    ///</summary>
    public string Name 
    {
        get { return m_name; }
    }
    #region Abstract methods SpreadsheetCell must implement
    /// <summary>
    /// Called from the base constructor, before any subclass fields are initialized.
    /// </summary>
    public abstract void handleStyleDefinition(string style); // parses style string
    #endregion
    #region Cell Overriden members
    public override NumericPair MinSize
    {
        get { return new NumericPair(); }
    }
    public override NumericPair MaxSize
    {
        get { return new NumericPair(); }
    }
    #endregion
    public void resize()
    {
        // Positions the child within the current cell rectangle, so layout must fill that
        // rectangle first.
        if(m_child != null) // child was passed, assume it supports IGuiWidget interface
            m_child.sizePositionTo(CellRect);
    }
}
}
