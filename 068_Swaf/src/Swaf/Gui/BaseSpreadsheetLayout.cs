/*
 * Lays out child widgets in a grid of cells, built from an XML template or by direct addChild
 * calls. Setting LayoutTemplate reads the default cell size, marks rows and columns expandable,
 * and turns each Cell element into a grid cell holding a widget made by the application's GUI
 * manager. Named cells go into a table that getNamedItem and the location-based addChild use to
 * resolve dotted addresses, handing the rest of the address down to nested layouts. Subclasses
 * supply the row and column objects and the concrete cell type.
 */
using System;
using System.Collections;
using System.Xml;

namespace Swaf.Gui{public abstract class BaseSpreadsheetLayout : BaseLayoutManager
{
    protected SpreadsheetLayoutAlg m_layout; 
    /// <summary>
    /// Maps a cell name to its SpreadsheetCell; a later cell with the same name replaces the
    /// earlier entry.
    /// </summary>
    protected IDictionary m_namedCells;
    
    public BaseSpreadsheetLayout()
    {
        // The delegate binds the subclass's rowColFactory override, which the grid uses to create
        // its rows and columns.
        m_layout = new SpreadsheetLayoutAlg(new SpreadsheetLayoutAlg.CreateRowCol(rowColFactory));
        setDefaultCellSizes(5, 5);
        m_namedCells = new Hashtable();
    }

    public override IGuiWidget getNamedItem(string name)
    {
        IGuiWidget ret = null;
        // Example: "panel.city" looks up the cell named "panel"; an unknown name gives null.
        SpreadsheetCell cell = (SpreadsheetCell)m_namedCells[NameAddress.getFirstAddress(name)];
        if(cell != null)
        {
            ret = cell.Child;
            // If the child is not a layout manager, the child itself is returned and the rest of
            // the address is ignored.
            if(!NameAddress.isSingleAddress(name) && ret is ILayoutManager)
            {
                ret = ((ILayoutManager)ret).getNamedItem(NameAddress.getRemainingAddress(name));
            }
        }
        return ret;
    }
    #region Setting layout information
    public void setRowExpandable(int rowNum)
    {
        setRowExpandable(rowNum, true);
    }
    public void setRowExpandable(int rowNum, bool expand)
    {
        m_layout.getRowCol(RowColType.rowType, rowNum).Expandable = expand;
    }
    public void setColExpandable(int colNum)
    {
        setColExpandable(colNum,true);
    }
    public void setColExpandable(int colNum, bool expand)
    {
        m_layout.getRowCol(RowColType.colType, colNum).Expandable = expand;
    }
    public void setDefaultCellSizes(int w, int h)
    {
        m_layout.setDefaultCell(new NumericPair(w,h));
    }
    #endregion

