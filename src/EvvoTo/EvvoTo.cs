/*
 * A web user control that draws business objects as an image chart with the ASP.NET Chart control.
 * The framework hands it either one business object through displayBizObj or a list through
 * showBizObjs, and it keeps whichever it was given in a field. Render then builds the chart area
 * and asks each configured ChartSeries to add its series and points from that data. After that it
 * applies size, 3D, transparency and legend settings and writes an image tag. A FieldSeries plots
 * chosen fields of one object as points of one series, while a ListFieldSeries makes one series
 * per field and one point per list object.
 */
namespace EvvoTo
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Security.Permissions;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.DataVisualization.Charting;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using Swaf;
    using Swaf.BizObj;
    using Swaf.Container;
    using Swaf.Gui;
    using Swaf.Security;
    using Series = System.Web.UI.DataVisualization.Charting.Series;

    /// <summary>
    /// Child elements in the control's markup are parsed into the Series property by default, so
    /// each nested series tag becomes an entry in m_series.
    /// </summary>
    [AspNetHostingPermission(SecurityAction.Demand, Level=AspNetHostingPermissionLevel.Minimal)]
    [Themeable(true), ParseChildren(true, "Series")]
    public class MsChartBizObjListDisplay : UserControl, IBizObjListDisplay, IBizObjDisplay, IWidget
    {
        protected IBizObj m_curBizObj = null;
        protected IBizObjList m_bizObjs = null;
        /// <summary>
        /// The tilt in degrees of the 3D area; Render reads it only when Enable3d is true.
        /// </summary>
        protected int m_inclination = 30;
        protected bool m_enable3d = false;
        protected bool m_semiTransparent = false;
        protected bool m_showLegend = false;
        protected string m_parentBizProcs;
        /// <summary>
        /// Chart type for the whole control, used by any series whose own DisplayType is None.
        /// </summary>
        protected ChartType m_type = ChartType.Bar;
        protected List<ChartSeries> m_series = new List<ChartSeries>();
        /// <summary>
        /// Created lazily through ChartDisp, so read it through that property unless ChartDisp has
        /// already run.
        /// </summary>
        protected System.Web.UI.DataVisualization.Charting.Chart m_chart;

        private Unit m_width;
        private Unit m_height;

        [Category("Appearance")]
        public int Inclination
        {
            get { return m_inclination; }
            set { m_inclination = value; }
        }
        [Category("Appearance")]
        public bool Enable3d
        {
            get { return m_enable3d; }
            set { m_enable3d = value; }
        }
        [Category("Appearance")]
        public bool SemiTransparent
        {
            get { return m_semiTransparent; }
            set { m_semiTransparent = value; }
        }
        [Category("Appearance")]
        public bool ShowLegend
        {
            get { return m_showLegend; }
            set { m_showLegend = value; }
        }
        [Category("Appearance")]
        public ChartType DisplayType
        {
            get { return m_type; }
            set { m_type = value; }
        }
        [Category("Appearance")]
        public Unit Width
        {
            get { return m_width; }
            set { m_width = value; }
        }
        [Category("Appearance")]
        public Unit Height
        {
            get { return m_height; }
            set { m_height = value; }
        }
        public List<ChartSeries> Series
        {
            get { return m_series; }
        }
        protected internal System.Web.UI.DataVisualization.Charting.Chart ChartDisp
        {
            get
            {
                // The first caller creates the chart, so series setup and Render share one
                // instance per control.
                if (m_chart == null)
                    m_chart = new System.Web.UI.DataVisualization.Charting.Chart();
                return m_chart;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Going through ChartDisp here makes sure m_chart exists before the direct m_chart
            // uses below.
            ChartDisp.RenderType = RenderType.ImageTag;
            // Render adds the area named "Default", and the 3D settings below look it up by that
            // name.
            m_chart.ChartAreas.Add("Default");

            if (Enable3d)
            {
                m_chart.ChartAreas["Default"].Area3DStyle.Enable3D = true;
                m_chart.ChartAreas["Default"].Area3DStyle.Inclination = Inclination;
            }

            // A single object takes precedence when both a single object and a list are set; with
            // neither, no series are added and the chart is drawn empty.
            if (m_curBizObj != null)
            {
                foreach (ChartSeries s in Series)
                    s.setupChart(this, m_curBizObj);
            }
            else if (m_bizObjs != null)
            {
                foreach (ChartSeries s in Series)
                    s.setupChart(this, m_bizObjs);
            }

            m_chart.Width = Width;
            m_chart.Height = Height;
            m_chart.Page = Page;

            if (SemiTransparent)
            {
                // Points have no explicit colour until the palette is applied, so this fills in
                // the real colours that the alpha change below then keeps.
                m_chart.ApplyPaletteColors();
                // An alpha of 127 out of 255 leaves each point's colour at about half opacity.
                foreach (Series s in m_chart.Series)
                    foreach (DataPoint p in s.Points)
                        p.Color = Color.FromArgb(127, p.Color);
            }

            if (ShowLegend)
                m_chart.Legends.Add("Legend1").Enabled = true;

            m_chart.RenderControl(writer);
        }

        #region IBizObjListDisplay Members

        public void showBizObjs(IBusinessProcess bizProc, IBizObjCursor list, bool inContextOfOwnSelect)
        {
            // Keeps the cursor's underlying list, which the list series later enumerate as a whole
            // during Render.
            m_bizObjs = list.Source;
        }
        public IBizObj SelectedBizObj
        {
            get { return null; }
            set { }
        }
        public object SelectedBizObjKeyValue
        {
            get { return null; }
            set { }
        }
        public void getSelectedBizObjs(IBizObjList selected)
        {
        }
        public void setSelectedBizObjs(IBizObjList selected)
        {
        }
        public void updateBizObjs(IBizObjCursor cur)
        {
        }
        public void refresh()
        {
        }
        public Privileges EditPrivilege
        {
            get { return Privileges.ReadOnly; }
            set { }
        }
        public string MaxElements
        {
            get { return ""; }
            set { }
        }
        public bool DrivenByBizProc
        {
            get { return false; }
            set { }
        }
        public event Swaf.Gui.BizObjSelectedInfo BizObjSelected;
        public event BizObjChanged BizObjUpdated;
        public event BizObjChanged BizObjDeleted;
        public event BizObjChanged BizObjAdded;

        #endregion

        #region IBizObjDisplay Members

        public string WidgetId
        {
            get { return ClientID; }
        }

        public string ParentBizProcIds
        {
            get { return m_parentBizProcs; }
            set { m_parentBizProcs = value; }
        }

        /// <summary>
        /// Taken from the first series, so a control whose first series is a FieldSeries reports
        /// disp; with no series it reports list.
        /// </summary>
        public BizProcWidgetType BizProcWidgetType
        {
            get
            {
                Swaf.Gui.BizProcWidgetType bpwType = Swaf.Gui.BizProcWidgetType.list;
                if (Series.Count > 0)
                    bpwType = Series[0].BizProcWidgetType;

                return bpwType;
            }
            set { }
        }

        public void displayBizObj(Swaf.BizObj.IBizObj bizObj)
        {
            m_curBizObj = bizObj;
        }

        public void updateBizObj(Swaf.BizObj.IBizObj bizObj)
        {
        }

        public bool isSelected
        {
            get { return false; }
        }
        public bool isDisplayingContent
        {
            // True once displayBizObj has been given a non-null object.
            get { return (m_curBizObj != null); }
        }
        #endregion
    }

    /// <summary>
    /// Base for one definition inside the control's Series list: it turns the control's data into
    /// chart series during Render.
    /// </summary>
    public abstract class ChartSeries
    {
        protected string m_labelStyle;
        protected ChartType m_type = ChartType.None;

        public ChartType DisplayType
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public string LableStyle
        {
            get { return m_labelStyle; }
            set { m_labelStyle = value; }
        }

        /// <summary>
        /// Both overloads add nothing by default; each subclass overrides only the data shape it
        /// handles, so a FieldSeries given a list contributes no series.
        /// </summary>
        protected internal virtual void setupChart(MsChartBizObjListDisplay chart, IBizObjList bizObjs) {}
        protected internal virtual void setupChart(MsChartBizObjListDisplay chart, IBizObj bizObj) {}

        /// <summary>
        /// Picks display text: the first non-empty entry of text, replaced by the object's
        /// textField value when that field is named and present. For example, with textField "Name"
        /// and text "Sales", an object whose Name is "East" gives "East", one without Name gives
        /// "Sales", and all-empty input gives "".
        /// </summary>
        protected string calculateText(IBizObj bizObj, string textField, params string[] text)
        {
            string displayText = "";
            for (int i = 0; i < text.Length; i++)
            {
                if (!Cmn.IsEmpty(text[i]))
                {
                    displayText = text[i];
                    break;
                }
            }

            if (!Cmn.IsEmpty(textField) && bizObj != null && bizObj.containsField(textField))
                displayText = bizObj.get(textField).ToString();

            return displayText;
        }
        /// <summary>
        /// The series' own type wins unless it is None, in which case the control's type is used; a
        /// series set to None on a control set to Pie becomes a pie series.
        /// </summary>
        protected SeriesChartType convertChartType(ChartType t1, ChartType t2)
        {
            // Bar is the fallback, so both Bar and any unmatched value map here.
            SeriesChartType sct = SeriesChartType.Bar;

            ChartType t = t1;
            if (t == ChartType.None)
                t = t2;

            switch (t)
            {
                case ChartType.Line:
                    sct = SeriesChartType.Line;
                    break;
                case ChartType.Pie:
                    sct = SeriesChartType.Pie;
                    break;
                case ChartType.Column:
                    sct = SeriesChartType.Column;
                    break;
            }

            return sct;
        }

        public abstract BizProcWidgetType BizProcWidgetType { get; }
    }

    /// <summary>
    /// One plotted field: ValueField names the business object field holding the value, and Text
    /// and TextField supply its label.
    /// </summary>
    public class SeriesElement
    {
        protected string m_text;
        protected string m_bizObjTextField;
        protected string m_bizObjValueField;
        public string Text
        {
            get { return m_text; }
            set { m_text = value; }
        }
        public string TextField
        {
            get { return m_bizObjTextField; }
            set { m_bizObjTextField = value; }
        }
        public string ValueField
        {
            get { return m_bizObjValueField; }
            set { m_bizObjValueField = value; }
        }
    }

    [ParseChildren(true, "Items")]
    public class FieldSeries : ChartSeries
    {
        protected string m_title;
        protected string m_titleField;
        protected List<SeriesElement> m_items = new List<SeriesElement>();

        public string Title
        {
            get { return m_title; }
            set { m_title = value; }
        }
        public string TitleField
        {
            get { return m_titleField; }
            set { m_titleField = value; }
        }
        public List<SeriesElement> Items
        {
            get { return m_items; }
        }
        /// <summary>
        /// Adds one series titled from TitleField or else Title, then one point per item.
        /// </summary>
        protected internal override void setupChart(MsChartBizObjListDisplay chart, IBizObj bizObj)
        {
            Series s = chart.ChartDisp.Series.Add(calculateText(bizObj, TitleField, Title));
            if (!Cmn.IsEmpty(LableStyle))
                s["LabelStyle"] = LableStyle;
            s.ChartType = convertChartType(DisplayType, chart.DisplayType);
            foreach (SeriesElement e in Items)
                s.Points.AddXY(calculateText(bizObj, e.TextField, e.Text, e.ValueField), bizObj.get(e.ValueField));
        }

        public override BizProcWidgetType BizProcWidgetType
        {
            get { return BizProcWidgetType.disp; }
        }
    }

    [ParseChildren(true, "Items")]
    public class ListFieldSeries : FieldSeries
    {
        /// <summary>
        /// Names a field on each list object whose value labels that object's points along the X
        /// axis.
        /// </summary>
        protected string m_bizObjTextField;
        public string TextField
        {
            get { return m_bizObjTextField; }
            set { m_bizObjTextField = value; }
        }

        /// <summary>
        /// Builds one series per item, named by the item's Text, then adds one point per list
        /// object to every series. This class also inherits FieldSeries' single-object overload, so
        /// it still charts a lone object.
        /// </summary>
        protected internal override void setupChart(MsChartBizObjListDisplay chart, IBizObjList bizObjs)
        {
            bool useBizObjField = !Cmn.IsEmpty(TextField);
            List<Series> l = new List<Series>();
            foreach (SeriesElement e in Items)
            {
                l.Add(chart.ChartDisp.Series.Add(e.Text));
                if (!Cmn.IsEmpty(LableStyle))
                    l[l.Count - 1]["LabelStyle"] = LableStyle;
                l[l.Count - 1].ChartType = convertChartType(DisplayType, chart.DisplayType);
            }
            int i = 0;
            foreach (IBizObj o in bizObjs)
            {
                // Without TextField the X value is the object's 1-based position: the first object
                // plots at 1, the second at 2.
                object displayText = ++i;
                if (useBizObjField)
                    displayText = o.get(TextField);
                for (int j = 0; j < l.Count; j++)
                    l[j].Points.AddXY(displayText, o.get(Items[j].ValueField));
            }
        }

        public override BizProcWidgetType BizProcWidgetType
        {
            get { return BizProcWidgetType.list; }
        }
    }

    [ParseChildren(true)]
    public class CompositChartSeries : ChartSeries
    {
        /// <summary>
        /// Holds nested series definitions that are parsed from markup children.
        /// </summary>
        protected List<ChartSeries> m_items = new List<ChartSeries>();

        public List<ChartSeries> Items
        {
            get { return m_items; }
        }

        public override BizProcWidgetType BizProcWidgetType
        {
            get { return BizProcWidgetType.list; }
        }
    }

    /// <summary>
    /// None means the series takes the control's DisplayType; convertChartType treats both None and
    /// Bar as a bar chart.
    /// </summary>
    public enum ChartType
    {
        None,
        Line,
        Pie,
        Bar,
        Column
    }
}
