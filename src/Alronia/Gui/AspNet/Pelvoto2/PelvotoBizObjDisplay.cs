/*
 * Displays a business object through child server controls and, on Ajax pages, emits client script
 * that copies field values between an XML BizObj element and those controls. Static maps link
 * lower-cased control type names to JavaScript templates for pushing values into controls and
 * pulling them back. The push/pull generators walk the control tree with these maps, deriving each
 * field name from the control id. During an Ajax event, setState keeps the posted BizObj element,
 * updateBizObj applies changed posted fields, and getState returns either re-rendered HTML and
 * script cut from the page output or an XML snapshot of field values.
 */
using System;
using System.Collections.Generic;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Xml;
using Pelvoto;
using System.Xml;
using System.Text;
using Swaf;
using System.Text.RegularExpressions;

namespace Alronia.Gui.AspNet.Pelvoto2 {
	[ParseChildren(false)]
	public class PelvotoBizObjDisplay : GenericBizObjDisplay, IPelvotoClientControl, IWidget {
		public PelvotoBizObjDisplay() {}

		public PelvotoBizObjDisplay(ActiveWidget widget) : base(widget) {}

		/// <summary>
		/// Written after the control's HTML. {0} is WidgetId, {1} is the client id used to prefix
		/// generated global names, {2} is the generated showBizObj/updateBizObj functions, and {3}
		/// is the parent business process id whose client object receives this control.
		/// </summary>
		protected static string s_setupScript = @"
<script>//{0}:
{2}
{1}cc = new ClientControl(document.getElementById('{0}'), setBizObjDetailsState, getBizObjDetailsState);
{1}cc.id = '{0}';
{1}cc.bizProcs = new Array();
{1}cc.pushChildValues = showBizObj{1};
{1}cc.pullChildValues = updateBizObj{1};
{3}BizProc.addClientControl({1}cc);
</script>
";

		/// <summary>
		/// Registered once per page. The setter replaces the element's innerHTML when state carries
		/// html, evals the returned script, re-reads the possibly recreated '&lt;id&gt;cc' object
		/// and pushes the BizObj into it. It then keeps only the client business processes whose
		/// first control is still attached to the document.
		/// </summary>
		protected static string s_globalScript = @"
function setBizObjDetailsState(stateEl)
{
	var html = stateEl.getAttribute('html');
	if(html != null && html != '')
		this.dhtmlObj.innerHTML = html;

	var script = stateEl.getAttribute('script');
	eval(script);
	var newMe = eval(this.id + 'cc');
	newMe.pushChildValues(stateEl.selectSingleNode('BizObj'));
	var procs = bizProcManager.bizProcs;
	var c = null;
	for(var bps in procs)
		if(bps != 'toJSONString' && (procs[bps].ClientControls.length == 0 || (c = pelvoto.html.getElement(procs[bps].ClientControls[0].id)) == null || c.parentNode == null))
			procs[bps].dead = true;

	var newBps = new Array();
	for(var bps in bizProcManager.bizProcs)
		if(bps != 'toJSONString' && !procs[bps].dead)
			newBps.push(procs[bps]);
	bizProcManager.bizProcs = newBps;

    //TODO: This should be in ArticleTranslationDisplay, but for now its here.
    var formData = stateEl.getAttribute('formData');
    if(formData != null)
        showArtFormData(this.dhtmlObj, formData);
}

function getBizObjDetailsState(stateEl)
{
	var bizobj = stateEl.ownerDocument.createElement('BizObj');
	stateEl.appendChild(bizobj);
	if(this.pullChildValues != null)
		this.pullChildValues(bizobj);
}
";

		/// <summary>
		/// {0} is a prefix, {1} the combo client id, {2} whether to load the first list page, and
		/// {3} the combo's current-object script. Doubled braces survive string.Format as single
		/// braces, and both try blocks swallow client errors.
		/// </summary>
		protected internal static string s_pelvotoComboSetupScript = "{0}try{{var c = pelvoto.loadComponent('{1}');if({2})c.GetList().GetPage(0, 0);c.GetList().SetSelectedRowIndex(-1);try{{{3}/*{1}Setup();*/}}catch(e){{}}}}catch(e2){{}}";
		protected static ScriptMap s_controlPushScripts;
		protected static ScriptMap s_controlPullScripts;

