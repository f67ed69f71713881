/*
 * Binds a list of bizobjs to the Pelvoto AJAX client. Render wraps its output in ClientID comment
 * markers and then writes a script that registers a client control with the parent bizproc's
 * client object. processControl tags editable fields with a type index, and the client uses it to
 * read each value into BizObj elements. setState stores those elements together with the template
 * and maxElements. updateBizObjs then applies the elements through processClientMods, which copies
 * changed values, calls updateBizObj and reports check changes. getState cuts the marked block out
 * of the page html and returns it as separate markup and script.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Logging;
using Swaf.Gui;
using Swaf.Gui.AspNet2;

namespace Alronia.Gui.AspNet.Pelvoto2
{
	/// <summary>
	/// ParseChildren(false) makes nested markup child controls rather than property values.
	/// </summary>
	[System.Web.UI.ParseChildren(false)]
	public class ComplexBizObjListDisplay : Swaf.Gui.AspNet2.ComplexBizObjListDisplay, IPelvotoClientControl
	{
		//
		// Static
		//
		protected static Dictionary<string, int> s_fieldTypeArrayIndex = new Dictionary<string, int>();
		/// <summary>
		/// {1} and {2}, joined by an underscore, name the combo component ending in "_cm"; {3} is a
		/// script boolean that decides whether the first page is fetched; {4} is the key whose row
		/// is selected.
		/// </summary>
		internal protected static string s_pelvotoComboSetupScript = @"{0}var c = pelvoto.loadComponent('{1}_{2}_cm');var ds =c.GetList().GetXmlDataSource();" +
			@"if({3})c.GetList().GetPage(0, 0);setSelectedRowByKey(c,'{4}');";
		#region static
		static ComplexBizObjListDisplay()
		{
			// These must align with the javascript structure BizObjFieldTypes defined below in s_globalScript
			int i = 0;
			// Keys are lowercase type names because processControl looks them up with the
			// lowercased Type.Name; for example, TextBox becomes "textbox" and gets 0.
			s_fieldTypeArrayIndex.Add("textbox", i++);
			s_fieldTypeArrayIndex.Add("hiddenfield", i++);
			// A CheckBox gets index 2, and the client reads it through the third BizObjFieldTypes
			// entry as "True" or "False".
			s_fieldTypeArrayIndex.Add("checkbox", i++);
			s_fieldTypeArrayIndex.Add("dropdowncalendar", i++);
			s_fieldTypeArrayIndex.Add("nitobicomboboxbizobjlistdisplay", i++);
			s_fieldTypeArrayIndex.Add("radiobutton", i++);
		}
		#endregion

		//
		// Members
		//

		protected XmlNodeList m_clientBizObjMods;
		/// <summary>
		/// Set when processControl tags any field other than a hidden field; Render writes it as
		/// cc.isUpdateable, and the client collects field values only when it is true.
		/// </summary>
		protected bool m_hasUpdatableFieldControls;
		/// <summary>
		/// Set by setState when the parent bizproc raised bizObjSelected.
		/// </summary>
		protected bool m_mySelectEvent;

		/// <summary>
		/// {0} is the bizproc id prefixing the client "BizProc" object, {1} the element id, {2} the
		/// template, {3} lowercase true or false, and {4} the max element count;
		/// getCpxBizObjListState sends the template and maxElements back.
		/// </summary>
		protected static string s_setupScript = @"
<script>
var cc = new ClientControl(document.getElementById('{1}'), setCpxBizObjListState, getCpxBizObjListState);
{0}BizProc.addClientControl(cc);
cc.template = '{2}';
cc.getBizObjState = boL_getBizObjState;
cc.getBizObjElement = boL_getBizObjElement;
cc.prCh = boL_prCh;
cc.isUpdateable = {3};
cc.maxElements = {4};
</script>
";
		// So our global scrip script is only published once to Client
		protected static string s_globalScript = @"
function boL_getBizObjState(stateEl)
{
	this.prCh(this.dhtmlObj,stateEl);
}

function boL_prCh(el,stateEl)
{
	var idPat = /(.*)_(\d+)_(\d+)$/;
	var cs = el.childNodes;
	for(var i = 0; i < cs.length; i++)
	{
		var c = cs[i];
		var id = c.id;
		if(id != null && id.match(idPat) != null)
		{
			var fieldName = findUniquePart(RegExp.$1,RegExp.$1);
			var row = RegExp.$2;
			var typeIndex = RegExp.$3;
			var bizObj = this.getBizObjElement(stateEl, row);
			try{
			bizObj.setAttribute(fieldName, BizObjFieldTypes[typeIndex].script(c));
			}catch(e){}
		}
		else
			this.prCh(c,stateEl);
	}
}

function findUniquePart(fullId,shorterId)
{
try
{
	var pos = shorterId.lastIndexOf('_');
	if(pos != -1)
	{
		var shorterId = shorterId.substr(0, pos);
		if(pelvoto.html.getElement(shorterId) != null)
			return fullId.substr(pos+1);
		else
			return findUniquePart(fullId,shorterId);
	}
	return fullId;
}
catch(err)
{
var x = err;
debugger;
}
}

function setCpxBizObjListState(stateEl)
{
	this.template = stateEl.getAttribute('template');
	var html = stateEl.getAttribute('html');
	if(html != null && html != '')
		this.dhtmlObj.innerHTML = html;

	var script = stateEl.getAttribute('script');
	eval(script);
}

function getCpxBizObjListState(stateEl)
{
	stateEl.setAttribute('template', this.template);
    stateEl.setAttribute('maxElements', this.maxElements);
	if(this.isUpdateable)
		this.getBizObjState(stateEl);
}

function boL_getBizObjElement(stateEl, rowNum)
{
	var bizObj = stateEl.selectSingleNode('BizObj[@_row = \'' + rowNum + '\']');
	if(bizObj == null)
	{
		bizObj = stateEl.ownerDocument.createElement('BizObj');
		bizObj.setAttribute('_row', rowNum);
		stateEl.appendChild(bizObj);
	}
	return bizObj;
}

var BizObjFieldTypes = [
	{type: 'textbox', script: function(dhtmlEl) {return dhtmlEl.value;} },
	{type: 'hiddenfield', script: function(dhtmlEl) {return dhtmlEl.value;} },
	{type: 'checkbox', script: function(dhtmlEl) {return dhtmlEl.checked?'True':'False';} },
	{type: 'dropdowncalendar', script: function(dhtmlEl) {return pelvoto.html.getElement(dhtmlEl.id + 'Fld').value;} },
	{type: 'nitobicomboboxbizobjlistdisplay', script: function(dhtmlEl) {return getSelectedRowKey(pelvoto.getComponent(dhtmlEl.id + '_cm'));} },
	{type: 'radiobutton', script: function(dhtmlEl) {return dhtmlEl.checked?'True':'False';} }
];
";
		#region Constructors

		public ComplexBizObjListDisplay() { }

		public ComplexBizObjListDisplay(ActiveWidget widget)
			: base(widget)
		{ }

		#endregion

		#region Overrides

		protected override void AddParsedSubObject(object obj)
		{
			//
			// This is the first method called when doing DataBinding
			//
			base.AddParsedSubObject(obj);
		}

		public override void showBizObjs(IBusinessProcess bizproc, IBizObjCursor cursor, bool inContextOfOwnSelect)
		{
			base.showBizObjs(bizproc, cursor, inContextOfOwnSelect);
		}

		/// <summary>
		/// Method that can be called externally if we need to programmatically force the bizProcDisplay to
		/// reflect any changes to the client. This can happen when dealing with a dyanmic user interface.
		/// </summary>
		public override void updateBizObjs(IBizObjCursor cur)
		{
			// Applies the edits that setState stored; nothing happens when none are pending.
			processClientMods();
		}

		/// <summary>
		/// This needs to be setup early enough in the rendering process so things really really work.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			//
			// Must do base.OnPreRender first on the child controls so that the data binding
			// is completed on the child controls.
			// 
			// This is mundane and redundant if the client control datagrid is associated with a
			// datasource.
			//
			base.OnPreRender(e);

			// The key "Global" with this type means the shared client functions are registered
			// once per page, however many lists render.
			if (Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax))
			{
				Page.ClientScript.RegisterClientScriptBlock(GetType(), "Global", s_globalScript, true);
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			bool pelvotoPageOrAlwaysAjax = Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax);

			if (pelvotoPageOrAlwaysAjax)
			{
				// Just write this marker so we know what child controls should get their state
				// set by the parent clientcontrol
				writer.Write("<!--{0}-->", ClientID);
			}
			base.Render(writer);

			if (pelvotoPageOrAlwaysAjax)
			{
				string parentBizProcId = null;
				ActiveBizProc parentBizProc = null;
				// Only the first parent id is used; a missing or unknown parent stops rendering
				// with a BaseException.
				if (State.ParentBizProcIds != null && State.ParentBizProcIds.Count > 0)
					parentBizProcId = State.ParentBizProcIds[0];
				if (parentBizProcId != null) parentBizProc = BPC.getActiveBizProc(parentBizProcId);
				if (parentBizProc == null)
					throw new BaseException(string.Format(
					  "Cannot find parent bizproc for bizObjListDisplay {0} using parent id of {1}", WidgetId, parentBizProcId));

				writer.Write(s_setupScript, parentBizProc.BizProc.Id, WidgetId, ContentName, m_hasUpdatableFieldControls.ToString().ToLower(), realMaxElements());

				// Closing marker for getState's search; the setup script above is inside the
				// block, so getState moves it into the script attribute.
				writer.Write("<!--{0}-->", ClientID);
			}
		}

		public bool NeedToGenerateHtmlWithServerControls
		{
			get { return true; }
		}

		#endregion

		#region IPelvotoClientControl Members

		public virtual void setState(XmlElement clientState)
		{
			// Requires at least one parent id; an empty list fails here.
			ActiveBizProc ab = BPC.getActiveBizProc(State.ParentBizProcIds[0]);

			//
			// Determine the client event that just occurred
			string clientEvent = clientState.OwnerDocument.DocumentElement.GetAttribute("event").ToLower();

			if (clientState.OwnerDocument.DocumentElement.GetAttribute("bizProcId").CompareTo(ab.BizProc.Id) == 0)
			{
				if (clientEvent.CompareTo("bizobjselected") == 0)
					m_mySelectEvent = true;
			}

			// A request without an event leaves the stored template, edits and maxElements
			// untouched.
			if (clientEvent != null && clientEvent.Length > 0)
			{
				String readOnlyTemplateState = clientState.GetAttribute("template");
				// An empty template attribute keeps the current read-only template.
				if (readOnlyTemplateState != "")
					m_readOnlyTemplate = readOnlyTemplateState;

				// Held until processClientMods; each element carries a _row attribute plus one
				// attribute per collected field.
				m_clientBizObjMods = clientState.SelectNodes("BizObj");

				String maxElementsState = clientState.GetAttribute("maxElements");
				// Only a non-empty value replaces MaxElements.
				if (!Cmn.IsEmpty(maxElementsState))
				{
					MaxElements = maxElementsState;
				}
			}
		}

		public virtual void getState(XmlElement clientState, string pageHtml)
		{
			// Echoes template and maxElements, so the client keeps them across requests.
			clientState.SetAttribute("template", ContentName);

			clientState.SetAttribute("maxElements", MaxElements.ToString());

			if (pageHtml != null)
			{
				StringBuilder sb = new StringBuilder();
				// '$' is escaped because it is a regex anchor and could appear in ClientID.
				Regex r = new Regex(string.Format("<!--{0}-->(.*?)<!--{0}-->", ClientID.Replace("$", "\\$")), RegexOptions.IgnoreCase | RegexOptions.Singleline);
				Match m = r.Match(pageHtml);
				// Without both markers, no html attribute is sent, so the client keeps its current
				// markup; the script attribute is still set.
				if (m.Success)
				{
					StringBuilder ret = new StringBuilder();
					string html = m.Groups[1].Value;
					r = new Regex("<script.*?>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
					MatchCollection mc = r.Matches(html);
					int index = 0;
					foreach (Match em in mc)
					{
						// Keeps the markup between scripts: "a<script>f()</script>b" gives html
						// "ab" and script "f()".
						ret.Append(html.Substring(index, em.Index - index));
						sb.Append(em.Groups[1].Value);
						index = em.Index + em.Length;
					}
					ret.Append(html.Substring(index));
					clientState.SetAttribute("html", ret.ToString());
				}

				foreach (Control ctl in Controls)
				{
					Pelvoto.Combo c = ctl as Pelvoto.Combo;
					if (c == null) continue;
					Regex re = new Regex("(.*)_(\\d+)_(\\d+)$");
					m = re.Match(ctl.ID);
					if (m.Success)
					{
						int row = int.Parse(m.Groups[2].Value);
						if (row >= 0 && row < m_bizObjCursor.Source.numElements)
						{
							IBizObj o = m_bizObjCursor.Source[row];
						}
					}
				}

				// setCpxBizObjListState replaces innerHTML first and then evals this, so the
				// scripts run against the new markup.
				clientState.SetAttribute("script", sb.ToString());
			}
		}

		protected virtual void processClientMods()
		{
			// Clearing m_clientBizObjMods at the end means each set of client edits is applied
			// only once.
			if (m_bizObjCursor == null || m_clientBizObjMods == null) return;

			ActiveBizProc ab = BPC.getActiveBizProc(State.ParentBizProcIds[0]);

			IBizObjList modifiedList = m_bizObjCursor.Source;

			// Here is where we check to see if we need to deal with this!!
			if (m_selectedBizObjs == null && modifiedList is MasterBaseBizObjList)
			{
				// With no selection yet, a master list's BaseList acts as the current selection
				// for the check comparisons.
				m_selectedBizObjs = ((MasterBaseBizObjList)modifiedList).BaseList;
			}

			//
			// Create a list of modified objects and a list of updated objects
			IBizObjList updatedObjs = App.bizObjMgr.createList(modifiedList.objectType.Name);
			// Created lazily, so each stays null when nothing in it changed.
			IBizObjList checkedOnObjs = null, checkedOffObjs = null;
			//
			// Get the key field names of the bizobj list
			//
			String keyNames = modifiedList.objectType.KeyFieldNames;
			//
			// Iterate over the xml elements
			//
			IBizObj obj = null;
			int i = 0;
			foreach (XmlElement bizObjElement in m_clientBizObjMods)
			{
				// With key fields, the whole KeyFieldNames string is used as one attribute name,
				// and elements without that attribute are skipped.
				if (keyNames.Length == 0 || bizObjElement.HasAttribute(keyNames))
				{
					try
					{
						if (keyNames.Length == 0)
						{
							// Without key fields, elements map to list positions in document
							// order: the third element maps to modifiedList[2].
							obj = modifiedList[i++];
						}
						else
						{
							// The key text is converted to the key type; a failed lookup or any
							// exception leaves obj null and skips the element.
							obj = modifiedList.search(keyNames, updatedObjs.objectType.convertValueToKeyType(bizObjElement.GetAttribute(keyNames)));
						}
					}
					catch (Exception) { obj = null; }

					bool modified = false;
					if (obj != null)
					{
						//
						// Enumerate over each attribute of the xml element copying it to the bizObj if they 
						// are different.
						//

						foreach (XmlAttribute a in bizObjElement.Attributes)
						{
							// An exception here skips only that attribute; the remaining
							// attributes of the element are still processed.
							try
							{
								// Names starting with '_' carry control data such as _row and
								// _select, not fields.
								if (a.Name[0] != '_')
								{
									// Compared as text, so the value "5" against a field holding 5
									// counts as unchanged and is not written.
									if (string.Compare(a.Value, Convert.ToString(obj.get(a.Name))) != 0)
									{
										modified = true;
										obj.put(a.Name, a.Value);
									}
								}
								else if (a.Name.CompareTo("_select") == 0)
								{
									bool modifiedObj = false;
									bool.TryParse(a.Value, out modifiedObj);
									if (modifiedObj)
									{
										// A checked box counts as checked on only if the object is
										// not already selected, and an unchecked box counts as
										// checked off only if it is selected, so unchanged boxes
										// report nothing.
										if (m_selectedBizObjs == null || (m_selectedBizObjs != null && m_selectedBizObjs.search(obj.type.KeyFieldNames, obj.KeyValue) == null))
										{
											if (checkedOnObjs == null)
												checkedOnObjs = App.bizObjMgr.createList(obj.type.Name);
											checkedOnObjs.Add(obj);
										}
									}
									else if (m_selectedBizObjs != null && m_selectedBizObjs.search(obj.type.KeyFieldNames, obj.KeyValue) != null)
									{
										if (checkedOffObjs == null)
											checkedOffObjs = App.bizObjMgr.createList(obj.type.Name);
										checkedOffObjs.Add(obj);
									}
								}
							}
							catch (Exception) { continue; }
						}
					}

					if (modified)
					{
						// Each changed object goes to the bizproc as soon as its element is
						// processed.
						updatedObjs.Add(obj);
						// Call the helper method to update the actual bizobj itself
						ab.BizProc.updateBizObj(obj);
					}
				}
			}

			// One of the two lists passed may be null.
			if (checkedOffObjs != null || checkedOnObjs != null)
				ab.BizProc.bizObjCheckedChanged(checkedOffObjs, checkedOnObjs);

			// Set this null so we dont trigger this all the time
			m_clientBizObjMods = null;
		}

		#endregion

		#region Override AJAX IPelvotoClientControl event processing

		public void processAjaxEvent(XmlElement eventInfo)
		{
			String eventName = eventInfo.GetAttribute("event");
			// Exact, case-sensitive match on "bizObjSelected".
			if ("bizObjSelected".CompareTo(eventName) == 0)
			{
				String bizObjKey = eventInfo.GetAttribute("value");

				// The value is the key text from the client; the parent bizproc makes the
				// selection, with this control as the source.
				ActiveBizProc ab = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
				//
				// Doing it this way means we never get any value from the client
				// like in the case of selecting an item in a combo box, etc.
				ab.BizProc.selectBizObj(bizObjKey, this);
			}

			//
			// BPC events are handled elsewhere
			//
		}

		#endregion

		#region Swaf.Gui.Widget members

		public bool CreateOnLoad
		{
			set
			{
				m_createActiveOnLoad = value;
			}
		}

		#endregion

		#region Utility methods Swaf calls would be good to have

		protected Swaf.IApplication App
		{
			get { return Swaf.Application.currentApp; }
		}

		#endregion

		protected override bool processControl(IBizObj obj, Control ctl, string fldName, ref string fldValue)
		{
			// Only controls that the base accepted are renamed.
			bool ret = base.processControl(obj, ctl, fldName, ref fldValue);
			if (ret)
			{
				int index = -1;
				string type = ctl.GetType().Name.ToLower();
				if (s_fieldTypeArrayIndex.TryGetValue(type, out index))
				{
					// If the ID was "Active_3", a CheckBox becomes "Active_3_2", which the client
					// pattern reads as row 3 and type index 2.
					ctl.ID = new StringBuilder(100).Append(ctl.ID).Append("_").Append(index).ToString();
					// Hidden fields are tagged and sent, but alone they don't turn on client
					// collection.
					if (type.CompareTo("hiddenfield") != 0)
						m_hasUpdatableFieldControls = true;
				}
			}

			return ret;
		}
	}
}
