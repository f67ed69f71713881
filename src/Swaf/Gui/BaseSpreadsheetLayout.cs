/*
 * Adapts SpreadsheetLayoutAlg to the layout-manager interface. The constructor hands the algorithm
 * the subclass's rowColFactory. Each cell comes from the subclass's createChildCell and is
 * registered with the algorithm and, when named, in a name-to-cell table. Setting LayoutTemplate
 * parses defaults, Cell, RowInfo and ColInfo elements, and builds each cell's widget through the
 * application's GUI manager. Named lookup and addChild by location take a NameAddress: its first
 * part picks a cell here, and the rest goes to a layout manager nested in that cell.
 */
using System;
using System.Collections;

using Swaf.Xml;
using System.Xml;

namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for BaseSpreadsheetLayout.
	/// </summary>
	public abstract class BaseSpreadsheetLayout : BaseLayoutManager
	{
		protected SpreadsheetLayoutAlg m_layout;
		protected IDictionary m_namedCells;

		protected abstract RowCol rowColFactory(int pos);

		protected abstract SpreadsheetCell createChildCell(Rect sizePos, string style, string name);

		public BaseSpreadsheetLayout() : base()
		{
			// The delegate is bound to the subclass override, so every row or column the algorithm
			// creates on demand is of the subclass's RowCol type.
			m_layout = new SpreadsheetLayoutAlg(new SpreadsheetLayoutAlg.CreateRowCol(rowColFactory));
			this.setDefaultCellSizes(5, 5);
			m_namedCells = new Hashtable();
		}

		#region ILayoutManager Members

		public override IGuiWidget getNamedItem(string name)
		{
			IGuiWidget ret = null;
			// A Hashtable indexer returns null for an unknown key, so an unknown first name makes
			// this return null.
			SpreadsheetCell child = (SpreadsheetCell)m_namedCells[NameAddress.getFirstAddress(name)];
			if (child != null)
			{
				ret = child.Child;
				// If address parts remain but the child is not a layout manager, the child itself
				// is returned and the rest of the address is not used.
				if (!NameAddress.isSingleAddress(name) && ret is ILayoutManager)
					ret = ((ILayoutManager)ret).getNamedItem(NameAddress.getRemainingAddress(name));
			}
			return ret;
		}

		public void setRowExpandable(int rowNum)
		{
			setRowExpandable(rowNum, true);
		}

		public void setRowExpandable(int rowNum, bool expand)
		{
			// getRowCol creates the row when it does not exist, so a row can be made expandable
			// before any cell lands in it.
			m_layout.getRowCol(RowColType.rowType, rowNum).Expandable = expand;
		}

		public void setColExpandable(int colNum)
		{
			setColExpandable(colNum, true);
		}

		public void setColExpandable(int colNum, bool expand)
		{
			m_layout.getRowCol(RowColType.colType, colNum).Expandable = expand;
		}

		/// <summary>Sets the defaults of the cells in the spreadsheet to a given width and height</summary>
		public void setDefaultCellSizes(int w, int h)
		{
			m_layout.setDefaultCell(new NumericPair(w, h));
		}


		// @TEMPLATE:
		//		<SpreadsheetLayout defaultWidth="" defaultHeight="">
		//			<Cell x="1" y="1" w="1" h="1" style="" id="">
		//			</Cell>
		//			<RowInfo position="1" expandable="boolean"/>
		//			<ColInfo position="1" expandable="boolean"/>
		//		</SpreadsheetLayout>
		public override XmlElement LayoutTemplate
		{
			get
			{
				return base.LayoutTemplate;
			}
			set
			{
				base.LayoutTemplate = value;
				if (m_origionalTemplate.Name != "SpreadsheetLayout")
					throw new Exception("Invalid m_origionalTemplate format");

				// Each row pairs an attribute name with its default text, and the values are read
				// back from column 1 after Cmn.getAttributes.
				string[,] info = new string[,]{{"defaultWidth", "5"}, {"defaultHeight", "5"} };
				Cmn.getAttributes(m_origionalTemplate, info, false);
				// Int32.Parse throws on non-numeric text, so a bad defaultWidth or defaultHeight
				// stops the whole template.
				setDefaultCellSizes(Int32.Parse(info[0, 1]), Int32.Parse(info[1, 1]));
				// Comments or text nodes inside the template are skipped.
				foreach (XmlNode childNode in m_origionalTemplate.ChildNodes)
				{
					XmlElement child = childNode as XmlElement;
					if (child == null)
						continue;
					if (child.Name == "Cell")
						createChildCellFromTemplate(child);
					else if (child.Name == "ColInfo" || child.Name == "RowInfo")
					{
						// The -1 default fails the check below, so every RowInfo or ColInfo needs
						// a positive position. Boolean.Parse accepts only true or false, in any
						// case.
						info = new string[,]{{"position", "-1"}, {"expandable", "true"}};
						Cmn.getAttributes(child, info, false);
						int pos = Int32.Parse(info[0, 1]);
						bool expand = Boolean.Parse(info[1, 1]);
						if (pos <= 0)
							throw new Exception("Invalid col/row position: must be > 0:" + info[0, 1]);
						if (child.Name == "ColInfo")
							setColExpandable(pos, expand);
						else setRowExpandable(pos, expand);
					}
				}
			}
		}

		protected void createChildCellFromTemplate(XmlElement cellInfo)
		{
			if (cellInfo.Name == "Cell")
			{
				// x and y default to -1, so they must be given. w and h count columns and rows:
				// x=2, y=3, w=2 gives a cell over columns 2 and 3 of row 3.
				string[,] info = new string[,]{{"x", "-1"}, {"y", "-1"}, {"w", "1"}, {"h", "1"}, {"style", ""}, {"id", ""}};
				Cmn.getAttributes(cellInfo, info, false);
				int x = Int32.Parse(info[0, 1]);
				int y = Int32.Parse(info[1, 1]);
				int w = Int32.Parse(info[2, 1]);
				int h = Int32.Parse(info[3, 1]);
				string style = info[4, 1];
				string id = info[5, 1];
				if (x <= 0 || y <= 0 || w <= 0 || h <= 0)
					throw new Exception("Bad params in Cell definition: " + cellInfo.OuterXml);
				// The cell is registered before its widget is built, so a named cell still exists
				// when widget creation fails.
				SpreadsheetCell child = addChild(new Rect(x, y, w, h), style, id);
				// Only the first child element is used as the widget.
				XmlElement childItem = cellInfo.SelectSingleNode("*") as XmlElement;
				if (childItem != null)
				{
					IGuiWidget ctl = Application.currentApp.guiMgr.createWidget(childItem);
					if (ctl != null)
					{
						// The base createLocation returns null, so show is skipped unless a
						// subclass supplies a location; the widget is still attached to the cell.
						ILocation cellLoc = createLocation(id, null);
						if (cellLoc != null && cellLoc.ParentElement != null)
							ctl.show(cellLoc);
						ctl.ParentLayout = this;
						child.Child = ctl;
					}
					else
					{
						// The format uses {0} with a single argument.
						Application.currentApp.Log.println(-1, "Unable to create widget from template '{0}'", childItem.OuterXml);
					}
				}
			}
		}
		#endregion

		/// <summary>Adds a <see cref="SpreadsheetCell"/> to the layout.</summary>
		public SpreadsheetCell addChild(Rect sizePos, string style, string name)
		{
			SpreadsheetCell child = createChildCell(sizePos, style, name);
			m_layout.addCell(child);
			// A null or empty name leaves the cell out of the table, where getNamedItem and
			// addChild by location cannot reach it. A repeated name replaces the earlier entry,
			// but both cells stay in the layout.
			if (name != null && name.Length > 0)
				m_namedCells[name] = child;
			return child;
		}

		///<summary>Creates a gui element <see cref="SpreadsheetCell"/> and adds the cell to the layout in the given position with the given properties</summary>
		public SpreadsheetCell addChild(IGuiWidget cellChild, int x, int y, int w, int h, string style, string name)
		{
			SpreadsheetCell myCell = addChild(new Rect(x, y, w, h), style, name);
			cellChild.ParentLayout = this;
			myCell.Child = cellChild;
			return myCell;
		}

		public override void addChild(object child, string location)
		{
			// Debug.Assert runs only in debug builds.
			System.Diagnostics.Debug.Assert(location != null, "location param cannot be null");
			string first_address = NameAddress.getFirstAddress(location);
			SpreadsheetCell cell = (SpreadsheetCell)m_namedCells[first_address];
			if (cell == null)
				throw new Exception("Invalid location name");
			// When the cell is empty, the child goes straight into it and any further address
			// parts are not used.
			if (cell.Child == null || NameAddress.isSingleAddress(location))
			{
				System.Diagnostics.Debug.Assert(child is IGuiWidget,
					"child must be type of IGuiWidget");
				if (cell.Child != null)
					throw new Exception("Adding a child to a cell that has a child is an error");

				IGuiWidget c = null;
				if (child is IGuiWidget)
					c = (IGuiWidget)child;
				cell.Child = c;
				c.ParentLayout = this;
			}
			else
			{
				// The nested manager gets the address minus its first part, so a deeper path is
				// resolved one level at a time.
				if (cell.Child is ILayoutManager)
					((ILayoutManager)cell.Child).addChild(child, NameAddress.getRemainingAddress(location));
				else
					throw new Exception("Specified a NameAddress for a location that doesn't support NameAddress type functionality");
			}
		}

		public override void addChild(object child, XmlElement layoutInfo)
		{
		}

		/// <summary>
		/// Left empty, so no cell is taken out of the algorithm or the name table.
		/// </summary>
		public override void removeChild(object child)
		{
		}

		public override void applyContent(object context)
		{
		}

		public override object Ctl
		{
			get
			{
				// This layout has no native control of its own to expose.
				return null;
			}
		}
	}
}