		protected HiddenField m_idFld;
		protected XmlElement m_ajaxClientUpdates;
		protected string m_processedFields;
		protected bool m_alwaysRefresh;

		/// <summary>
		/// Keys match GetType().Name.ToLower(), and in every template {0} is the control's client
		/// id and {1} the field attribute name. The pull map has no label, readonlytext, image or
		/// hyperlink entries, so those controls are display-only, and combosearch exists only for
		/// pulling.
		/// </summary>
		static PelvotoBizObjDisplay() {
			s_controlPushScripts = new ScriptMap();
			s_controlPullScripts = new ScriptMap();

			s_controlPushScripts.Add("textbox", "pelvoto.html.getElement('{0}').value = bizobj.getAttribute('{1}');");
			s_controlPushScripts.Add("label", "setInnerHtmlWithScript('{0}', bizobj.getAttribute('{1}'));");
			s_controlPushScripts.Add("readonlytext", "setInnerHtmlWithScript('{0}', bizobj.getAttribute('{1}'));");
			s_controlPushScripts.Add("hiddenfield", s_controlPushScripts["textbox"]);
			s_controlPushScripts.Add("checkbox", "pelvoto.html.getElement('{0}').checked = bizobj.getAttribute('{1}').toLowerCase() == 'true'?true:false;");
			// The calendar's input element is addressed by the client id with 'Fld' appended.
			s_controlPushScripts.Add("dropdowncalendar", "pelvoto.html.getElement('{0}Fld').value = bizobj.getAttribute('{1}');");
			s_controlPushScripts.Add("combo", "setComboSelectedRowByKey(pelvoto.getComponent('{0}'),bizobj.getAttribute('{1}'));");
			s_controlPushScripts.Add("freetextbox", "FTB_API['{0}'].SetHtml(bizobj.getAttribute('{1}'))");
			s_controlPushScripts.Add("fckeditor", "try{{var f = FCKeditorAPI.GetInstance('{0}');if(f!=null)f.SetHTML(bizobj.getAttribute('{1}'));}}catch(e){{}}/*window.setTimeout('FCKeditorAPI.GetInstance(\\'{0}\\').SetHTML(\\'' + bizobj.getAttribute('{1}') + '\\')',1000);*/");
			s_controlPushScripts.Add("image", "pelvoto.html.getElement('{0}').src = bizobj.getAttribute('{1}');");
			s_controlPushScripts.Add("hyperlink", "pelvoto.html.getElement('{0}').href = bizobj.getAttribute('{1}');");
			s_controlPushScripts.Add("dropdownlist", "var dd=pelvoto.html.getElement('{0}');for(var p=0;p<dd.options.length;p++)if(dd.options[p].value==bizobj.getAttribute('{1}')){{dd.options[p].selected=true;break;}};");

			s_controlPullScripts.Add("textbox", "bizobj.setAttribute('{1}', pelvoto.html.getElement('{0}').value);");
			s_controlPullScripts.Add("hiddenfield", s_controlPullScripts["textbox"]);
			s_controlPullScripts.Add("checkbox", "bizobj.setAttribute('{1}', pelvoto.html.getElement('{0}').checked?'True':'False');");
			s_controlPullScripts.Add("dropdowncalendar", "bizobj.setAttribute('{1}', pelvoto.html.getElement('{0}Fld').value);");
			s_controlPullScripts.Add("combosearch", "var v = $ntb('{0}SelectedValue0').value; if(v=='')v = $ntb('EBAComboBoxTextValue{0}').value;bizobj.setAttribute('{1}',v);");
			s_controlPullScripts.Add("combo", "var v = $ntb('{0}SelectedValue0').value;bizobj.setAttribute('{1}',v);");
			s_controlPullScripts.Add("freetextbox", "bizobj.setAttribute('{1}', FTB_API['{0}'].GetHtml());");
			s_controlPullScripts.Add("fckeditor", "try{{bizobj.setAttribute('{1}', FCKeditorAPI.GetInstance('{0}').GetHTML());}}catch(e){{}}");
			s_controlPullScripts.Add("dropdownlist", "var dd=pelvoto.html.getElement('{0}');bizobj.setAttribute('{1}', dd.options[dd.selectedIndex].value);");
		}