    #region current Default layout with positions read from template
    public override XmlElement LayoutTemplate
    {
        get { return m_origionalTemplate; }
        set
        {
            base.LayoutTemplate = value;

            if(m_origionalTemplate.Name != "SpreadsheetLayout")
                throw new Exception("Invalid m_origionalTemplate format");
            // get the default width and height
            string[,] attrList = {{"defaultWidth",  "5"},	// enter a default width value
                                     {"defaultHeight", "5"}}; // enter a default height value

            // The second column holds each default text, which is parsed as an int after
            // Cmn.getAttributes has processed the list.
            Cmn.getAttributes(m_origionalTemplate, attrList, false);
            setDefaultCellSizes(int.Parse(attrList[0,1]), int.Parse(attrList[1,1]));
            
            // create cells in spreadsheet (rowinfo and colinfo must appear in m_origionalTemplate before cells)
            foreach(XmlNode cellNode in m_origionalTemplate.ChildNodes)
            {
                XmlElement cellInfo = cellNode as XmlElement;
                // Text, comment and whitespace nodes are skipped, and elements with other names
                // are ignored.
                if(cellInfo == null)
                    continue;
                if(cellInfo.Name == "Cell")
                    createChildCellFromTemplate(cellInfo);
                else if(cellInfo.Name == "ColInfo" || cellInfo.Name == "RowInfo")
                {
                    // position defaults to -1, so a missing position fails the check below;
                    // expandable is parsed by Boolean.Parse, which accepts only true or false
                    // text.
                    string[,] rowColAttrs = {{"position", "-1"}, {"expandable", "true"}};
                    Cmn.getAttributes(cellInfo, rowColAttrs, false);
			        int position = int.Parse(rowColAttrs[0,1]);
                    bool expandable = Boolean.Parse(rowColAttrs[1,1]);
                    if(position <= 0) 
                        throw new Exception("Invalid col/row position: must be > 0:"+rowColAttrs[0,1]);
                    if(cellInfo.Name == "ColInfo")
                        setColExpandable(position, expandable);
                    else
                        setRowExpandable(position, expandable);
                }
		    }// end foreach
        }
    }
    protected void createChildCellFromTemplate(XmlElement cellInfo)
    {
        if(cellInfo.Name == "Cell")
		{
            string[,] attrList = {{"x", "-1"},      
                                     {"y", "-1"},
                                     {"w", "1"},
                                     {"h", "1"},
                                     {"style", ""},
                                     {"id", ""}};
            
			Cmn.getAttributes(cellInfo, attrList, false);
            int x = int.Parse(attrList[0,1]);
            int y = int.Parse(attrList[1,1]);
            int w = int.Parse(attrList[2,1]);
            int h = int.Parse(attrList[3,1]);
            string style = attrList[4,1];
            string name = attrList[5, 1];
		
            // x and y default to -1, so a Cell lacking either coordinate is rejected; w and h
            // default to 1, which gives a one-by-one cell.
            if(x <= 0 || y <= 0 || w <= 0 || h <= 0)
                 throw new Exception("Bad params in Cell definition: " + cellInfo.OuterXml);
			// The cell is placed and named before its widget is made, so a failed widget creation
			// still leaves an empty named cell.
			SpreadsheetCell cell = addChild(new Rect(x, y, w, h), style, name);
            // create the child
            XmlElement widgetTemplate = cellInfo.SelectSingleNode("*") as XmlElement;
		    if(widgetTemplate != null)
			{
                IGuiWidget widget = Application.currentApp.guiMgr.createWidget(widgetTemplate);
                if(widget != null)
                {
				    // containers get a location child. controls don't (generally)
                    ILocation l = createLocation(name, null);
                    // In this base class createLocation returns null, so show is reached only when
                    // a subclass supplies a location with a parent element.
                    if(l != null && l.ParentElement != null)
                    {
                        widget.show(l);
                    }
				    widget.ParentLayout = this;
                    // connect to the parent
			        cell.Child = widget;
                }
                else
                    Application.currentApp.Log.println(-1, "Unable to create widget from template '{0}'", widgetTemplate.OuterXml);
			}
		}
    }
    #endregion
    /// <summary>
    /// An empty or null name keeps the cell out of the name table, so neither getNamedItem nor the
    /// location-based addChild can find it.
    /// </summary>
    public SpreadsheetCell addChild(Rect sizePos, string style, string name)
    {
        SpreadsheetCell cell = createChildCell(sizePos, style, name);
        m_layout.addCell(cell);      
        if(name != null && name.Length > 0)
            m_namedCells[name] = cell;
        return cell;
    }
    /// <summary>
    /// Creates a new cell and puts it in the spreadsheet at the specified location. The cell's
    /// child is set to child.
    /// </summary>
    public SpreadsheetCell addChild(IGuiWidget cellChild, int x, int y, int w, int h, string style, string name)
    {
	    SpreadsheetCell cell = addChild(new Rect(x, y, w, h), style, name);
        cellChild.ParentLayout = this;
	    cell.Child = cellChild;
        return cell;
    }

    #region Overrides for BaseLayoutManager
    // this uses names to lookup info about child
	public override void addChild(object child, string location)
    {        
		// do stuff to take the location name and store b.according to it's location in our layout.
		// see if we are a named item
		string name = NameAddress.getFirstAddress(location);
		SpreadsheetCell cell = (SpreadsheetCell)m_namedCells[name];
		if(cell == null)
			throw new Exception("Invalid location name");
		
		// see if we are a single name, in which case just try to add the child.
		if(cell.Child != null && !NameAddress.isSingleAddress(location))
        {
            // An occupied cell with more address segments passes the child to its nested layout
            // with the remaining address, for example "city" for "form.city".
            if(cell.Child is ILayoutManager)
            {
                ((ILayoutManager)cell.Child).addChild(child, NameAddress.getRemainingAddress(location));        
            }
            else
            {
                throw new Exception("Specified a NameAddress for a location that doesn't "+
                                    "support NameAddress type functionality");
            }
            return;
        }
        // Also reached for a multi-segment address whose cell is empty; the child then goes into
        // this cell and the rest of the address is unused.
        if(cell.Child != null)
            throw new Exception("Adding a child to a cell that has a child is an error");

        IGuiWidget w = null;
        if(child is IGuiWidget)
            w = (IGuiWidget)child;
        cell.Child = w;
        w.ParentLayout = this;
    }
    
    public override void addChild(object child, XmlElement layoutInfo)
    {}

    public override void removeChild(object child)
    {
    }

    public override void applyContent(object context)
    {

    }
    public override object Ctl
    {
        get { return null; }
    }
    #endregion
    #region abstracted pieces
    protected abstract RowCol rowColFactory(int pos);
    /// <summary>
    /// Makes the concrete cell type; every addChild path and template loading create their cells
    /// through it.
    /// </summary>
    protected abstract SpreadsheetCell createChildCell(Rect sizePos, string style, string name);
    #endregion
}
}
