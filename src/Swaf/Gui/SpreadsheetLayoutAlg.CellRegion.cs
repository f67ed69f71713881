namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for CellRegion.
	/// </summary>
	public class CellRegion
	{
		protected string m_id; //reg id
		protected Rect m_cellArea; //area in sheet that covered by this region
		/// <summary>
		/// Pixel origin used for the cells of this region in place of the running offset.
		/// </summary>
		protected NumericPair m_origin; //pixel offset of the upper-left coord (natural position on screen)

		/// <summary>
		/// CellArea is in sheet units; Origin is in pixels.
		/// </summary>
		public CellRegion(string id, Rect cellArea, NumericPair origin)
		{
			m_id = id;
			m_cellArea = cellArea;
			m_origin = origin;
		}

		public string Id
		{
			get
			{
				return m_id;
			}
		}

		public Rect CellArea
		{
			get
			{
				return m_cellArea;
			}
		}

		public NumericPair Origin
		{
			get
			{
				return m_origin;
			}
		}
	}
}
