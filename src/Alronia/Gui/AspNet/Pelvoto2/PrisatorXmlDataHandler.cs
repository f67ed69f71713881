/*
 * Serves grid data for AJAX requests. It acts as its own data provider and turns the request's
 * query values into a biz object list. The list comes from a named biz rule, optionally with a
 * bracketed or search parameter, or else from the active business process that the Grid named in
 * its data URL. BPC is built lazily from the page id that getDataSource stores, so getDataSource
 * must run before BPC is used. getTotalDataSize reuses the list that getDataSource loaded.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Pelvoto;
using Swaf.BizObj;

namespace Alronia.Gui.AspNet.Pelvoto2
{
public class PrisatorXmlDataHandler : XmlDataHandler, IDataProvider 
{
	protected System.Web.UI.Page m_page;
	protected string m_pageId;
	protected string m_bizProcId;
	protected string m_bizRule;
	protected object m_bizRuleParam;
	protected IBizObjList m_bizobjs;
	protected bool m_mustHaveParam;

	public PrisatorXmlDataHandler(System.Web.UI.Page page, string bizRule, object bizRuleParam, bool mustHaveParam) : this(page)
	{
		m_bizRule = bizRule;
		m_bizRuleParam = bizRuleParam;
		m_mustHaveParam = mustHaveParam;
	}

	public PrisatorXmlDataHandler(System.Web.UI.Page page, string bizRule) : this(page)
	{
		m_bizRule = bizRule;
	}

	public PrisatorXmlDataHandler(System.Web.UI.Page page)
	{
		m_page = page;
	}

	protected override IDataProvider getDataProviderForGetRequest(HttpRequest request, AjaxGetDataHandlerEventArgs info)
	{
		return this;
	}

	public override void generateCompressedXml(TextWriter writer, ColumnsEntity columns, object dataSource, int totalRowCount, AjaxGetDataHandlerEventArgs info)
	{
		// When the AjaxDebugOutput app setting names a folder, each list's XML is also written to
		// a timestamped file there before the normal output.
		string debugOutDir = (string)App.appData.get("AjaxDebugOutput");
		if(dataSource is IBizObjList && !Swaf.Cmn.IsEmpty(debugOutDir))
		{
			string str = ((IBizObjList)dataSource).Xml;
			System.IO.File.WriteAllText(Swaf.Cmn.pathCombine(debugOutDir, "Out-" + System.DateTime.Now.ToString("yyMMddHHmmssF") + ".xml"), str);
		}
		base.generateCompressedXml(writer, columns, dataSource, totalRowCount, info);
	}

	public string DataId
	{
		get	
		{
			return "";
		}
	}

	public object getDataSource(HttpRequest request, AjaxGetDataHandlerEventArgs info)
	{
		m_pageId = request["pi"];
		// bpi may hold several comma-separated ids; only the first is used.
		m_bizProcId = request["bpi"] != null ? request["bpi"].Split(',')[0] : null;
 		string bizRule = request["br"];
		if(Swaf.Cmn.IsEmpty(bizRule) && !Swaf.Cmn.IsEmpty(m_bizRule))
			bizRule = m_bizRule;
		// The grid's DataSourceId is used as the rule name only when the request named neither a
		// process nor a rule and no rule was configured.
		if(Swaf.Cmn.IsEmpty(m_bizProcId) && Swaf.Cmn.IsEmpty(bizRule))
			bizRule = info.DataSourceId;

		string param = null;
		if(bizRule != null)
		{
			// Splits "rule[param]" into rule and parameter, for example
			// "getOrders[ParentBizProcId]" gives the rule getOrders and the parameter
			// ParentBizProcId.
			Regex regex = new Regex(@"(.*?)\[(.*?)\]", RegexOptions.IgnoreCase);
			Match m = regex.Match(bizRule);
			if(m.Success)
			{
				bizRule = m.Groups[1].Value;
				param = m.Groups[2].Value;
				if(String.Compare(param, "ParentBizProcId", true) == 0)
				{
					// The placeholder is replaced with the offline state id of the process named
					// by bpi.
					Swaf.Gui.ActiveBizProc abp = BPC.getActiveBizProc(m_bizProcId);
					param = abp.OfflineState.Id;
				}
				else if(String.Compare(param, "ParentParentBizProcId", true) == 0)
				{
					Swaf.Gui.ActiveBizProc abp = BPC.getActiveBizProc(m_bizProcId);
					param = abp.OfflineState.Id;
				}
				m_bizobjs = App.ruleMgr.execute(bizRule, param).CallResults as IBizObjList;
			}
			else
			{
				object param2 = m_bizRuleParam;
				// A non-empty search string from the grid takes the place of the configured
				// parameter.
				if(!Swaf.Cmn.IsEmpty(info.SearchString))
					param2 = info.SearchString;
				// With mustHaveParam set and no parameter, no rule runs and m_bizobjs is left
				// unchanged.
				if(!m_mustHaveParam || param2 != null)
				{
					if(param2 == null)
						m_bizobjs = App.ruleMgr.execute(bizRule).CallResults as IBizObjList;
					else
						m_bizobjs = App.ruleMgr.execute(bizRule, param2).CallResults as IBizObjList;
				}
			}
		}
		else if(BPC != null)
		{
			Swaf.Gui.ActiveBizProc abp = BPC.getActiveBizProc(m_bizProcId);
			if(abp != null)
				m_bizobjs = abp.BizProc.SourceBizObjs;
		}
		// Paging past the end returns an empty list of the same type. For example, with 10 objects
		// and a start index of 10, the result is empty.
		if(m_bizobjs != null && info.StartRecordIndex >= m_bizobjs.numElements)
			m_bizobjs = App.bizObjMgr.createList(m_bizobjs.objectType.Name);
	
		return m_bizobjs;
	}

	protected override object getRawColumnValueFromDataSourceElement(object rowData, BoundColumn c)
	{
		object value = "";
		try
		{
			if(rowData is IBizObj)
				value = ((IBizObj)rowData).get(c.DataField);
			else if(rowData is IBizObjList)
				value = ((IBizObjList)rowData).get(c.DataField);
			else
				value = base.getRawColumnValueFromDataSourceElement(rowData, c);
		}
		catch(Exception)
		{}
		return value;
	}

	public int getTotalDataSize(HttpRequest request, AjaxGetDataHandlerEventArgs info)
	{
		// Loads the list on demand, so the count works even when getDataSource has not run yet; -1
		// means no list could be found.
		if(m_bizobjs == null)
			getDataSource(request, info);
		if(m_bizobjs == null)
			return -1;
		return m_bizobjs.numElements;
	}

	public void saveData(HttpRequest request, AjaxSaveDataHandlerEventArgs info)
	{
		throw new NotSupportedException();
	}

	public Swaf.Gui.AspNet2.BizProcCoordinator BPC
	{
		get
		{
			if(m_bpc == null)
			{
				Swaf.Gui.ViewOfflineState state = Swaf.Gui.AspNet2.PageStateManager.getState(m_pageId, false);
				if(state == null)
					throw new Swaf.BaseException(string.Format("Invalid page id given for PelvotoLiveStreamHandler:{0}:", m_pageId));
				m_bpc = new Swaf.Gui.AspNet2.BizProcCoordinator(m_page, state);
			}
			return m_bpc;
		}
		set
		{
			m_bpc = value;
		}
	}

	protected Swaf.Gui.AspNet2.BizProcCoordinator m_bpc;

	protected Swaf.IApplication App
    {
        get { return Swaf.Application.currentApp; }
    }

}
}