		/// <summary>
		/// Both maps are static, so any entry added through these properties affects every
		/// instance.
		/// </summary>
		public static ScriptMap PushScriptMap { get { return s_controlPushScripts; } }
		public static ScriptMap PullScriptMap { get { return s_controlPullScripts; } }

		public override void displayBizObj(IBizObj bizObj) {
			base.displayBizObj(bizObj);
		}

		protected override void swappingOutExistingControl(BaseBizObjUserControl other) {
			base.swappingOutExistingControl(other);
			// When this instance replaces one that was already showing an object and has none
			// itself, it shows that object so the data carries over.
			if(CurrentBizObj == null && other != null && other.CurrentBizObj != null)
				displayBizObj(other.CurrentBizObj);
		}

        public override string ClientID {
            // Underscores become '$', so 'ctl00_main_det' gives 'ctl00$main$det'. This form
            // appears in generated JavaScript names and in the HTML comment markers that getState
            // searches for.
            get { return base.ClientID.Replace('_', '$'); }
        }

		public bool AlwaysRefreshOnAjaxEvent {
			// OnLoad stores the field default when nothing is stored yet, so this unboxing cast
			// reads that default until a value is set.
			get { return (bool) getOffline("m_alwaysRefresh"); }
			set { putOffline("m_alwaysRefresh", value); }
		}

		public override void updateBizObj(IBizObj bizObj) {
			// The object becomes current even for a hidden control, but a hidden control copies
			// nothing into it.
			CurrentBizObj = bizObj;
			if(!Visible)
				return;
			// Only posted attributes naming a field that has a pull script are applied, and only
			// when they differ from the current value's string form. A null field posted as "" is
			// left null.
			if(m_ajaxClientUpdates != null && bizObj != null) {
				// as opposed to getting ALL from the server, like below
				string dbFldName, postedVal;
				// The child controls must exist before collectPulledFieldNames walks them.
				createControls();
				List<string> pulledFields = new List<string>();
				collectPulledFieldNames(this, pulledFields);
				foreach(XmlAttribute atrr in m_ajaxClientUpdates.Attributes) {
					dbFldName=atrr.Name;
					if(!pulledFields.Contains(dbFldName))
						continue;
					postedVal = atrr.Value;
					object curVal = bizObj[dbFldName];
					if((curVal == null && postedVal != "") || (curVal != null && postedVal.CompareTo(curVal.ToString()) != 0))
						bizObj[dbFldName] = postedVal;
				}
			} else {
				base.updateBizObj(bizObj);
			}
		}

		private void collectPulledFieldNames(Control parent, List<string> names) {
			string script;
			foreach(Control ctl in parent.Controls) {
				// Controls with no id, or with an id starting with '_', are skipped together with
				// all their children. Nested Pelvoto client controls are not entered, because they
				// pull their own values.
				if(ctl != null && ctl.ID != null && ctl.ID.Length > 0 && ctl.ID[0] != '_') {
					if(s_controlPullScripts.TryGetValue(ctl.GetType().Name.ToLower(), out script))
						names.Add(getAttrName(ctl.ID));
					if(!(ctl is IPelvotoClientControl))
						collectPulledFieldNames(ctl, names);
				}
			}
		}

		protected override void AddParsedSubObject(object obj) {
			base.AddParsedSubObject(obj);
		}

		protected override void OnLoad(EventArgs e) {
			// Stores the default only when nothing was serialized earlier, so a restored or
			// explicitly set value is kept.
			base.OnLoad(e);
			
			// if had already setup and serialized, don't change anything
			if(State.State["m_alwaysRefresh"] == null)
				State.State["m_alwaysRefresh"] = m_alwaysRefresh;
		}

		protected override void OnPreRender(EventArgs e) {
			base.OnPreRender(e);
			if(!Visible)
				return;

			ActiveBizProc parentBizProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);

			// The fixed key registers the shared functions once per page, however many visible
			// instances exist.
			Page.ClientScript.RegisterClientScriptBlock(typeof(PelvotoBizObjDisplay), "GlobalBizObj", s_globalScript, true);
		}

