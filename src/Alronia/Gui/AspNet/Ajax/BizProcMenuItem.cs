/*
 * Builds a menu item that expands into one sub-item per source biz object of a named business
 * process. onLoadMenuSetup must run before setupMenuItem, because it creates the process that
 * setupMenuItem reads. That process is not serialized with the item.
 */
using System;
using System.Collections.Generic;

using Alronia.Gui.AspNet.Ajax;
using Swaf.Gui.AspNet2;
using Swaf.Gui;
using Swaf.BizObj;

namespace Alronia.Gui.AspNet.Ajax
{
[Serializable]
public class BizProcMenuItem : SecureMenuItem
{
	protected bool m_refreshOnSelect = false;
	protected string m_bizProcId;
	protected string m_factoryName;
	[NonSerialized]
	protected BizProc m_bizProc;

	protected string m_itemTemplate = null;

	public string BizProcId
	{
		get { return m_bizProcId;}
		set {m_bizProcId = value;}
	}

	public string FactoryName
	{
		get { return m_factoryName;}
		set {m_factoryName = value;}
	}

	public bool RefreshOnSelect
	{
		get { return m_refreshOnSelect;}
		set {m_refreshOnSelect = value;}
	}

	[System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
	public string Template
	{
		get { return m_itemTemplate;}
		set {m_itemTemplate = value;}
	}

	public override void onLoadMenuSetup(IMenu parent)
	{
		base.onLoadMenuSetup(parent);
		m_bizProc = new BizProc();
		m_bizProc.Page = ((Menu)parent).Page;
		m_bizProc.ID = BizProcId;
		m_bizProc.FactoryName = FactoryName;
		IBusinessProcess ip = m_bizProc.TheBizProc; //Provoke loading of the bizproc
	}

	public override void setupMenuItem(IMenu parent)
	{
		m_items = new List<IBasicMenuItem>();
		// One wrapper is reused; swapping InnerElement lets Template resolve against each object
		// in turn.
		Swaf.Container.NameAddressSupportDictionaryWrapper wrapper = new Swaf.Container.NameAddressSupportDictionaryWrapper(null);
		Swaf.BizObj.IBizObjList sources = m_bizProc.TheBizProc.SourceBizObjs;
		if(sources != null)
		{
			foreach(Swaf.BizObj.IBizObj obj in sources)
			{
				wrapper.InnerElement = obj;
				// The item text comes from resolving Template against the current object, and the
				// click script selects that object.
				IMenuItem item = new MenuItem(Swaf.Application.currentApp.resMgr.resolve(Template, wrapper), getItemSelectScript(obj));
				Items.Add(item);
			}
		}
	}

	protected string getItemSelectScript(IBizObj item)
	{
		string reloadCode = "";
		// With RefreshOnSelect, a callback is appended that reloads the current page after the
		// selection event finishes.
		if(RefreshOnSelect)
			reloadCode = ", function(){{window.location.href=window.location.href;}}";
		// The process id serves both as the client variable prefix and as the first event
		// argument, and the object's key value becomes the selection value.
		return String.Format(@"javascript: {0}BizProc.triggerEvent('{0}', 'selectBizObj', '{1}'{2});", BizProcId, item.KeyValue, reloadCode);
	}
}
}
