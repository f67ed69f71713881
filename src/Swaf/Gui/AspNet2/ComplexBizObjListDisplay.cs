namespace Swaf.Gui.AspNet2
{
    using Swaf;
    using Swaf.BizObj;
    using Swaf.Container;
    using Swaf.Gui;
    using Swaf.Security;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    /// <summary>
    /// base class to display a list of bizobjs
    /// </summary>    
    [System.Web.UI.ParseChildren(false)]
    public class ComplexBizObjListDisplay : BaseBizObjUserControl, IBizObjListDisplay2
    {

        #region IBizObjListDisplay implementation

        /// <summary>
        /// event handler when bizobjs are updated
        /// </summary>
        public event BizObjChanged BizObjUpdated
        {
            add { this.beforeUpdate = (BizObjChanged) Delegate.Combine(this.beforeUpdate, value); }
            remove { this.beforeUpdate = (BizObjChanged) Delegate.Remove(this.beforeUpdate, value); }
        }

        /// <summary>
        /// event handler when bizobjs are deleted
        /// </summary>
        public event BizObjChanged BizObjDeleted
        {
            add { this.beforeDelete = (BizObjChanged) Delegate.Combine(this.beforeDelete, value); }
            remove { this.beforeDelete = (BizObjChanged) Delegate.Remove(this.beforeDelete, value); }
        }

        /// <summary>
        /// event handler when bizobjs are added
        /// </summary>
        public event BizObjChanged BizObjAdded
        {
            add { this.beforeAdd = (BizObjChanged) Delegate.Combine(this.beforeAdd, value); }
            remove { this.beforeAdd = (BizObjChanged) Delegate.Remove(this.beforeAdd, value); }
        }

        /// <summary>
        /// dataDetailBizRule
        /// </summary>
        public string DataDetailBizRule
        {
            get { return m_dataDetailBizRule; }
            set { m_dataDetailBizRule = value; }
        }

        /// <summary>
        /// dataSourceBizRule
        /// </summary>
        public string DataSourceBizRule
        {
            get { return m_dataSourceBizRule; }
            set { m_dataSourceBizRule = value; }
        }

        /// <summary>
        /// dataSourceBizRuleParam
        /// </summary>
        public string DataSourceBizRuleParam
        {
            get { return m_dataSourceBizRuleParam as string; }
            set { m_dataSourceBizRuleParam = value; }
        }

        /// <summary>
        /// addParentProcess
        /// </summary>
        /// <param name="parent">parent bizproc</param>
        public void addParentProcess(IBusinessProcess parent)
        {
            this.LocalMacros["_controlId"] = this.WidgetId;
            if (parent != null)
                this.LocalMacros["_bizProcId"] = parent.Id;
        }

        #endregion


        #region Constructor

        /// <summary>
        /// main ctor
        /// </summary>
        public ComplexBizObjListDisplay()
            : base()
        {
            // Setting the control type to None stops the base class from routing basic bizproc
            // events here.
            this.m_baseCtlType = BizProcWidgetType.other; // so basic events are not passed on to this widget anymore
        }

        /// <summary>
        /// meant for widgets not created on ASPX pages
        /// </summary>
        /// <param name="widget">widget defintion</param>
        public ComplexBizObjListDisplay(ActiveWidget widget)
            : base(widget)
        {
            this.m_baseCtlType = BizProcWidgetType.other; // so basic events are not passed on to this widget anymore
        }

        /// <summary>
        /// called before the render
        /// look for page state vars to see if the bizobjcolumndisplay has set them
        /// if columnElements isnt set, then initialize it
        /// </summary>
        /// <param name="e">args</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Values saved in page state win over those from markup. On the first load the
            // defaults are stored instead. A non-null value of the wrong type is ignored and not
            // overwritten.
            if (this.State.State["m_colElements"] is int)
                this.m_colElements = (int) this.State.State["m_colElements"];
            else if (this.State.State["m_colElements"] == null)
                this.State.State["m_colElements"] = this.m_colElements;

            if (this.State.State["m_maxElements"] is int)
                this.m_maxElements = (int) this.State.State["m_maxElements"];
            else if (this.State.State["m_maxElements"] == null)
                this.State.State["m_maxElements"] = this.m_maxElements;

            if (this.State.State["m_maxElIsPercent"] is bool)
                this.m_maxElIsPercent = (bool) this.State.State["m_maxElIsPercent"];
            else if (this.State.State["m_maxElIsPercent"] == null)
                this.State.State["m_maxElIsPercent"] = this.m_maxElIsPercent;

            // The radio group may be posted under either UniqueID or ClientID, so both are tried.
            string key = this.Page.Request.Form[this.UniqueID + "$RC"];
            if (Cmn.IsEmpty(key))
                key = this.Page.Request.Form[this.ClientID + "$RC"];
            if (!Cmn.IsEmpty(key))
            {
                Match m = s_radioSelectId.Match(key);
                // The posted radio value carries the row index as "_select_N_". A value that does
                // not match leaves m_selectedIndex at -1.
                if (m.Success)
                    this.m_selectedIndex = int.Parse(m.Groups["index"].Value);
            }
        }
        #endregion

        #region common properties
        /// <summary>
        /// whether there are any bizobjs
        /// </summary>
        public virtual bool HasElements
        {
            get { return this.m_bizObjCursor != null && this.m_bizObjCursor.numElements > 0; }
        }

        /// <summary>
        /// whether current element is also the parent bizobj
        /// </summary>
        public virtual bool IsSelected
        {
            get
            {
                bool ret = false;
                try
                {
                    // Both keys null counts as a match. A key that is not IComparable or is null
                    // on only one side throws, and that exception is swallowed as false.
                    if (this.m_bizObjCursor != null && this.m_bizObjCursor.currentElement != null && (this.m_bizObjCursor.currentElement.KeyValue == null && this.SelectedBizObjKeyValue == null || ((IComparable)this.m_bizObjCursor.currentElement.KeyValue).CompareTo(this.SelectedBizObjKeyValue) == 0))
                        ret = true;
                }
                catch (Exception /* done in order to not throw exception on designer */) { }
                return ret;
            }
        }

        /// <summary>
        /// hasEditPrivilege
        /// </summary>
        /// <param name="appFunction">appFunction</param>
        /// <returns>true if priv</returns>
        public virtual bool HasEditPrivilege(string appFunction)
        {
            return (this.m_app.securityMgr.currentPrincipal.getPrivilege(appFunction) >= Swaf.Security.Privileges.Edit);
        }

        /// <summary>
        /// whether current element is also the parent bizobj or one of it's children
        /// </summary>
        public virtual bool IsThisOrChildSelected
        {
            get
            {
                bool ret = false;
                try
                {
                    if (this.m_bizObjCursor != null && this.m_bizObjCursor.currentElement != null)
                        if ((this.m_bizObjCursor.currentElement.KeyValue == null && this.SelectedBizObjKeyValue == null) || ((IComparable)this.m_bizObjCursor.currentElement.KeyValue).CompareTo(this.SelectedBizObjKeyValue) == 0)
                            ret = true;
                        else
                        {
                            IBizObj selected = this.m_bizObjCursor.Source.search(this.m_bizObjCursor.Source.objectType.KeyFieldNames, this.SelectedBizObjKeyValue);
                            // This also matches when the selected object's parentId equals the
                            // current key, meaning a direct child is selected. The source is
                            // expected to have a "parentId" field, or the swallowed exception
                            // gives false.
                            if (selected != null && ((IComparable)selected["parentId"]).CompareTo(this.m_bizObjCursor.currentElement.KeyValue) == 0)
                                ret = true;
                        }
                }
                catch (Exception /* done in order to not throw exception on designer */) { }
                return ret;
            }
        }

        /// <summary>
        /// whether the named child list of the current bizobj has no elements
        /// </summary>
        /// <param name="name">child list field name</param>
        /// <returns>true if there is no child list or it is empty</returns>
        public virtual bool IsChildListEmpty(string name)
        {
            bool ret = true;
            if (this.CurrentBizObj != null)
            {
                IBizObjList childList = this.CurrentBizObj[name] as IBizObjList;
                if (childList != null && childList.numElements > 0)
                    ret = false;
            }
            return ret;
        }

        /// <summary>
        /// drivenbybizprox
        /// </summary>
        public bool DrivenByBizProc
        {
            get { return (bool)this.getOffline("m_drivenByBizProc"); }
            set { this.putOffline("m_drivenByBizProc", value); }
        }

        /// <summary>
        /// number of maximum elements to display
        /// </summary>
        public string MaxElements
        {
            get
            {
                if (m_maxElIsPercent)
                    return m_maxElements + "%";
                else
                    return m_maxElements.ToString();
            }
            set
            {
                // A trailing "%" switches to percentage mode, which is never switched off again. A
                // value that is not numeric throws FormatException.
                if (value.EndsWith("%"))
                {
                    m_maxElIsPercent = true;
                    m_maxElements = int.Parse(value.Substring(0, value.Length - 1));
                }
                else
                    m_maxElements = int.Parse(value);
            }
        }

        /// <summary>
        /// calculate actual count for maximum elements
        /// </summary>
        /// <returns>real max</returns>
        protected int realMaxElements()
        {
            if (m_maxElIsPercent)
            {
                if (m_bizObjCursor != null)
                    return (int)Math.Ceiling((decimal)(m_bizObjCursor.Source.numElements * m_maxElements) / 100);
                else
                    return -1;
            }
            else
                return m_maxElements;
        }

        /// <summary>
        /// animiType - jquery or animi
        /// </summary>
        public string AnimiType
        {
            get { return (string)getOffline("m_animiType"); }
            set { putOffline("m_animiType", value); }
        }

        /// <summary>
        /// css of the individual child list elements to animate on
        /// </summary>
        public string ChildCssClass
        {
            get { return (string)getOffline("m_childCss"); }
            set { putOffline("m_childCss", value); }
        }

        /// <summary>
        /// is the bizobj data in descending order
        /// </summary>
        public bool DataIsDesc
        {
            get { return (bool)getOffline("m_dataIsDesc"); }
            set { putOffline("m_dataIsDesc", value); }
        }

        /// <summary>
        /// starting header level used to calulate the HeaderLevel property
        /// </summary>
        public int StartingHeaderLevel
        {
            get { return (int)getOffline("m_startingHeaderLevel"); }
            set { putOffline("m_startingHeaderLevel", value); }
        }

        /// <summary>
        /// number of elements in a row
        /// </summary>
        public int ColumnElements
        {
            get
            {
                int ret = (int)this.getOffline("m_colElements");
                // -1 means one row holding every element; with no cursor it gives 0.
                if (ret == -1)
                {
                    if (m_bizObjCursor != null)
                        ret = m_bizObjCursor.Source.numElements;
                    else
                        ret = 0;
                }
                return ret;
            }
            set { this.putOffline("m_colElements", value); }
        }

        /// <summary>
        /// returns the common %width of each column
        /// based upon the m_colElements count
        /// </summary>
        public virtual string CommonColWidth
        {
            get
            {
                int cols = ColumnElements;
                int ret = (cols != 0) ? 100 / cols : 100;
                return ret + "%";
            }
        }

        /// <summary>
        /// whether the current element is the first element in the list
        /// does not refer to whether its a first child
        /// </summary>
        public bool IsFirst
        {
            get
            {
                return (Index == 0);
            }
        }

        /// <summary>
        /// css for if its the first or last element in the list
        /// not for children lists
        /// </summary>
        public string FirstOrLastCssName
        {
            get
            {
                string ret = "";
                if (IsFirst)
                    ret = "FirstChild";
                else if (IsLast)
                    ret = "LastChild";
                return ret;
            }
        }

        /// <summary>
        /// if the current element is the selected bizobj
        /// </summary>
        public string SelectedCssName
        {
            get
            {
                string ret = "";
                if (IsSelected)
                    ret = "Selected";
                return ret;
            }
        }
        #endregion

        #region methods that just source from ComplexBizObjDetailDisplay

        /// <summary>
        /// HeaderLevel
        /// </summary>
        public int HeaderLevel
        {
            get { return StartingHeaderLevel + Depth; }
        }        

        /// <summary>
        /// whether the current element is the last in the list
        /// </summary>
        public bool IsLast
        {
            get
            {
                return (this.m_bizObjCursor != null && this.m_bizObjCursor.Source.numElements != 0 && this.CurrentBizObj != null && (Index == this.m_bizObjCursor.Source.numElements - 1));
            }
        }

        /// <summary>
        /// isFirstOrLast
        /// </summary>
        public bool IsFirstOrLast
        {
            get { return IsFirst || IsLast; }
        }

        /// <summary>
        /// whether or not, if at the moment of displaying the first child list, the display element is firstchild
        /// </summary>
        /// <returns>true if this is first child</returns>
        public bool IsFirstChild
        {
            get
            {
                bool ret = false;
                if (this.m_bizObjCursor != null && this.m_bizObjCursor.Source.numElements != 0 && this.CurrentBizObj != null)
                {
                    // A row counts as a first child when the row before it is shallower. Index 0
                    // is always a first child.
                    int depth = (int)this.CurrentBizObj["depth"];
                    if (this.Index == 0)
                        ret = true;
                    else if (this.Index > 0)
                    {
                        IBizObj prev = this.m_bizObjCursor.Source[this.Index - 1];
                        int prevDepth = (int)prev["depth"];
                        ret = (prevDepth < depth);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// hasChildren
        /// </summary>
        public bool HasChildren
        {
            get
            {
                bool ret = false;
                if (this.m_bizObjCursor != null && this.m_bizObjCursor.Source.numElements != 0 && this.CurrentBizObj != null)
                {
                    int last = this.m_bizObjCursor.Source.numElements - 1;
                    int depth = (int)this.CurrentBizObj["depth"];
                    // The last row has no next row, so it never has children.
                    if (this.Index != last)
                    {
                        IBizObj next = this.m_bizObjCursor.Source[this.Index + 1];
                        int nextDepth = (int)next["depth"];
                        ret = (nextDepth > depth);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// whether or not, if at the moment of displaying the first child list, the display element is lastchild
        /// </summary>
        /// <returns>true if this is last child</returns>
        public bool IsLastChild
        {
            get
            {
                bool ret = false;
                if (this.m_bizObjCursor != null && this.m_bizObjCursor.Source.numElements != 0 && this.CurrentBizObj != null)
                {
                    int last = this.m_bizObjCursor.Source.numElements - 1;
                    int depth = (int)this.CurrentBizObj["depth"];
                    if (this.Index == last)
                        ret = true;
                    else
                    {
                        IBizObj next = this.m_bizObjCursor.Source[this.Index + 1];
                        int nextDepth = (int)next["depth"];
                        // Any change in depth on the next row, deeper or shallower, makes this row
                        // the last at its level.
                        ret = (nextDepth != depth);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// getNavLink
        /// </summary>
        /// <param name="urlParams">url params</param>
        /// <returns>url</returns>
        public string getNavLink(string urlParams)
        {
            Swaf.IApplication app = Swaf.Application.currentApp;
            this.CurrentBizObj = this.m_bizObjCursor.currentElement;
            string val = this.LocalMacros["navLink" + this.CurrentBizObj["depth"]] as string;
            if (val == null || val == "")
                val = LocalMacros["navLink"] as string;
            if (val == null)
                val = "";
            return app.resMgr.resolve(val, LocalMacros);
        }

        /// <summary>
        /// depth relative to the first bizobj in the list
        /// </summary>
        public int Depth
        {
            get
            {
                // if depth doesnt exist on bizobj, ret -1
                int actualDepth = (this.m_bizObjCursor.currentElement.containsField("depth") ? (int)this.m_bizObjCursor.currentElement["depth"] : -1);
                // The base depth is taken once, from the first element (or the last one when
                // DataIsDesc is set), and then cached for the life of the control. For example, a
                // first depth of 2 and a current depth of 4 give a Depth of 2.
                if (m_initialDepth == -1 && actualDepth != -1)
                {
                    IBizObjList cur = this.m_bizObjCursor.Source;
                    if (!this.DataIsDesc)
                        this.m_initialDepth = (int)cur[0]["depth"]; // for assumed ascending order
                    else
                        this.m_initialDepth = (int)cur[cur.numElements - 1]["depth"]; // for assumed descending order
                }
                return actualDepth - m_initialDepth;
            }
        }

        /// <summary>
        /// the zero based Index of the bizobj being processed in the source cursor
        /// </summary>
        public int Index
        {
            get { return this.m_processCount; }
        }

        /// <summary>
        /// the One based Index of the bizobj being processed in the source cursor
        /// </summary>
        public int OneBasedIndex
        {
            get { return this.m_processCount + 1; }
        }

        /// <summary>
        /// reset the current col count to zero
        /// used by asp callers only, to reset the count that is normally tracked in 'processInnerList()'
        /// </summary>
        public string ResetColCount
        {
            get
            {
                // Template expressions read this to reset the column count mid-render. It always
                // returns an empty string so nothing is written out.
                this.m_curColCount = 0;
                return "";
            }
        }
        #endregion

        #region 960 grid methods

        /// <summary>
        /// child grid 960 masks
        /// </summary>
        public string ChildGrid960Classes
        {
            get
            {
                string gridSize = Macro("gridSize") as string;
                string cols = Macro("gridCols") as string;
                if (Cmn.IsEmpty(gridSize))
                    return "";
                string alphaOmega = "";
                if (this.IsFirst)
                    alphaOmega = "alpha";
                else if (this.IsLast)
                    alphaOmega = "omega";
                else if (!Cmn.IsEmpty(cols))
                {
                    // The one-based position is compared with gridCols. For example, with gridCols
                    // 3 the 3rd item gets a remainder of 0 (omega) and the 4th gets 1 (alpha).
                    // First and last items take precedence.
                    int div = getItemDiv(m_processCount + 1, cols);
                    if (div == 1)
                        alphaOmega = "alpha";
                    else if (div == 0)
                        alphaOmega = "omega";
                }
                return String.Format("grid_{0} {1}", gridSize, alphaOmega);
            }
        }

        /// <summary>
        /// child grid 960 masks if child count was odd
        /// </summary>
        public string ChildGrid960Classes2Level
        {
            get
            {
                string gridSize = Macro("gridSize") as string;
                string cols = Macro("gridCols") as string;
                if (Cmn.IsEmpty(gridSize))
                    return "";
                string alphaOmega = "";
                if (this.IsFirst)
                    alphaOmega = "alpha";
                else if (this.IsLast)
                    alphaOmega = "omega";
                else if (!Cmn.IsEmpty(cols))
                {
                    // This uses the zero-based count, so the alpha and omega positions move one
                    // place earlier than in ChildGrid960Classes.
                    int div = getItemDiv(m_processCount, cols);
                    if (div == 1)
                        alphaOmega = "alpha";
                    else if (div == 0)
                        alphaOmega = "omega";
                }
                return String.Format("grid_{0} {1}", gridSize, alphaOmega);
            }
        }

        /// <summary>
        /// is its the end of a 960 row
        /// </summary>
        public bool IsEndGrid960Row
        {
            get
            {
                string cols = Macro("gridCols") as string;
                return (getItemDiv(m_processCount + 1, cols) == 0);
            }
        }

        /// <summary>
        /// is its the end of a 960 row for two level nested lists
        /// </summary>
        public bool IsEndGrid960Row2Level
        {
            get
            {
                string cols = Macro("gridCols") as string;
                return (getItemDiv(m_processCount, cols) == 0);
            }
        }

        /// <summary>
        /// is its the end of a 960 row
        /// </summary>
        /// <param name="num">number to divide</param>
        /// <returns></returns>
        public bool IsItemDiv(string num)
        {
            return (getItemDiv(m_processCount + 1, num) == 0);
        }

        /// <summary>
        /// get item div
        /// </summary>
        /// <param name="curNum">current number</param>
        /// <param name="num">number to divide</param>
        /// <returns></returns>
        protected int getItemDiv(int curNum, string num)
        {
            int ret = -1;
            int divNum = 0;
            int.TryParse(num, out divNum);
            // A missing, non-numeric or zero divisor gives -1, which never matches the 0 or 1
            // checks, so no grid class is added.
            if (divNum > 0)
                ret = curNum % divNum;
            return ret;
        }

        /// <summary>
        /// get NumCols
        /// </summary>
        /// <returns></returns>
        public int getNumCols()
        {
            return m_colElements;
        }
        #endregion

        /// <summary>
        /// exposes base method but here just for safety
        /// only called out 'IBizObjListDisplay2' interface
        /// </summary>
        /// <param name="bizproc">bizproc</param>
        /// <param name="cursor">cursor</param>
        /// <param name="inContextOfOwnSelect">inContextOfOwnSelect</param>
        public virtual void showBizObjs(IBusinessProcess bizproc, IBizObjCursor cursor, bool inContextOfOwnSelect)
        {
            if (this.Page == null)
                return;
            m_bizObjCursor = cursor;

            // Controls are cleared and rebuilt for each new cursor, so the generated ids follow
            // the new list.
            this.clearControls();
            this.createControls();


            // sets up _doPostback method
            this.Page.GetPostBackEventReference(this, "");

            // event is lost when doPostBack is called via js
            // because this widget is moved from one page to another dynamically
            // setting SelectedBizObj & currentBizObj when 'm_selectedIndex' is set tries to preserve that
            if (m_selectedIndex >= 0 && cursor.Source.numElements > m_selectedIndex && bizproc != null)
                bizproc.selectBizObj(cursor.Source[m_selectedIndex].KeyValue, this);
        }
        #region animation support

        /// <summary>
        /// register animi controls js
        /// </summary>
        /// <param name="writer">writer</param>
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            // Script is registered only when AnimiType is set and there is at least one element.
            // Registration is keyed by control ID, so there is one script per control.
            if (this.AnimiType != null && this.m_bizObjCursor != null && this.m_bizObjCursor.Source.numElements > 0)
            {
                if (String.Compare("JQuery", this.AnimiType, true) == 0)
                {
                    string script = String.Format("new JquerySlideShow('{0}');", this.ClientID);
                    Page.ClientScript.RegisterStartupScript(typeof(ComplexBizObjListDisplay), this.ID, script, true);
                }
                else
                {
                    // Fade options look like "Fade2x(fadeSpeed, s1, s2...)". A numeric fadeSpeed
                    // is written unquoted, and any other value is quoted as a string.
                    Match m = s_fade.Match(this.AnimiType);
                    if (m.Success)
                    {
                        string fadeSpeed = "normal";
                        if (!Cmn.IsEmpty(m.Groups["fadeSpeed"].Value))
                            fadeSpeed = m.Groups["fadeSpeed"].Value;

                        StringBuilder sb = new StringBuilder(500);
                        sb.Append("new animi('").Append(this.ClientID).Append("','").Append(this.ChildCssClass);
                        sb.Append("',");
                        int fs;
                        if (int.TryParse(fadeSpeed, out fs))
                            sb.Append(fadeSpeed);
                        else
                            sb.Append("'").Append(fadeSpeed).Append("'");
                        sb.Append(",[");
                        CaptureCollection cc = m.Groups["speed"].Captures;
                        if (cc.Count == 0)
                            sb.Append(10000);
                        else
                        {
                            for (int i = 0; i < cc.Count; i++)
                            {
                                // Each speed gets two zeros appended, which multiplies it by 100.
                                // For example, 50 becomes 5000. With no speeds the single default
                                // is 10000.
                                sb.Append(cc[i].Value).Append("00");
                                if (i != cc.Count - 1)
                                    sb.Append(",");
                            }
                        }
                        sb.Append("]).go();");

                        Page.ClientScript.RegisterStartupScript(typeof(ComplexBizObjListDisplay), this.ID, sb.ToString(), true);
                    }
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// use this to add objs to bizobjs collection
        /// </summary>
        /// <param name="bizObj">bizObj</param>
        public virtual void addBizObj(IBizObj bizObj)
        {
            // complex controls dont scroll up anywhere
        }

        /// <summary>
        /// remove bizobj from list
        /// </summary>
        /// <param name="bizObj">removes bizobj from the display and underlying bizobjs collection</param>
        public virtual void removeBizObj(IBizObj bizObj)
        {
            // complex controls dont scroll up anywhere
        }

        /// <summary>
        /// Selected BizObj
        /// </summary>
        public virtual IBizObj SelectedBizObj
        {
            get
            {
                Object keyValue = this.ViewState["sid"];
                if (keyValue != null && this.m_bizObjCursor != null)
                    return findBizObjFromKey(keyValue);
                else
                    return null;
            }
            set
            {
                Object keyValue = (value == null ? null : value.KeyValue);
                this.ViewState["sid"] = keyValue;
            }
        }

        /// <summary>
        /// selected bizobj key
        /// </summary>
        public virtual object SelectedBizObjKeyValue
        {
            get { return this.ViewState["sid"]; }
            set { this.ViewState["sid"] = value; }
        }

        /// <summary>
        /// returns list of selected bizobjs
        /// </summary>
        /// <param name="selected">selected</param>
        public virtual void getSelectedBizObjs(IBizObjList selected)
        {
            // not supported here
        }

        /// <summary>
        /// sets the bizobjs which are selected
        /// </summary>
        /// <param name="selected">selection</param>
        public virtual void setSelectedBizObjs(IBizObjList selected)
        {
            m_selectedBizObjs = selected;
        }

        /// <summary>
        /// removes the selected bizobjs from the list
        /// </summary>
        /// <param name="selectedList">list of selected bizobjs</param>
        public virtual void removeSelectedBizObjs(IBizObjList selectedList)
        {
            // never supported since maintains no reference to the source
        }

        /// <summary>
        /// updates the current set of bizobjs based on the source
        /// </summary>
        /// <param name="src">source</param>
        public virtual void updateBizObjs(IBizObjCursor src)
        {
            // transient updates - changes changes lost when we navigate from a bizrule that caused an update
            this.showBizObjs(null, src, false);

            // record changes
            this.updateBizObjList();
        }

        /// <summary>
        /// refresh - does nothing
        /// </summary>
        public virtual void refresh()
        {
            // do nothing
        }

        /// <summary>
        /// when each bizobj is updated - it is tranferred to an actual collection of changes
        /// </summary>
        public void updateBizObjList()
        {
            m_updatedBizObjs = new Dictionary<string, IBizObj>();

            // The collection is rebuilt on each call, so only fields changed during this pass are
            // written back.
            foreach (Control ctl in this.Controls)
            {
                this.updateBizObjField(ctl);
            }

            foreach (IBizObj obj in m_updatedBizObjs.Values)
            {
                // Each changed object is pushed to every parent bizproc listed in state, once per
                // object.
                foreach (string parentId in this.State.ParentBizProcIds)
                {
                    ActiveBizProc parent = this.BPC.getActiveBizProc(parentId);
                    parent.BizProc.updateBizObj(obj);
                }
            }
        }

        /// <summary>
        /// updateBizObjs overriden to track bizobjs updated in order to being written back to parent 
        /// </summary>
        /// <param name="bizObj">bizObj</param>
        /// <param name="fieldName">field parameter</param>
        /// <param name="newVal">new bizObj Field value</param>
        protected override void updateBizObj(IBizObj bizObj, string fieldName, object newVal)
        {
            base.updateBizObj(bizObj, fieldName, newVal);
            if (m_updatedBizObjs != null)
                m_updatedBizObjs[bizObj.KeyValue.ToString()] = bizObj;
        }
        #endregion

        /// <summary>
        /// getCtrlPostfix
        /// </summary>
        /// <param name="postFix">post fix</param>
        /// <returns>id</returns>
        public string getCtlPostfix(string postFix)
        {
            // Asking for a postfixed id switches on the checkbox client script.
            this.m_addChkboxControlClientScript = true;
            return this.ClientID + postFix;
        }

        #region process list
        /// <summary>
        /// encapsulates the entire process of going through the list when displaying controls
        /// </summary>
        /// <param name="info">HtmlBlockInfo</param>
        public void processList(HtmlBlockInfo info)
        {
            if (m_bizObjCursor == null)
                return;
            this.m_processCount = 0;
            while (!this.m_bizObjCursor.eof)
            {
                if (!this.keepProcessingList(info))
                    return;
                // Only a single-column layout (1, or -1 for all in one row) processes the element
                // here. Any other column count generates an empty row block, and the template is
                // expected to call processInnerList to consume the elements for that row.
                if (this.m_colElements == 1 || this.m_colElements == -1)
                    this.processBizObj(info, this.m_bizObjCursor, true);
                else
                    info.generateBlock("");
            }
        }

        /// <summary>
        /// further divides the process list into 'n' number of columns
        /// </summary>
        /// <param name="info">HtmlBlockInfo</param>
        public void processInnerList(HtmlBlockInfo info)
        {
            m_curColCount = 0;
            while (!this.m_bizObjCursor.eof)
            {
                // The column limit is checked before the element is processed. The cursor only
                // advances inside processBizObj, so returning here leaves the next element for the
                // following row.
                if (m_curColCount >= m_colElements || !this.keepProcessingList(info))
                    return;
                m_curColCount++;

                this.processBizObj(info, this.m_bizObjCursor, true);
            }
        }

        /// <summary>
        /// processChildList
        /// </summary>
        /// <param name="childName">child name</param>
        /// <param name="info">HtmlBlockInfo</param>
        public void processChildList(string childName, HtmlBlockInfo info)
        {
            IBizObj bizObj = this.CurrentBizObj;
            if (bizObj != null)
            {
                IBizObjList childList = bizObj[childName] as IBizObjList;
                if (childList != null)
                {
                    // The count starts at -1 and goes up before each child list is processed, so
                    // the first child list of an element is numbered 0.
                    this.m_currentChildListCount++;
                    IBizObjCursor cursor = childList.createCursor();
                    while (!cursor.eof)
                    {
                        // Passing false keeps m_processCount and the child list count unchanged
                        // while the child rows are walked.
                        this.processBizObj(info, cursor, false);
                    }
                    // processBizObj set CurrentBizObj to each child element. This line restores
                    // the parent so the rest of the parent's template binds to the right object.
                    this.CurrentBizObj = bizObj;
                }
            }
        }

        /// <summary>
        /// scans the controls to see if any of the id's are encoded with the field name
        /// operation is somewhat convoluted since control's collections do not support the Add Methods
        /// :-(
        /// </summary>
        /// <param name="info">HtmlBlockInfo</param>
        /// <param name="bizObjCursor">source</param>
        /// <param name="resetChildListCount">whether the list position advances and the child list count is reset</param>
        protected virtual void processBizObj(HtmlBlockInfo info, IBizObjCursor bizObjCursor, bool resetChildListCount)
        {
            IBizObj bizObj = bizObjCursor.currentElement;
            this.CurrentBizObj = bizObj;
            if (bizObj != null)
            {
                this.setupParentStack();

                // reset macros
                int curDepth = -1;
                // The depth macro is set only once lastResolve has seen "$curDepth$" in a resolved
                // value. Templates resolved before that point do not get it.
                if (m_shouldAddDepthMacro)
                    LocalMacros["curDepth"] = curDepth = this.Depth;
                LocalMacros["index"] = this.m_processCount;
                string objectKey = this.generateClientObjectKey(bizObj, bizObjCursor);

                // Each entry in the generated block is a string array holding {control id, field
                // name}.
                IList ctlList = info.generateBlock(objectKey);
                // first pass - to set the ReadOnlyText control in bizobjfield processing
                for (int i = 0; i < ctlList.Count; i++)
                {
                    String[] ctrlInfo = (String[])ctlList[i];
                    this.processField(ctlList, i, ctrlInfo[1], ctrlInfo[0]);
                }
                // second pass - to set ReadOnLyText control being on top 
                for (int i = 0; i < ctlList.Count; i++)
                {
                    String[] ctrlInfo = (String[])ctlList[i];
                    this.checkForCtlRelationships(ctlList, ctrlInfo[1], ctrlInfo[0]);
                }
            }
            // The cursor always advances, even when currentElement is null, so the caller's eof
            // loop keeps making progress.
            bizObjCursor.moveNext();
            // Only top-level elements advance m_processCount (Index). Child list rows leave it
            // unchanged, so Index stays the position in the main list.
            if (resetChildListCount)
            {
                m_processCount++;
                // Setting this back to -1 drops the child segment from the generated keys of the
                // next top-level element.
                m_currentChildListCount = -1;
            }
        }

        /// <summary>
        /// checks for relationships between controls ReadOnlyText and other controls
        /// </summary>
        /// <param name="list">list</param>
        /// <param name="fieldName">bizobj field name</param>
        /// <param name="ctlName">control name</param>
        protected virtual void checkForCtlRelationships(IList list, string fieldName, string ctlName)
        {
            Control ctl = this.FindControl(ctlName);
            if (ctl is ReadOnlyText)
            {
                ReadOnlyText ctrl = (ReadOnlyText)ctl;
                // if the ctrlname is forCtl then set ReadOnlyText to point to the "ctlname" page (so it shows up on top when displayed)
                if (!Cmn.IsEmpty(ctrl.LabelFor))
                {
                    foreach (String[] s in list)
                    {
                        // LabelFor first holds a field name. It is replaced with the ClientID of
                        // the control bound to that field, and the search stops at the first
                        // match.
                        if (ctrl.LabelFor.CompareTo(s[1]) == 0)
                        {
                            Control boundCtl = this.FindControl(s[0]);
                            if (boundCtl != null)
                                ctrl.LabelFor = boundCtl.ClientID;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// processes the control found in 'FindControl'
        /// </summary>
        /// <param name="list">list</param>
        /// <param name="listIndex">index</param>
        /// <param name="fieldName">bizobj field name</param>
        /// <param name="ctlName">control name</param>
        protected virtual void processField(IList list, int listIndex, string fieldName, string ctlName)
        {
            Control ctl = FindControl(ctlName);
            if (ctl != null)
            {
                this.processControl(ctl, fieldName);
                // When FindControl resolves to a control whose ID differs from the requested name,
                // the list entry is rewritten to the real ID so the second pass can find it.
                if (ctlName.CompareTo(ctl.ID) != 0)
                    list[listIndex] = new String[] { ctl.ID, fieldName };
            }
        }

        /// <summary>
        /// setup parent if it has a depth field only for childlists
        /// </summary>
        protected void setupParentStack()
        {
            if (this.CurrentBizObj != null && this.CurrentBizObj.containsField("depth"))
            {
                // Clones the bizobject - this is totally safe for bizobjects because of the properties of the type system
                // Parents should always refer to the original depth, which is why we push a clone of the bizobject
                m_parents.Push((IBizObj)((ICloneable)this.CurrentBizObj).Clone());
            }
        }
        #endregion

        #region processControl()
        /// <summary>
        /// somewhere we need to be able to tell if the $curDepth$ macro will ever need to be added
        /// </summary>
        /// <param name="val">value to resolve</param>
        /// <returns>resolved val</returns>
        protected override string lastResolve(string val)
        {
            // This flag is only ever switched on; nothing here switches it off. Reading it here
            // lets processBizObj skip computing Depth when no template uses it.
            if (!m_shouldAddDepthMacro && val.Contains("$curDepth$"))
                m_shouldAddDepthMacro = true;
            return base.lastResolve(val);
        }

        /// <summary>
        /// Sets the actual Control value after also setting the control member variables
        /// </summary>
        /// <param name="obj">IBizObj</param>
        /// <param name="ctl">control</param>
        /// <param name="fldName">fld name</param>
        /// <param name="fldValue">fld value</param>
        /// <returns>true on success</returns>
        protected override bool processControl(IBizObj obj, Control ctl, string fldName, ref string fldValue)
        {
            bool retVal = base.processControl(obj, ctl, fldName, ref fldValue);
            if (retVal && ctl is ReadOnlyText)
            {
                ReadOnlyText roctl = (ReadOnlyText)ctl;
                // Editing is allowed only above ViewAllAllowed. Controls marked Never are left
                // alone.
                if (roctl.ContentEditable != ReadOnlyText.EditOption.Never)
                    roctl.ContentEditable = ((int) m_editPriv > (int)Security.Privileges.ReadOnly ) ? ReadOnlyText.EditOption.Editable : ReadOnlyText.EditOption.ReadOnly;
                // The "$HeaderLevel$" placeholder tag becomes H1, H2 and so on, from
                // StartingHeaderLevel plus Depth. A level of 0 or less falls back to div.
                if (String.Compare("$HeaderLevel$", roctl.TagName) == 0)
                {
                    if (HeaderLevel > 0)
                        roctl.TagName = "H" + HeaderLevel;
                    else
                        roctl.TagName = "div";
                }
            }
            else if (!retVal && ctl is ICheckBoxControl && fldName == ".select")
            {
                if (m_selectedBizObjs == null || m_selectedBizObjs.search(obj.type.KeyFieldNames, obj.KeyValue) == null)
                    fldValue = "False";
                else
                    fldValue = "True";
                retVal = true;
            }
            else if (!retVal && ctl is EndContainingDiv)
            {
                // childDepth stays 0 on the last element, and also when no base depth has been
                // taken yet.
                int selfDepth = this.Depth;
                int childDepth = 0;
                // Depths are relative to m_initialDepth, so this lookahead matches the Depth
                // property. For example, a base of 1 and a next element at depth 3 give a
                // childDepth of 2.
                if (this.m_initialDepth != -1 && this.m_bizObjCursor.currentPosition < this.m_bizObjCursor.Source.numElements - 1)
                {
                    IBizObj next = this.m_bizObjCursor.Source[this.m_bizObjCursor.currentPosition + 1];
                    childDepth = ((int)next["depth"]) - this.m_initialDepth;
                }
                ((EndContainingDiv)ctl).setupDepths(this.m_initialDepth, selfDepth, childDepth, this.m_parents);
            }
            return retVal;
        }
        #endregion

        /// <summary>
        /// figures out the primary key field value
        /// by scanning the fi0..n number of fields
        /// </summary>
        /// <param name="bizObj">source</param>
        /// <param name="childCur">childCur</param>
        /// <returns>returns the key</returns>
        protected virtual string generateClientObjectKey(IBizObj bizObj, IBizObjCursor childCur)
        {
            Debug.Assert(bizObj != null);
            string ret = "_";
            string listIndex = this.m_bizObjCursor.currentPosition.ToString();
            // Key examples: the top-level element at position 4 gives "_4". The third child
            // (position 2) of that element's second child list (count 1) gives "_4_1_2". The
            // position is read after the previous step moved the main cursor on, so this depends
            // on the cursor state at that moment.
            string childlistindex = (this.m_currentChildListCount == -1 ? "" : "_" + m_currentChildListCount + "_" + childCur.currentPosition);
            return ret + listIndex + childlistindex;
        }

        /// <summary>
        /// returns the BizObj field name from an HtmlControl ID
        /// </summary>
        /// <param name="fieldName">fieldName</param>
        /// <returns>properfield name</returns>
        protected override string getProperBizObjFieldName(string fieldName)
        {
            fieldName = base.getProperBizObjFieldName(fieldName);
            int index = fieldName.LastIndexOf('.');
            // A trailing ".N" numeric segment is removed. For example, "name.3" becomes "name",
            // while "a.b" is left as it is.
            if (index == -1 || !s_numOnly.IsMatch(fieldName.Substring(index + 1)))
                return fieldName;
            fieldName = fieldName.Substring(0, index);
            return fieldName;
        }

        /// <summary>
        /// getKeyFromString
        /// </summary>
        /// <param name="bizObjType">bizObjType</param>
        /// <param name="key">key</param>
        /// <returns>the key</returns>
        protected virtual object getKeyFromString(IBizObjDefinition bizObjType, string key)
        {
            return bizObjType.convertValueToKeyType(key);
        }

        /// <summary>
        /// returns the bizobject from a control that is being passed a click event
        /// originally introduced for ASP.NET
        /// </summary>
        /// <param name="ctl">ctl</param>
        /// <param name="baseCtlId">base control id</param>
        /// <returns>returns IBizObj</returns>
        protected override IBizObj getBizObjFromControl(Control ctl, ref string baseCtlId)
        {
            string ctlId = ctl.ID;
            Match m = s_key.Match(ctlId);
            if (m.Success)
            {
                // Ids ending in "_N" take the row from the key-field control with the same suffix.
                // If that control is missing, the Nth source element is used instead.
                baseCtlId = m.Groups[1].Value;
                string index = m.Groups[2].Value;
                int idx;
                if (int.TryParse(index, out idx))
                {
                    string findStr = m_bizObjCursor.Source.objectType.KeyFieldNames + "_" + idx;
                    Control findCtl = this.FindControl(findStr);
                    if (findCtl != null)
                        return this.findBizObjFromKey(this.getControlValueForBizObjField(findCtl, m_bizObjCursor.Source.objectType.KeyFields[0] as BizObjField, null, null, true));
                    else
                        return m_bizObjCursor.Source[idx];
                }
            }
            else
            {
                m = s_buttonKey.Match(ctlId);
                if (m.Success)
                {
                    baseCtlId = m.Groups[1].Value;
                    // For button ids, the 32-character segment after the index is read as the key.
                    // Group 3 is that segment, not the numeric index.
                    string index = m.Groups[3].Value;
                    return findBizObjFromKey(this.m_bizObjCursor.Source.objectType.convertValueToKeyType(index));
                }
            }
            return null;
        }

        /// <summary>
        /// looks through bizobjs in current source to find matching bizobj from key
        /// </summary>
        /// <param name="key">keyvalue object</param>
        /// <returns>the bizobj or null</returns>
        protected virtual IBizObj findBizObjFromKey(object key)
        {
            foreach (IBizObj bizObj in m_bizObjCursor.Source)
            {
                // Equals is used here, so the key types must match. A null KeyValue on an element
                // throws.
                if (bizObj.KeyValue.Equals(key))
                    return bizObj;
            }
            return null;
        }

        /// <summary>
        /// whether we are to process the list further
        /// </summary>
        /// <param name="info">HtmlBlockInfo</param>
        /// <returns>retVal</returns>
        protected virtual bool keepProcessingList(HtmlBlockInfo info)
        {
            int maxElements = this.realMaxElements();
            // Any value of -1 or below means no limit. Zero stops processing before the first
            // element.
            return (maxElements <= -1) || (this.m_processCount < maxElements);
        }

        #region Member Variables
        /// <summary>
        /// m_privilege
        /// </summary>
        protected Privileges m_privilege;

        /// <summary>
        /// m_bizObjCursor
        /// </summary>
        protected IBizObjCursor m_bizObjCursor = null;

        /// <summary>
        /// m_selectedBizObjs
        /// </summary>
        protected IBizObjList m_selectedBizObjs = null;
        #endregion

        #region Events
        private BizObjChanged beforeUpdate;
        private BizObjChanged beforeDelete;
        private BizObjChanged beforeAdd;
        #endregion

        /// <summary>
        /// searches for radio button postback to find if it was the user, then sets 'm_selectedIndex'
        /// </summary>
        private static Regex s_radioSelectId = new Regex("_select_(?'index'\\d+)_");
        /// <summary>
        /// regular expression to check for fade options
        /// </summary>
        protected static Regex s_fade = new Regex(@"^(?'type'Fade2x|JFade)(\((?'fadeSpeed'[^,\)]+)(\s*,\s*(?'speed'\d+))*\))?$");
        /// <summary>
        /// numonly
        /// </summary>
        protected static Regex s_numOnly = new Regex(@"^\d+$");
        protected int m_maxElements = -1;
        protected bool m_maxElIsPercent = false;
        protected int m_colElements = 1;
        protected bool m_addChkboxControlClientScript = false;
        protected int m_processCount = 0;
        protected Dictionary<string, IBizObj> m_updatedBizObjs = null;
        protected string m_dataDetailBizRule = null;
        protected string m_dataSourceBizRule = null;
        protected object m_dataSourceBizRuleParam = null;
        protected int m_initialDepth = -1;

        protected string m_animiType = null;
        protected string m_childCss = "";
        protected int m_startingHeaderLevel = 1;

        protected int m_curColCount = 0;
        protected bool m_dataIsDesc = false;
        protected bool m_shouldAddDepthMacro = false;
        protected int m_currentChildListCount = -1;
        protected int m_selectedIndex = -1;
        protected Stack<IBizObj> m_parents = new Stack<IBizObj>();
        protected bool m_drivenByBizProc = true;

        #region Regular Expressions
        /// <summary>
        /// This regular expression matches against the names of controls generated
        /// by this control.
        /// </summary>
        private static Regex s_key = new Regex(@"(.*)_(\d+)$");

        /// <summary>
        /// This regular expression matches against the names of the command buttons
        /// generated by this control.
        /// </summary>
        private static Regex s_buttonKey = new Regex(@"(.*)_(\d+)_(.{32})");
        #endregion
    }
}