        /// <summary>
        /// Adds a push of each nested BizProc's client object onto cc.bizProcs. Recursion stops at
        /// a BizProc, so processes nested inside one are not added.
        /// </summary>
        protected void setupBizProcs1(Control parent, StringBuilder buff) {
            foreach (Control ctl in parent.Controls) {
                if (ctl is BizProc) {
                    BizProc bProc = (BizProc)ctl;
                    buff.AppendFormat("cc.bizProcs.push({0}BizProc);\n", bProc.TheBizProc.Id);
                }
                else
                    setupBizProcs1(ctl, buff);
            }
        }

        protected override void Render(HtmlTextWriter writer) {
            createControls();

            // Ajax output is wrapped between two identical <!--ClientID--> markers so getState can
            // later cut exactly this control's HTML out of a full page render.
            bool useAjax = Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax);

            if (useAjax) {
                writer.Write("<!--{0}-->", ClientID);
                bool first = false;

                StringBuilder sb = new StringBuilder(512);
                sb.Append("<script>");
                foreach (Control ctl in Controls) {
                    // Pages derived from PelvotoBasePage already declare a client object for every
                    // active business process in OnPreRender. Only other pages get declarations
                    // here, and the block is written only when at least one direct child BizProc
                    // was found.
                    if (ctl is BizProc && !(Page is PelvotoBasePage)) {
                        sb.AppendFormat("{0}BizProc = new ClientBizProc('{0}');\n", ctl.ID);
                        first = true;
                    }
                }
                sb.Append("</script>");
                if (first)
                    writer.Write(sb);
            }

            base.Render(writer);

