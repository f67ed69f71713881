/*
 * A user control that lists articles and is configured by string and bool properties, all of which
 * are stored in one macro map. When its HTML is requested, setupMacros fills defaults, normalises
 * the list template name and derives attribute snippets. The base HTML is then resolved against
 * those macros. Filter and Sort, declared as inner markup, are turned by FilterSortOption into a
 * FilterSortOptions business object. That object is put into the child BizProc's state once the
 * BizProc is created. setupOptionsFromBizObj copies business object fields onto same-named
 * properties and, if the child list widget already exists, discards it so the controls are rebuilt
 * with the new settings.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using Swaf.Gui.AspNet2;


namespace Articles.Gui.AspNet
{
    [System.Web.UI.Themeable(true)]
    [System.Web.UI.ParseChildren(true)]
    public class StandAloneArticleListDisplay : UserControl
    {
        public StandAloneArticleListDisplay()
        {
        }

        public StandAloneArticleListDisplay(ActiveWidget widget)
            : base(widget)
        {
        }
        
        protected System.Collections.Generic.List<FilterOption> m_filters = new System.Collections.Generic.List<FilterOption>();
        protected System.Collections.Generic.List<SortOption> m_orderBy = new System.Collections.Generic.List<SortOption>();
        /// <summary>
        /// Backing store for nearly every configuration property; its keys are the names the
        /// template text is resolved against in Html.
        /// </summary>
        protected FlexiMap m_macros = new FlexiMap();
        [System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
        public System.Collections.Generic.List<FilterOption> Filter
        {
            get { return m_filters; }
        }
        [System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
        public System.Collections.Generic.List<SortOption> Sort
        {
            get { return m_orderBy; }
        }
        /// <summary>
        /// Skips a field named exactly "ESF" (case-sensitive) and "id" (in any case). Null values
        /// are skipped as well, so a field that is unset leaves the current property value
        /// unchanged.
        /// </summary>
        public void setupOptionsFromBizObj(IBizObj salObj)
        {
            foreach (IBizObjField fld in salObj.type.OrderedFields)
            {
                if (fld.Name.CompareTo("ESF") != 0 && string.Compare(fld.Name,"id",true) != 0)
                {
                    string val = (string)salObj.get(fld.Name);
                    if (val != null)
                        Cmn.callPropertySet(this, fld.Name, val, true, true);
                }
            }

            // have to reinitialize articlebizproc, easiest/fastest thing is to blow away everything and recreate it from scratch
            if (BPC != null)
            {
                // The child widget and its biz proc are named from this control's ID; for example,
                // ID "news" gives widget "glnews" and biz proc "gnews". Active state, offline
                // state, widget registration and widget state are all removed before controls are
                // recreated, so none of the old configuration survives.
                IWidget w = BPC.HostView.findWidget("gl" + ID);
                if (w != null)
                {
                    BPC.removeActiveBizProc("g" + ID);
                    BPC.removeBizProcOfflineState("g" + ID);
                    BPC.ActiveWidgets.Remove("gl" + ID);
                    BPC.PageState.WidgetStates.Remove(w.WidgetId);
                    clearControls();
                    createControls();
                }
            }
        }
        [System.ComponentModel.Category("Appearance")]
        public string PID
        {
            set { m_macros.put("pid", value); }
            get { return (string)m_macros.get("pid"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ParentBizProc
        {
            set { m_macros.put("parentBizProc", value); }
            get { return (string)m_macros.get("parentBizProc"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string BoxSkinId
        {
            set { m_macros.put("skinId", value); }
            get { return (string)m_macros.get("skinId"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ChildBoxSkinId
        {
            set { m_macros.put("childSkinId", value); }
            get { return (string)m_macros.get("childSkinId"); }
        }
        /// <summary>
        /// Prevents setupMacros from adding the prefix again on later calls; assigning ListTemplate
        /// resets it so a new value is resolved once.
        /// </summary>
        private bool m_listTemplateResolved = false;
        [System.ComponentModel.Category("Appearance")]
        public string ListTemplate
        {
            set { m_macros.put("listType", value); m_listTemplateResolved = false; }
            get { return (string)m_macros.get("listType"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ClickScript
        {
            set { m_macros.put("clickScript", value); }
            get { return (string)m_macros.get("clickScript"); }
        }


        /// <summary>
        /// Stored under navLink2 because Html substitutes that key for the literal $navLink$
        /// placeholder.
        /// </summary>
        [System.ComponentModel.Category("Appearance")]
        public string NavLink
        {
            set { m_macros.put("navLink2", value); }
            get { return (string)m_macros.get("navLink2"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string NavLink0
        {
            set { m_macros.put("navLink2", value); }
            get { return (string)m_macros.get("navLink2"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string NavLink1
        {
            set { m_macros.put("navLink2", value); }
            get { return (string)m_macros.get("navLink2"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string NavLink2
        {
            set { m_macros.put("navLink2", value); }
            get { return (string)m_macros.get("navLink2"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ImageRes
        {
            set { m_macros.put("imageRes", value); }
            get { return (string)m_macros.get("imageRes"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ImageRes0
        {
            set { m_macros.put("imageRes0", value); }
            get { return (string)m_macros.get("imageRes0"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ImageRes1
        {
            set { m_macros.put("imageRes1", value); }
            get { return (string)m_macros.get("imageRes1"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ImageRes2
        {
            set { m_macros.put("imageRes2", value); }
            get { return (string)m_macros.get("imageRes2"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string MaxElements
        {
            set { m_macros.put("maxElements", value); }
            get { return (string)m_macros.get("maxElements"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string GridSize
        {
            set { m_macros.put("gridSize", value); }
            get { return (string)m_macros.get("gridSize"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string GridCols
        {
            set { m_macros.put("gridCols", value); }
            get { return (string)m_macros.get("gridCols"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ColumnElements
        {
            set { m_macros.put("colElements", value); }
            get { return (string)m_macros.get("colElements"); } // this can be 1
        }
        [System.ComponentModel.Category("Appearance")]
        public string DetailLevel
        {
            set { m_macros.put("detailLevel", value); }
            get { return (string)m_macros.get("detailLevel"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string IncludeSelf
        {
            set { m_macros.put("includeSelf", value); }
            get { return (string)m_macros.get("includeSelf"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string EntireTree
        {
            set { m_macros.put("entireTree", value); }
            get { return (string)m_macros.get("entireTree"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string AnimiType
        {
            set { m_macros.put("animiType", value); }
            get { return (string)m_macros.get("animiType"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ListCssClass
        {
            set { m_macros.put("listCssClass", value); }
            get { return (string)m_macros.get("listCssClass"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ChildCssClass
        {
            set { m_macros.put("childCssClass", value); }
            get { return (string)m_macros.get("childCssClass"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string ReadMoreText
        {
            set { m_macros.put("readMoreText", value); }
            get { return (string)m_macros.get("readMoreText"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public string TreeName
        {
            set { m_macros.put("treeName", value); }
            get { return (string)m_macros.get("treeName"); }
        }
        [System.ComponentModel.Category("Appearance")]
        public bool ResetDepth
        {
            set { m_macros.put("resetDepth", value); }
            // A stored bool is returned as is, a string is true when non-empty, and anything else,
            // including unset, is true. After setupMacros this key holds "" or
            // "resetDepth='true'", which read back as false and true respectively.
            get { return m_macros.get("resetDepth") is bool ? (bool) m_macros.get("resetDepth") : m_macros.get("resetDepth") is string ? ((string)m_macros.get("resetDepth")).Length != 0 : true; }
        }
        [System.ComponentModel.Category("Appearance")]
        public bool UsePagedDataSource
        {
            set { m_macros.put("pageData", value); }
            // Defaults to true when no bool is stored.
            get { return m_macros.get("pageData") is bool ? (bool)m_macros.get("pageData") : true; }
        }
        [System.ComponentModel.Category("Appearance")]
        public bool IncludeCounts
        {
            set { m_macros.put("incCounts", value); }
            // Defaults to false when no bool is stored.
            get { return m_macros.get("incCounts") is bool ? (bool)m_macros.get("incCounts") : false; }
        }
        [System.ComponentModel.Category("Appearance")]
        public int StartingHeaderLevel
        {
            set { m_macros.put("startingHeaderLevel",value); }
            // Defaults to 1 when no int is stored.
            get { return m_macros.get("startingHeaderLevel") is int ? (int)m_macros.get("startingHeaderLevel") : 1; }
        }
        [System.ComponentModel.Category("Appearance")]
        public string UseAssociationName
        {
            set { m_macros.put("associationName", value); }
            // Returns "" rather than null when unset.
            get { return (string)getMacroVal("associationName", "") ; }
        }
        public bool DontIncrementViewCount
        {
            set { m_macros.put("DontIncrementViewCount", value); }
            get { return m_macros.get("DontIncrementViewCount") is bool ? (bool)m_macros.get("DontIncrementViewCount") : false; }
        }
        public bool DelayControlCreation
        {
            set { m_macros.put("DelayControlCreation", value); }
            get { return m_macros.get("DelayControlCreation") is bool ? (bool)m_macros.get("DelayControlCreation") : false; }
        }
        public string CategoryName
        {
            set { m_macros.put("categoryName", value); }
            get { return (string)m_macros.get("categoryName"); }
        }
        /// <summary>
        /// Returns defVal only when the key is missing or holds null.
        /// </summary>
        protected object getMacroVal(string name, object defVal)
        {
            object val = m_macros.get(name);
            return val == null ? defVal : val;
        }
        protected override string createCacheKey()
        {
            // Appending WidgetId gives each instance on a page its own cache key.
            string key = base.createCacheKey() + WidgetId;
            s_content[key] = null; // if OutputCache is set, this prevents displaying of stale cached Output
            return key;
        }
        /// <summary>
        /// True only when ColumnElements is non-empty and not "1"; for example, "3" selects table
        /// layout, while "1", "" or null do not.
        /// </summary>
        protected bool UsingTableLayout
        {
            get { return !Cmn.IsEmpty(ColumnElements) && "1".CompareTo(ColumnElements) != 0; }
        }
        /// <summary>
        /// Runs on every Html read. Each default is applied only when the value is null, so
        /// explicitly set properties win.
        /// </summary>
        protected virtual void setupMacros()
        {
            if (NavLink == null)
                NavLink = "$Cascade($readMoreJump$,$CmpSetting(sitePath)$/articles/$CalcArticleIds($pid$,$uniqueId$)$.aspx)$";
            // A null value becomes a globalEdit element. A bare id such as "edit1" is wrapped into
            // an element with fieldName id and dataId pid. A value that already starts with
            // "<ParentBizProc" is kept as is.
            if (ParentBizProc == null)
                ParentBizProc = "<ParentBizProc id=\"globalEdit\" />";
            else if (!ParentBizProc.StartsWith("<ParentBizProc"))
                ParentBizProc = string.Format("<ParentBizProc id=\"{0}\" fieldName=\"id\" dataId=\"pid\" />", ParentBizProc);

            // fullPid is a ready-made attribute snippet or empty. PID itself is set to "" so any
            // pid placeholder resolves to an empty string instead of nothing.
            if (PID != null)
                m_macros.put("fullPid", string.Format("pid=\"{0}\"", PID));
            else
            {
                PID = "";
                m_macros.put("fullPid", "");
            }
            if (ListTemplate != null && !m_listTemplateResolved)
            {
                // if list doesn't start with Articles.Gui.  then add the prefix
                //										e.g. 
                // MoreArticles									=>	Articles.Gui.AspNet.ArticleListDisplay-MoreArticles
                // -Summary										=>	Articles.Gui.AspNet.ArticleListDisplay-Summary
                // Articles.Gui.AspNet.ArticleListDisplay-Summary=>	none
                if (ListTemplate.StartsWith("@")) // article list
                    ListTemplate = ListTemplate.Substring(1);
                else if (!ListTemplate.StartsWith("Articles.Gui.")) // article list
                {
                    // Table layout is decided before the ColumnElements default is applied, but an
                    // unset value counts as "1" either way. For example, "Summary" with
                    // ColumnElements "3" becomes
                    // "Articles.Gui.AspNet.ArticleListDisplayTableLayout-Summary", and "@Custom"
                    // becomes "Custom".
                    string prefix = "Articles.Gui.AspNet.ArticleListDisplay";
                    if (UsingTableLayout)
                        prefix = "Articles.Gui.AspNet.ArticleListDisplayTableLayout";
                    if (ListTemplate.StartsWith(".") || ListTemplate.StartsWith("-"))
                        ListTemplate = prefix + ListTemplate;
                    else
                        ListTemplate = prefix + "-" + ListTemplate;
                }
                m_listTemplateResolved = true;
            }
            if (MaxElements == null)
                MaxElements = "-1";
            if (DetailLevel == null)
                DetailLevel = "basicDetails";
            if (ImageRes == null)
                ImageRes = "Thumbnail";
            if (IncludeSelf == null)
                IncludeSelf = "True";
            if (EntireTree == null)
                EntireTree = "True";
            if (ChildCssClass == null)
                ChildCssClass = "articlebox";
            if (TreeName == null)
                TreeName = "Articles";
            if (ColumnElements == null)
                ColumnElements = "1";
            // Writing the value stores an int 1 under the key, so the macro is present even when
            // only the getter default applied.
            if (StartingHeaderLevel == 1)
                StartingHeaderLevel = 1;
            if (ReadMoreText == null)
                ReadMoreText = "";
            if (CategoryName == null)
                CategoryName = "";
            if(Cmn.IsEmpty(UseAssociationName))
                UseAssociationName = "";
            // Writing the resolved value back puts an explicit bool into the map, so the key
            // exists for template resolution.
            DelayControlCreation = DelayControlCreation;

            // Turns bool properties into attribute snippets that are either empty or complete. The
            // resetDepth key is overwritten with that string, which the ResetDepth getter then
            // reads.
            m_macros["resetDepth"] = !ResetDepth ? "" : "resetDepth='true'";
            // gridCols is emitted only together with gridSize, even if GridCols itself is unset.
            m_macros["gridSizeAttr"] = Cmn.IsEmpty(GridSize) ? "" : string.Format("gridSize=\"{0}\" gridCols=\"{1}\"", GridSize, GridCols);
            m_macros["includeCounts"] = !IncludeCounts ? "" : "includeCounts='true'";
            m_macros["clickScriptCode"] = ClickScript == null ? "" : string.Format("clickScript=\"{0}\"", ClickScript);

            // Each non-empty extra image resolution adds one attribute with a leading space; for
            // example, ImageRes1 "Large" alone gives ` imageRes1="Large"`.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (!Cmn.IsEmpty(ImageRes0))
                sb.Append(" imageRes0=\"").Append(ImageRes0).Append("\"");
            if (!Cmn.IsEmpty(ImageRes1))
                sb.Append(" imageRes1=\"").Append(ImageRes1).Append("\"");
            if (!Cmn.IsEmpty(ImageRes2))
                sb.Append(" imageRes2=\"").Append(ImageRes2).Append("\"");
            m_macros["extraImageRes"] = sb.ToString();

            // Copied last so the current CssClass and ID are the ones resolved.
            m_macros.put("cssClass", CssClass);
            m_macros.put("id", ID);
        }
        protected override TextReader Html
        {
            get
            {
                // Macros must be set up before resolution so defaults and derived snippets are
                // present. The $navLink$ replacement runs after resource resolution on the
                // resolved text.
                setupMacros();
                string s = base.Html.ReadToEnd();
                s = Application.currentApp.resMgr.resolve(s, m_macros);
                s = s.Replace("$navLink$", (string)m_macros.get("navLink2"));
                return new StringReader(s);
            }
        }
        protected BizProc ArticleBizProc
        {
            get
            {
                // Returns the first BizProc among direct child controls, or null when there is
                // none.
                foreach (System.Web.UI.Control c in Controls)
                    if (c is BizProc)
                        return (BizProc)c;
                return null;
            }
        }
        protected void setupFilterSort()
        {
            // Stored under "fsCritera". The value is null when neither filters nor sorts were
            // declared.
            ArticleBizProc.State.State.put("fsCritera", FilterSortOption.createFilterSortOption(Filter, Sort));
        }
        protected override bool createControls()
        {
            // The handler is attached after the base creates the child controls, so filter and
            // sort criteria are applied when the BizProc reports it was created.
            bool b = base.createControls();
            ArticleBizProc.BizProcCreated = new BizProcEvent(bizProcCreated);
            return b;
        }
        protected void bizProcCreated(object bizProc)
        {
            setupFilterSort();
        }
    }
    public class FilterSortOption
    {
        /// <summary>
        /// Returns null when both lists are empty. Otherwise it creates one sortOptions entry per
        /// sort and one filterOptions entry per filter, in list order.
        /// </summary>
        public static IBizObj createFilterSortOption(List<FilterOption> filters, List<SortOption> sorts)
        {
            IBizObj fs = null;
            if (sorts.Count > 0 || filters.Count > 0)
            {
                fs = Application.currentApp.bizObjMgr.create("FilterSortOptions");

                if (sorts.Count > 0)
                {
                    foreach (SortOption so in sorts)
                    {
                        IBizObj o = ((IBizObjList)fs.get("sortOptions")).insertNew();
                        o.put("field", so.Field);
                        o.put("isAsc", so.IsAsc);
                    }
                }

                if (filters.Count > 0)
                {
                    foreach (FilterOption fo in filters)
                    {
                        IBizObj f = ((IBizObjList)fs.get("filterOptions")).insertNew();
                        f.put("field", fo.Field);
                        f.put("criteria", fo.Criteria);
                        f.put("value", fo.Value);
                    }
                }
            }
            return fs;
        }
    }
    /// <summary>
    /// Serializable holder; the parameterless constructor lets markup build instances through
    /// property setters.
    /// </summary>
    [Serializable]
    public class FilterOption
    {
        public FilterOption()
        {
        }
        public FilterOption(string field, string criteria, string value)
        {
            Field = field;
            Criteria = criteria;
            Value = value;
        }
        protected string m_field = null;
        public string Field
        {
            get { return this.m_field; }
            set { this.m_field = value; }
        }
        protected string m_criteria = null;
        public string Criteria
        {
            get { return this.m_criteria; }
            set { this.m_criteria = value; }
        }
        protected string m_value = null;
        public string Value
        {
            get { return this.m_value; }
            set { this.m_value = value; }
        }
    }
    [Serializable]
    public class SortOption
    {
        public SortOption()
        {
        }
        public SortOption(string field, bool isAsc)
        {
            Field = field;
            IsAsc = isAsc;
        }
        protected string m_field = null;
        public string Field
        {
            get { return this.m_field; }
            set { this.m_field = value; }
        }
        /// <summary>
        /// A sort declared without IsAsc is ascending.
        /// </summary>
        protected bool m_isAsc = true;
        public bool IsAsc
        {
            get { return this.m_isAsc; }
            set { this.m_isAsc = value; }
        }
    }
}
