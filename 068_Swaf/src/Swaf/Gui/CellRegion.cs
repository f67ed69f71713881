/*
 * Holds a region's id, its area in sheet coordinates and the pixel origin from which
 * SpreadsheetLayoutAlg positions cells lying inside that area; all three are set in the
 * constructor and exposed read-only.
 */
namespace Swaf.Gui
{


    public class CellRegion
    {

        public CellRegion(string id, Swaf.Rect cellArea, Swaf.NumericPair origin)
        {
            m_id = id;
            m_cellArea = cellArea;
            m_origin = origin;
        }


        public string Id
        {
            get { return m_id; }
        }

        public Swaf.Rect CellArea
        {
            get { return m_cellArea; }
        }

        public Swaf.NumericPair Origin
        {
            get { return m_origin; }
        }


        protected string m_id;
        protected Swaf.Rect m_cellArea;
        protected Swaf.NumericPair m_origin;
    }

}