            if (useAjax) {
                if (m_idFld != null)
                    m_idFld.RenderControl(writer);

                // Requires at least one parent business process id that is active in the
                // coordinator, because the setup script attaches this control to that process's
                // client object.
                ActiveBizProc parentBizProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
                writer.Write(s_setupScript, WidgetId, ClientID, generatePushPullClientScriptMethods(false), parentBizProc.BizProc.Id);
                writer.Write("<!--{0}-->", ClientID);
            }
        }

        /// <summary>
        /// For example, "_Address_City" gives "Address.City" and "Order_Total" gives "Order.Total".
        /// </summary>
        protected string getAttrName(string id) {
            if (id.StartsWith("_"))
                id = id.Substring(1);
            return id.Replace('_', '.');
        }

        protected void setupPushScript2(Control parent, StringBuilder buff) {
            string script = null;
            foreach (Control ctl in parent.Controls) {
                if (ctl != null && ctl.ID != null && ctl.ID.Length > 0 && ctl.ID[0] != '_') {
                    // Combos supply their own script. Other controls take the map entry, and a
                    // miss leaves script null so nothing is written for that control.
                    if (ctl is Combo)
                        script = ((Combo)ctl).getSetCurBizObjScript(false);
                    else
                        s_controlPushScripts.TryGetValue(ctl.GetType().Name.ToLower(), out script);

                    if (script != null) {
                        // Templates may also use {2} for the unique id, {3} for the XPath from
                        // calcXPath and {4} for the raw id.
                        buff.Append(string.Format(script, ctl.ClientID, getAttrName(ctl.ID), ctl.UniqueID, calcXPath(ctl.ID), ctl.ID)).Append("\n");
                    }
                    // lets not traverse into pelvoto component's children on push...
                    if (!(ctl is IPelvotoClientControl))
                        setupPushScript2(ctl, buff);
                }
            }
        }

        protected void setupPullScript(Control parent, StringBuilder buff) {
            string script = null;
            string fldName = null;
            foreach (Control ctl in parent.Controls) {
                if (ctl != null && ctl.ID != null && ctl.ID.Length > 0 && ctl.ID[0] != '_') {
                    // Nothing is pulled when there is no current object or the object lacks the
                    // field, so the generated pull sets only fields the server object knows.
                    if (CurrentBizObj != null && CurrentBizObj.containsField(fldName = getAttrName(ctl.ID))
                        && s_controlPullScripts.TryGetValue(ctl.GetType().Name.ToLower(), out script)) {
                        if (ctl is Combo) {
                            // Only the exact 'combo' type in a search mode switches to the
                            // combosearch template, which falls back to the typed text when no row
                            // is selected.
                            if (ctl.GetType().Name.ToLower().CompareTo("combo") == 0) {
                                Combo combo = (Combo)ctl;
                                if (combo.Mode == ComboMode.CallbackGeneratedSearch || combo.Mode == ComboMode.ClientGeneratedSearch)
                                    s_controlPullScripts.TryGetValue("combosearch", out script);
                            }
                        }

                        buff.Append(string.Format(script, ctl.ClientID, fldName, ctl.UniqueID, calcXPath(ctl.ID))).Append("\n");
                    }

                    // lets not traverse into pelvoto component's children on pull...
                    if (!(ctl is IPelvotoClientControl))
                        setupPullScript(ctl, buff);
                }
            }
        }

        protected void setupBizProc2(Control parent, StringBuilder buff) {
            foreach (Control ctl in parent.Controls) {
                if (ctl is BizProc) {
                    BizProc bProc = (BizProc)ctl;
                    buff.AppendFormat("this.bizProcs.push({0}BizProc);\n", bProc.TheBizProc.Id);
                }
                else
                    setupBizProc2(ctl, buff);
            }
        }

        /// <summary>
        /// With false, it defines global functions named showBizObj&lt;ClientID&gt; and
        /// updateBizObj&lt;ClientID&gt;, which s_setupScript wires up as pushChildValues and
        /// pullChildValues. With true, it assigns them as methods on 'this' instead.
        /// </summary>
        protected string generatePushPullClientScriptMethods(bool includeObjAssignment) {
            createControls();

            StringBuilder tmp = new StringBuilder(1024);
            if (includeObjAssignment)
                tmp.Append("this.pushChildValues = function(bizobj){try{\n");
            else
                tmp.Append("showBizObj").Append(ClientID).Append(" = function(bizobj){try{\n");

            tmp.Append("if(bizobj == null)return;");
            setupPushScript2(this, tmp);
			// After pushing values, each client business process in this.bizProcs gets the
			// BizObj's owner document to process control states. Any error in either function is
			// caught and ignored.
			tmp.Append("for(var pos = 0; pos < this.bizProcs.length; pos++)\n\t{this.bizProcs[pos].processControlStates(bizobj.ownerDocument);}\n");
            tmp.Append("}catch(e){/*debugger; alert('err1:'+e);*/}}\n");

            if (includeObjAssignment)
                tmp.Append("this.pullChildValues = function(bizobj){try{\n");
            else
                tmp.Append("updateBizObj").Append(ClientID).Append(" = function(bizobj){try{\n");

            setupPullScript(this, tmp);
            tmp.Append("}catch(e){/*debugger;alert('err2:'+e);*/}}\n");

            return tmp.ToString();
        }

        protected string calcXPath(string ctlId) {
            string xpath = "";
            // Only the last underscore splits the id: "Order_Total" gives "//Order/@Total",
            // "A_B_C" gives "//A_B/@C", and "Name" gives "//@Name".
            int pos = ctlId.LastIndexOf('_');
            if (pos == -1)
                xpath = "//@" + ctlId;
            else
                xpath = "//" + ctlId.Substring(0, pos) + "/@" + ctlId.Substring(pos + 1);
            return xpath;
        }

        #region IPelvotoClientControl Members

        public bool CreateOnLoad {
            set { m_createActiveOnLoad = value; }
        }

        public bool NeedToGenerateHtmlWithServerControls {
            get {
                // This amounts to true when always-refresh is set, when templates changed, or when
                // any nested Pelvoto control needs HTML.
                if (AlwaysRefreshOnAjaxEvent)
                    return true;
                if (!m_changedTemplates && hasPelvotoChildNeedsToGenHtml(this))
                    return true;

                return m_changedTemplates;
            }
        }

        /// <summary>
        /// Unlike the push and pull walks, this search goes through client controls into their
        /// children, so any depth counts.
        /// </summary>
        protected bool hasPelvotoChildNeedsToGenHtml(Control parent) {
            foreach (Control ctl in parent.Controls) {
                if (ctl is IPelvotoClientControl && ((IPelvotoClientControl)ctl).NeedToGenerateHtmlWithServerControls)
                    return true;
                if (hasPelvotoChildNeedsToGenHtml(ctl))
                    return true;
            }
            return false;
        }

        public virtual void setState(XmlElement clientState) {
            // The fields attribute is echoed back unchanged by getState. When the state has no
            // BizObj child, m_ajaxClientUpdates becomes null and updateBizObj reads from the
            // controls instead.
            m_processedFields = clientState.GetAttribute("fields");
            m_ajaxClientUpdates = clientState.SelectSingleNode("BizObj") as XmlElement;
        }

        //pageHtml is only for ajax, xmlTlcState is only for normal html rendering
        public virtual void getState(XmlElement clientState, string pageHtml) {
            clientState.SetAttribute("fields", m_processedFields);

            // HTML is regenerated only when both a rendered page and a need for it are present.
            // Otherwise the client receives just field values in a BizObj element.
            if (pageHtml != null && NeedToGenerateHtmlWithServerControls) {
                StringBuilder sbTranslatedScript = new StringBuilder();

                // '$' is escaped because the client id contains it. Singleline lets the lazy group
                // span lines between the first pair of markers.
                Regex regexClientId = new Regex(string.Format("<!--{0}-->(.*?)<!--{0}-->", ClientID.Replace("$", "\\$")), RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Match matchClientId = regexClientId.Match(pageHtml);
                if (matchClientId.Success) {
                    StringBuilder updateHtml = new StringBuilder();
                    string s = matchClientId.Groups[1].Value;
                    // Script blocks are removed from the HTML and their bodies concatenated into
                    // the script attribute, which the client setter evals after setting innerHTML.
                    Regex regexScriptBlock = new Regex(@"<script.*?>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    MatchCollection matchScriptBlocks = regexScriptBlock.Matches(s);
                    int lastPos = 0;
                    foreach (Match matchScriptBlock in matchScriptBlocks) {
                        updateHtml.Append(s.Substring(lastPos, matchScriptBlock.Index - lastPos));
                        sbTranslatedScript.Append(matchScriptBlock.Groups[1].Value);
                        lastPos = matchScriptBlock.Index + matchScriptBlock.Length;
                    }
                    updateHtml.Append(s.Substring(lastPos));

                    clientState.SetAttribute("html", updateHtml.ToString());
                }

                StringBuilder sbPelvotoCtlBodyScript = new StringBuilder();
                // Adds setup code for nested combos and FreeTextBox editors, which the removed
                // script blocks do not carry.
                searchForCtlSetup(this, sbPelvotoCtlBodyScript, pageHtml, "");
                sbTranslatedScript.Append(sbPelvotoCtlBodyScript);

                clientState.SetAttribute("script", sbTranslatedScript.ToString());
            } else
            {
                XmlElement elState = clientState.OwnerDocument.CreateElement("BizObj");
                clientState.AppendChild(elState);

                string controlScript = null;
                // controlScript receives each map lookup result and is only used for the lookup
                // success test.
                setupClientBizObjXml(this, elState, ref controlScript);
            }
        }

        protected void setupClientBizObjXml(Control parent, XmlElement bizobj, ref string controlScript) {
            foreach (Control ctl in parent.Controls) {
                // Controls without an id are skipped along with their children. Combos write their
                // own selection, mapped types write their value as a string or "", and unmapped
                // controls are descended into.
                if (ctl.ID != null) {
                    if (ctl.ID[0] != '_') {
                        if (ctl is Combo) {
                            Combo combo = (Combo)ctl;
                            combo.setupScriptBizObjForSelected(bizobj);
                        }
                        else
                            if (s_controlPushScripts.TryGetValue(ctl.GetType().Name.ToLower(), out controlScript)) {
                                string attrName = getAttrName(ctl.ID);
                                object val = getControlValueForBizObjField(ctl, CurrentBizObj == null ? null : (BizObjField)CurrentBizObj.type.getField(attrName, false), CurrentBizObj, attrName, false);
                                bizobj.SetAttribute(attrName, val == null ? "" : val.ToString());
                            }
                            else
                                setupClientBizObjXml(ctl, bizobj, ref controlScript);
                    }
                    else if (ctl is HyperLink && s_controlPushScripts.TryGetValue(ctl.GetType().Name.ToLower(), out controlScript)) {
                        string attrName = getAttrName(ctl.ID);
                        object val = getControlValueForBizObjField(ctl, null, CurrentBizObj, attrName, false);
                        bizobj.SetAttribute(attrName, val == null ? "" : val.ToString());
                    }
                }
            }
        }

        // only searches for the setup script of the pelvoto controls that need it
        protected void searchForCtlSetup(Control parentCtl, StringBuilder buff, string pageHtml, string parentCtlIdPrefix) {
            foreach (Control ctl in parentCtl.Controls) {
                if (ctl.ID != null) {
                    Combo combo = ctl as Combo;
                    if (combo != null) {
                        buff.AppendFormat(s_pelvotoComboSetupScript, "", combo.ClientID, combo.Mode != ComboMode.ModeII ? "true" : "false", combo.getSetCurBizObjScript(true));
                    } else if (ctl.GetType().Name.ToLower() == "fckeditor") {
                        // do nothing, handled in PelvotoHtmlEditor, can't be handled here since it requries a differnt type of rendering
                    }
                    else if (ctl.GetType().Name.ToLower() == "freetextbox") {
                        // Takes the FTB_API initialization for this editor out of the rendered
                        // page text, from the FTB_AddEvent guard up to the trailing //FTB_API
                        // marker.
                        Regex regexFtbInstance = new Regex(@"if\s*\(window\.FTB_AddEvent\).*?(FTB_API\['" + ctl.ClientID + @"'\].*?)\}\)\;.*?//FTB_API", RegexOptions.Singleline);
                        Match matchFtbInstance = regexFtbInstance.Match(pageHtml);
                        if (matchFtbInstance.Success) {
                            buff.Append(matchFtbInstance.Groups[1].Value);
                        }
                    }
                    else
                        searchForCtlSetup(ctl, buff, pageHtml, parentCtl.ClientID.Replace('$', '_') + "_");
                }
            }
        }

        protected override object getControlValueForBizObjField(Control ctl, BizObjField fldDef, IBizObj obj, string fullFieldName, bool convertType) {
            // A combo's key comes from its selected object, then from the posted
            // '<ClientID>SelectedValue0' form field, then from the object's current field value.
            // It is converted only when convertType is set and a field definition exists.
            if (ctl is Combo) {
                if (fullFieldName == null || obj == null)
                    return null;
                IBizObj combo = ((Combo)ctl).SelectedBizObj;
                object keyValue = null;
                if (combo != null)
                    keyValue = combo.KeyValue;
                // check request forms incase another ajax event occurred (i.e. combo previously selected
                //   but now change event occurred, but needs to use a value like for filtering)
                if (keyValue == null)
                {
                    keyValue = Page.Request.Form[ctl.ClientID + "SelectedValue0"];
                    if(Cmn.IsEmpty(keyValue))
                        keyValue = obj[fullFieldName];
                }
                if (convertType && keyValue != null && fldDef != null)
                    keyValue = createPlatformTypeInstance(fldDef, keyValue);
                return keyValue;
            }
            else {
                object retVal = base.getControlValueForBizObjField(ctl, fldDef, obj, fullFieldName, convertType);
                // An empty base value falls back to the raw posted form value under the control's
                // unique id.
                if (Cmn.IsEmpty(retVal)) {// for pelvoto, actual control may be initialized by client, but still on pull just want to make sure unitialized bizobj gets set
                    string inputVal = Page.Request.Form[ctl.UniqueID];
                    if (inputVal != null)
                        retVal = inputVal;
                }

                return retVal;
            }
        }

        public void processAjaxEvent(XmlElement eventInfo) { }

        #endregion

        #region IWidget Members

        public override string WidgetId { get { return ClientID; } }

        #endregion

        protected override bool processControl(Control ctl, string fieldName) {
            if (ctl is Combo) {
                Combo c = (Combo)ctl;
                // Macros in the combo's parent ids are resolved with LocalMacros. Its offline
                // state is created if missing and records this display's first parent business
                // process id.
                c.ParentBizProcIds = Swaf.Application.currentApp.resMgr.resolve(c.ParentBizProcIds, LocalMacros);

                WidgetOfflineState wos = BPC.getWidgetOfflineState(c.WidgetId);
                if (wos == null)
                    wos = BPC.addWidgetOfflineState(new WidgetOfflineState(c.WidgetId, c.GetType().AssemblyQualifiedName));
                wos.State["ParentControlBizProcIds"] = State.ParentBizProcIds[0];
            }
            return base.processControl(ctl, fieldName);
        }
    }

    /// <summary>
    /// Maps a lower-cased control type name to a string.Format template of client script.
    /// </summary>
    public class ScriptMap : Dictionary<string, string> {
        public ScriptMap() { }
    }
}
