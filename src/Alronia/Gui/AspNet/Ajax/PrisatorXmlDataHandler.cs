/*
 * Supplies rows to Ajax data grids and acts as its own data provider. For each request,
 * getDataSource resolves either a named business rule or an active business process, caches the
 * resulting list in m_bizobjs, and getTotalDataSize reuses that cache. Request parameters "pi",
 * "bpi", "br", "mhp" and "brp" take priority over the constructor values. BPC builds its
 * coordinator lazily from the saved page state named by "pi", so it works only after getDataSource
 * has set m_pageId. generateCompressedXml can also write each list's XML to a debug folder.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Text.RegularExpressions;

using Pelvoto;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Gui.AspNet2;

namespace Alronia.Gui.AspNet.Ajax
{
    public partial class PrisatorXmlDataHandler : XmlDataHandler, IDataProvider
    {
        protected BizProcCoordinator m_bpc = null;
        protected Page m_page = null;
        protected string m_pageId = null;
        protected string m_bizProcId = null;
        protected string m_bizRule = null;
        protected object m_bizRuleParam = null;
        protected IBizObjList m_bizobjs = null;
        protected bool m_mustHaveParam = false;

        public PrisatorXmlDataHandler(Page page, string bizRule, object bizRuleParam, bool mustHaveParam)
            : this(page)
        {
            m_bizRule = bizRule;
            m_bizRuleParam = bizRuleParam;
            m_mustHaveParam = mustHaveParam;
        }

        public PrisatorXmlDataHandler(Page page, string bizRule)
            : this(page)
        {
            m_bizRule = bizRule;
        }

        public PrisatorXmlDataHandler(Page page)
        {
            m_page = page;
        }

        protected override IDataProvider getDataProviderForGetRequest(HttpRequest request, AjaxGetDataHandlerEventArgs info)
        {
            return this;
        }

        public override void generateCompressedXml(TextWriter writer, ColumnsEntity columns, object dataSource, int totalRowCount, AjaxGetDataHandlerEventArgs info)
        {
            // When the "AjaxDebugOutput" app setting names a folder, the list XML is also written
            // there as "Out-" plus yyMMddHHmmss and a tenths-of-a-second digit that is dropped
            // when it is zero.
            string debugOutputPath = (string)App.appData.get("AjaxDebugOutput");
            if (dataSource is IBizObjList && !Cmn.IsEmpty(debugOutputPath))
            {
                string xml = ((IBizObjList)dataSource).Xml;
                string fileName = "Out-" + DateTime.Now.ToString("yyMMddHHmmssF") + ".xml";
                File.WriteAllText(Cmn.pathCombine(new string[] { debugOutputPath, fileName }), xml);
            }
            base.generateCompressedXml(writer, columns, dataSource, totalRowCount, info);
        }

        public string DataId
        {
            get { return ""; }
        }

        public object getDataSource(HttpRequest request, AjaxGetDataHandlerEventArgs info)
        {
            m_pageId = request["pi"];
            // Only the first of a comma-separated list of business-process ids is kept.
            m_bizProcId = request["bpi"] != null ? request["bpi"].Split(',')[0] : null;

            string bizRule = request["br"];
            // The rule comes from the request "br" first, then the constructor; DataSourceId is
            // used only when there is neither a rule nor a business-process id.
            if (Cmn.IsEmpty(bizRule) && !Cmn.IsEmpty(m_bizRule))
                bizRule = m_bizRule;
            if (Cmn.IsEmpty(m_bizProcId) && Cmn.IsEmpty(bizRule))
                bizRule = info.DataSourceId;

            if (bizRule != null)
            {
                int mustHaveParam = 0;
                string mustHaveParamText = request["mhp"];
                if (mustHaveParamText != null)
                    int.TryParse(mustHaveParamText, out mustHaveParam);
                // Text that does not parse leaves mhp at 0; the constructor's mustHaveParam raises
                // 0 to 1 but never overrides an explicit request value.
                if (mustHaveParam == 0 && m_mustHaveParam)
                    mustHaveParam = 1;

                object param = request["brp"];
                if (Cmn.IsEmpty(param))
                    param = m_bizRuleParam;

                // A bracket suffix overrides any other parameter: "getOrders[5]" runs getOrders
                // with the string "5", and "[ParentBizProcId]" or "[ParentParentBizProcId]" is
                // replaced by the offline-state id of the active business process named by "bpi".
                Regex rx = new Regex(@"(.*?)\[(.*?)\]", RegexOptions.IgnoreCase);
                Match match = rx.Match(bizRule);
                if (match.Success)
                {
                    bizRule = match.Groups[1].Value;
                    string paramText = match.Groups[2].Value;
                    param = paramText;
                    if (string.Compare(paramText, "ParentBizProcId", true) == 0 ||
                        string.Compare(paramText, "ParentParentBizProcId", true) == 0)
                        param = BPC.getActiveBizProc(m_bizProcId).OfflineState.Id;
                }

                // The argument list depends on which inputs exist: no args only when mhp is 0;
                // [search] or [param] when mhp is not 2; [param, search] for any mhp. For example,
                // mhp 1 with neither input, or mhp 2 with only one of them, runs no rule and
                // m_bizobjs is left unchanged.
                if (mustHaveParam == 0 && param == null && info.SearchString == null)
                    m_bizobjs = App.ruleMgr.execute(bizRule).CallResults as IBizObjList;
                else if (mustHaveParam != 2 && param == null && info.SearchString != null)
                    m_bizobjs = App.ruleMgr.execute(bizRule, new object[] { info.SearchString }).CallResults as IBizObjList;
                else if (mustHaveParam != 2 && param != null && info.SearchString == null)
                    m_bizobjs = App.ruleMgr.execute(bizRule, new object[] { param }).CallResults as IBizObjList;
                else if (param != null && info.SearchString != null)
                    m_bizobjs = App.ruleMgr.execute(bizRule, new object[] { param, info.SearchString }).CallResults as IBizObjList;
            }
            else if (BPC != null)
            {
                ActiveBizProc bizProc = BPC.getActiveBizProc(m_bizProcId);
                if (bizProc != null)
                {
                    // Without a parent row the business process's top-level objects are returned;
                    // otherwise its child objects for that row's key.
                    if (info.ParentRow == null)
                        m_bizobjs = bizProc.BizProc.SourceBizObjs;
                    else
                        m_bizobjs = bizProc.BizProc.getSourceBizObjsForParent(info.ParentRow.RowKey);
                }
            }

            // If the start index is at or past the end, for example 20 objects and start 20, an
            // empty list of the same type replaces the cache, so a later getTotalDataSize reports
            // 0.
            if (m_bizobjs != null && info.StartRecordIndex >= m_bizobjs.numElements)
                m_bizobjs = App.bizObjMgr.createList(m_bizobjs.objectType.Name);
            return m_bizobjs;
        }

        protected override object getRawColumnValueFromDataSourceElement(object rowData, BoundColumn column)
        {
            // Any exception while reading the field is swallowed, and the cell gets an empty
            // string.
            object value = "";
            try
            {
                if (rowData is IBizObj)
                    value = ((IBizObj)rowData).get(column.DataField);
                else if (rowData is IBizObjList)
                    value = ((IBizObjList)rowData).get(column.DataField);
                else
                    value = base.getRawColumnValueFromDataSourceElement(rowData, column);
            }
            catch (Exception)
            {
            }
            return value;
        }

        public int getTotalDataSize(HttpRequest request, AjaxGetDataHandlerEventArgs info)
        {
            // The list is resolved on demand when this is called first; -1 means no list could be
            // resolved.
            if (m_bizobjs == null)
                getDataSource(request, info);
            return m_bizobjs != null ? m_bizobjs.numElements : -1;
        }

        public BizProcCoordinator BPC
        {
            get
            {
                if (m_bpc == null)
                {
                    // A BaseException is thrown when no saved state exists for m_pageId; the
                    // setter lets a caller supply a coordinator instead.
                    ViewOfflineState state = PageStateManager.getState(m_pageId, false);
                    if (state == null)
                        throw new BaseException(string.Format("Invalid page id given for PelvotoLiveStreamHandler:{0}:", m_pageId));
                    m_bpc = new BizProcCoordinator(m_page, state);
                }
                return m_bpc;
            }
            set { m_bpc = value; }
        }

        protected IApplication App
        {
            get { return Swaf.Application.currentApp; }
        }
    }
}
