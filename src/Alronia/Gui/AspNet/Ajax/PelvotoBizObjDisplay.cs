/*
 * Binds one business object's fields to the ASP.NET child controls of a display and produces the
 * client-side JavaScript and XML that keep those controls and the object in step during Ajax round
 * trips. The static script maps hold JavaScript templates for each control type. The push
 * templates copy object attributes into controls, and the pull templates copy control values back.
 * The recursive setup methods walk the control tree and format those templates with each control's
 * client id and attribute name. setState takes in client-posted field values, which updateBizObj
 * later applies, and getState returns either re-rendered HTML plus scripts or a BizObj XML element
 * of current values. Render wraps the output in HTML comment markers so that getState can later
 * cut this control's markup out of the full page HTML.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Swaf.BizObj;
using Swaf;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using IPelvotoPage = Alronia.Gui.AspNet.Pelvoto2.IPelvotoPage;

namespace Alronia.Gui.AspNet.Ajax
{
    /// <summary>
    /// ParseChildren(false) makes ASP.NET treat nested markup as child controls, not as properties,
    /// so the field controls declared inside the tag become Controls that the setup methods can
    /// walk.
    /// </summary>
    [ParseChildren(false)]
    public class PelvotoBizObjDisplay : GenericBizObjDisplay, IAjaxClientControl, IWidget
    {
        /// <summary>
        /// Format template for a client control block: {0} is the element id and the cc.id value,
        /// {1} prefixes the variable name and suffixes the showBizObj/updateBizObj function names,
        /// {2} is inserted before the object is created and {3} before it is registered with
        /// BizProc.
        /// </summary>
        protected static string s_setupScript = "\r\n<script>//{0}:\r\n{2}\r\n{1}cc = new ClientControl(document.getElementById('{0}'), setBizObjDetailsState, getBizObjDetailsState);\r\n{1}cc.id = '{0}';\r\n{1}cc.bizProcs = new Array();\r\n{1}cc.pushChildValues = showBizObj{1};\r\n{1}cc.pullChildValues = updateBizObj{1};\r\n{3}BizProc.addClientControl({1}cc);\r\n</script>\r\n";
		/// <summary>
		/// Doubled braces are literal braces under string.Format; {1} is the component id, {2} is a
		/// JavaScript boolean that decides whether the first page of the combo list is loaded, and
		/// {3} is extra script run in an inner try so its failure leaves the rest intact.
		/// </summary>
		protected internal static string s_pelvotoComboSetupScript = "{0}try{{var c = pelvoto.loadComponent('{1}');if({2})c.GetList().GetPage(0, 0);c.GetList().SetSelectedRowIndex(-1);try{{{3}/*{1}Setup();*/}}catch(e){{}}}}catch(e2){{}}";
        /// <summary>
        /// Both maps are keyed by the lower-cased .NET type name of a control; in each template {0}
        /// is the control's ClientID and {1} is the object attribute name from getAttrName.
        /// </summary>
        protected static ScriptMap s_controlPushScripts = new ScriptMap();
        protected static ScriptMap s_controlPullScripts = new ScriptMap();

		static PelvotoBizObjDisplay() {
			s_controlPushScripts.Add("textbox", "$('#{0}').val(bizobj.getAttribute('{1}'));");
			s_controlPushScripts.Add("label", "setInnerHtmlWithScript('{0}', bizobj.getAttribute('{1}'));");
			s_controlPushScripts.Add("readonlytext", "setInnerHtmlWithScript('{0}', bizobj.getAttribute('{1}'));");
			// A hidden field is pushed exactly like a textbox and then fires a change event so
			// that client handlers watching it react to the new value.
			s_controlPushScripts.Add("hiddenfield", s_controlPushScripts["textbox"]+"$('#{0}').trigger('change');");
            s_controlPushScripts.Add("checkbox", "$('#{0}').attr('checked', bizobj.getAttribute('{1}').toLowerCase() == 'true'?true:false);");
			s_controlPushScripts.Add("dropdowncalendar", "pelvoto.html.getElement('{0}Fld').value = bizobj.getAttribute('{1}');");
			s_controlPushScripts.Add("combo", "setComboSelectedRowByKey(pelvoto.getComponent('{0}'),bizobj.getAttribute('{1}'));");
			s_controlPushScripts.Add("ckeditor", "try{{var f = CKEDITOR.instances.{0};if(f!=null)f.setData(bizobj.getAttribute('{1}'));}}catch(e){{}}");
			s_controlPushScripts.Add("image", "pelvoto.html.getElement('{0}').src = bizobj.getAttribute('{1}');");
			s_controlPushScripts.Add("editableimage", "$('#{0}').attr('src', bizobj.getAttribute('{1}'));");
			s_controlPushScripts.Add("hyperlink", "pelvoto.html.getElement('{0}').href = bizobj.getAttribute('{1}');");
            s_controlPushScripts.Add("dropdownlist", "var dd=pelvoto.html.getElement('{0}');for(var p=0;p<dd.options.length;p++)if(dd.options[p].value==bizobj.getAttribute('{1}')){{dd.options[p].selected=true;break;}};");
			
			s_controlPullScripts.Add("textbox", "bizobj.setAttribute('{1}', $('#{0}').val());");
			s_controlPullScripts.Add("editableimage", "bizobj.setAttribute('{1}', getScsImageSrc('{0}',false));");
			s_controlPullScripts.Add("readonlytext", "var v = getROCTextValue($ntb('{0}')); if(v != null)bizobj.setAttribute('{1}', v);");
			s_controlPullScripts.Add("hiddenfield", s_controlPullScripts["textbox"]);
			s_controlPullScripts.Add("checkbox", "bizobj.setAttribute('{1}', pelvoto.html.getElement('{0}').checked?'True':'False');");
			s_controlPullScripts.Add("dropdowncalendar", "bizobj.setAttribute('{1}', pelvoto.html.getElement('{0}Fld').value);");
			// Editable combos read the typed text when either the selected key or the text is
			// empty, so a key "" with text "Acme" stores "Acme", while key "7" with text "Acme"
			// stores "7".
			s_controlPullScripts.Add("combosearch", "var v = $ntb('{0}SelectedValue0').value;var v2 = $ntb('EBAComboBoxTextValue{0}').value;if(v2=='' || v=='') v = v2;bizobj.setAttribute('{1}',v);");
			s_controlPullScripts.Add("combo", "var v = $ntb('{0}SelectedValue0').value;bizobj.setAttribute('{1}',v);");
			s_controlPullScripts.Add("ckeditor", "try{{bizobj.setAttribute('{1}', CKEDITOR.instances.{0}.getData());}}catch(e){{}}");
			s_controlPullScripts.Add("dropdownlist", "var dd=pelvoto.html.getElement('{0}');bizobj.setAttribute('{1}', dd.options[dd.selectedIndex].value);");
		}

        /// <summary>
        /// Exposed so other controls can reuse or extend the same per-type push and pull templates.
        /// </summary>
        public static ScriptMap PushScriptMap { get { return s_controlPushScripts; } }
        public static ScriptMap PullScriptMap { get { return s_controlPullScripts; } }

        protected HiddenField m_idFld = null;


        public PelvotoBizObjDisplay() {
        }
        public PelvotoBizObjDisplay(ActiveWidget widget)
            : base(widget) {
        }
        public override void displayBizObj(IBizObj bizObj) {
            base.displayBizObj(bizObj);
        }
        /// <summary>
        /// When this control replaces another one and has no object of its own, it shows the
        /// replaced control's object so the displayed data carries over.
        /// </summary>
        protected override void swappingOutExistingControl(BaseBizObjUserControl other) {
            base.swappingOutExistingControl(other);
            if (CurrentBizObj == null && other != null && other.CurrentBizObj != null)
                displayBizObj(other.CurrentBizObj);
        }
        public override string ClientID {
            get {
                // Underscores become dollar signs, so "main_detail" becomes "main$detail";
                // getState escapes the "$" for its regex, and searchForCtlSetup turns it back into
                // "_".
                return base.ClientID.Replace('_', '$');
                }
            }
        public bool AlwaysRefreshOnAjaxEvent {
            // The value lives in offline widget state, not in the field, and OnLoad seeds that
            // state from m_alwaysRefresh when the key is missing.
            get { return (bool)getOffline("m_alwaysRefresh"); }
            set { putOffline("m_alwaysRefresh", value); }
            }
        
        /// <summary>
        /// Set by setState from the client's posted BizObj element; when present it replaces
        /// reading values from server controls in updateBizObj.
        /// </summary>
        protected XmlElement m_ajaxClientUpdates = null;
        protected string m_processedFields = null;
        protected bool m_alwaysRefresh = false;

        public override void updateBizObj(IBizObj bizObj) {
            CurrentBizObj = bizObj;
            // Nothing is written back when the display is hidden, uses the read-only template or
            // has an EditPrivilege value below 6.
            if (!Visible || (int)EditPrivilege < 6 || m_usingReadOnlyTemplate)
                return;

            if (m_ajaxClientUpdates != null && bizObj != null) {
                string keyFields = bizObj.type.KeyFieldNames;
                foreach (XmlAttribute a in m_ajaxClientUpdates.Attributes) {
                    string fieldName = a.Name;
                    string value = a.Value;
                    // A field is skipped when the object cannot use it or when the posted value
                    // already matches, with null and "" counted as equal; so posting "Bob" over
                    // "Bob" does nothing, while posting "Rob" puts the new string.
                    if(bizObj.canUseField(fieldName) && !( (bizObj[fieldName] == null && value == "") || (bizObj[fieldName] != null && value.CompareTo(bizObj[fieldName].ToString()) == 0) ) ) {
                        IBizObjField fld = bizObj.type.getField(fieldName, false);
                        // An empty posted value for a Guid field becomes null, and is written only
                        // if the field is not already null, instead of storing an empty string in
                        // a Guid field.
                        if(fld!=null && fld.FactoryType.CompareTo("Guid")==0 && Cmn.IsEmpty(value)) {
			                if (bizObj[fieldName] != null)
			                    bizObj.put(fieldName, null);
                        }
			            else
			                bizObj.put(fieldName, value);
			        }
                    }
                }
            else
                base.updateBizObj(bizObj);
            }
        protected override void AddParsedSubObject(Object obj) {
            base.AddParsedSubObject(obj);
            }
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Seeds the offline flag only once, so a value set earlier through
            // AlwaysRefreshOnAjaxEvent is not overwritten on later loads.
            if (State.State["m_alwaysRefresh"] == null) { State.State.put("m_alwaysRefresh", m_alwaysRefresh); }
            }
        public bool IsPartOfParentAjaxControl {
            get { return m_isPartOfParentAjaxControl; }
            set { m_isPartOfParentAjaxControl = value; }
			}
        public bool CreateOnLoad { set { m_createActiveOnLoad = value; } }
        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);
            if (!Visible)
                return;
        ActiveBizProc pbp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			}
        /// <summary>
        /// Recursively emits one push of a client BizProc variable per BizProc control onto
        /// cc.bizProcs; it does not look inside BizProc controls themselves.
        /// </summary>
        protected void setupBizProcs1(Control parent, StringBuilder buff) {
            foreach (Control ctl in parent.Controls) {
                if (ctl is BizProc) {
                    buff.AppendFormat("cc.bizProcs.push({0}BizProc);\n", ((BizProc)ctl).TheBizProc.Id);
                    }
                else
                    setupBizProcs1(ctl, buff);
			    }
            }
        protected override void Render(HtmlTextWriter writer) {
            // Appends rather than assigns, so CSS classes already set on the control are kept.
            CssClass += " ksg-ui ksg-asp-bizobj";

            createControls();

            StringBuilder fieldOps = new StringBuilder();
            setupFieldOptions(this, fieldOps);
            // Each field entry ends with a comma, so the last character is dropped to form a valid
            // JSON array; two fields give `{..},{..}` and no fields give an empty array.
            string options = (fieldOps.Length > 0) ? fieldOps.ToString(0, fieldOps.Length - 1) : "";
            // The JSON in data-options gives client code the parent business process ids and, for
            // each bound control, its client id, control type and attribute name.
            Attributes.Add("data-options", string.Format("{{\"parentBizProc\": \"{0}\", \"fields\": [{1}] }}", ParentBizProcIds, options));

            // Markers and client BizProc declarations are emitted only for Pelvoto pages or for
            // PelvotoBasePage pages running in Ajax mode.
            bool forPelvoto = Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax);

            if (forPelvoto) {
                // The opening marker pairs with the one written after rendering, and getState's
                // regex extracts exactly the markup between the two.
                writer.Write("<!--{0}-->", ClientID);
                bool usedPushScripts = false;
                StringBuilder pushScripts = new StringBuilder(512);
                pushScripts.Append("<script>");
                foreach (Control ctl in Controls) {
                    // Client BizProc objects are only declared here for pages that are not
                    // PelvotoBasePage. The script block is written only if at least one was
                    // declared.
                    if (ctl is BizProc && !(Page is PelvotoBasePage)) {
                        pushScripts.AppendFormat("{0}BizProc = new ClientBizProc('{0}');\n", ctl.ID);
                        usedPushScripts = true;
                    }
                }
                pushScripts.Append("</script>");
                if (usedPushScripts) writer.Write(pushScripts);
            }
            base.Render(writer);
            if (forPelvoto) {
                // The id field is rendered inside the markers so it is included in the HTML that
                // getState cuts out.
                if (m_idFld != null) m_idFld.RenderControl(writer);
                writer.Write("<!--{0}-->", ClientID);
            }
            }
        /// <summary>
        /// Maps a control id to an attribute path: a leading underscore is removed and the rest
        /// become dots, so "_Address_City" becomes "Address.City".
        /// </summary>
        protected string getAttrName(string id) {
            if (id.StartsWith("_")) id = id.Substring(1);
            return id.Replace('_', '.');
            }
        /// <summary>
        /// Ids starting with "_" are not bound; Combo controls supply their own script, other
        /// controls use the push map, and the recursion stops at nested Ajax client controls, which
        /// handle their own children.
        /// </summary>
        protected void setupPushScript2(Control parent, StringBuilder buff) {
            string controlScript = null;
            foreach (Control ctl in parent.Controls) {
				if (ctl != null && ctl.ID != null && ctl.ID.Length > 0 && ctl.ID[0] != '_') {
                    if (ctl is Combo) controlScript = ((Combo)ctl).getSetCurBizObjScript(false);
                    else s_controlPushScripts.TryGetValue(ctl.GetType().Name.ToLower(), out controlScript);
                    if (controlScript != null) {
                        // Format arguments are ClientID, attribute name, UniqueID, XPath and raw
                        // ID, so a template may use any of {0} to {4}.
                        buff.Append(string.Format(controlScript, ctl.ClientID, getAttrName(ctl.ID), ctl.UniqueID, calcXPath(ctl.ID), ctl.ID)).Append("\n");
						}
                    if (!(ctl is IAjaxClientControl))
                        setupPushScript2(ctl, buff);
			        }
                }
            }
        /// <summary>
        /// Walks the tree with the same rules as setupPushScript2 but writes JSON descriptors
        /// instead of script, each ending with a trailing comma that Render trims.
        /// </summary>
        protected void setupFieldOptions(Control parent, StringBuilder buff) {
            string controlScript = null;
            foreach (Control ctl in parent.Controls) {
                if (ctl != null && ctl.ID != null && ctl.ID.Length > 0 && ctl.ID[0] != '_') {
                        if (ctl is Combo) controlScript = ((Combo)ctl).getSetCurBizObjScript(false);
                    else s_controlPushScripts.TryGetValue(ctl.GetType().Name.ToLower(), out controlScript);
                        if (controlScript != 	 null) {
                            string type = ctl.GetType().Name.ToLower();
                            // Exact "combo" types in an editable or bound-dropdown mode, or
                            // allowing free text, are reported as "combosearch" so the client
                            // reads typed text the same way the pull script does.
                            if (ctl is Combo && ctl.GetType().Name.ToLower().CompareTo("combo")==0 && (((Combo)ctl).Mode == Pelvoto.ComboMode.Editable || ((Combo)ctl).Mode == Pelvoto.ComboMode.BoundDropDownList || ((Combo)ctl).AllowArbitraryText))
                                type = "combosearch";
                            buff.AppendFormat("{{\"id\":\"{0}\", \"t\":\"{1}\", \"n\":\"{2}\"}},", ctl.ClientID, type, getAttrName(ctl.ID));
                            }
                        if (!(ctl is IAjaxClientControl))
                            setupFieldOptions(ctl, buff);
                    }
                }
            }
        /// <summary>
        /// Emits pull code only for controls whose attribute exists on CurrentBizObj and whose type
        /// has a pull template; with no current object, no statements are emitted for any control.
        /// </summary>
        protected void setupPullScript(Control parent, StringBuilder buff) {
            string controlScript = null;
            string attrName = null;
            foreach (Control ctl in parent.Controls) {
				if (ctl != null && ctl.ID != null && ctl.ID.Length > 0 && ctl.ID[0] != '_') {
                    // attrName is assigned inside the condition and reused in the Format call
                    // below, so the containsField check and the emitted attribute name are always
                    // the same.
                    if (CurrentBizObj != null && CurrentBizObj.containsField(attrName=getAttrName(ctl.ID))
                        && s_controlPullScripts.TryGetValue(ctl.GetType().Name.ToLower(), out controlScript)) {
                        if (ctl is Combo && ctl.GetType().Name.ToLower().CompareTo("combo")==0 && (((Combo)ctl).Mode == Pelvoto.ComboMode.Editable || ((Combo)ctl).Mode == Pelvoto.ComboMode.BoundDropDownList || ((Combo)ctl).AllowArbitraryText))
                            s_controlPullScripts.TryGetValue("combosearch", out controlScript);
                        buff.Append(string.Format(controlScript, ctl.ClientID, attrName, ctl.UniqueID, calcXPath(ctl.ID))).Append("\n");
						}
                    if (!(ctl is IAjaxClientControl))
                        setupPullScript(ctl, buff);
			        }
                }
            }
        /// <summary>
        /// Same walk as setupBizProcs1, but pushes onto this.bizProcs for use in the generated
        /// method bodies.
        /// </summary>
        protected void setupBizProc2(Control parent, StringBuilder buff) {
            foreach (Control ctl in parent.Controls) {
                if (ctl is BizProc) {
                    buff.AppendFormat("this.bizProcs.push({0}BizProc);\n", ((BizProc)ctl).TheBizProc.Id);
                    }
                else
                    setupBizProc2(ctl, buff);
			    }
            }
        /// <summary>
        /// With includeObjAssignment the functions become the methods this.pushChildValues and
        /// this.pullChildValues; otherwise they become showBizObj and updateBizObj functions named
        /// after ClientID.
        /// </summary>
        protected string generatePushPullClientScriptMethods(bool includeObjAssignment) {
        	createControls();
        	
			StringBuilder buff = new StringBuilder(1024);
            if(includeObjAssignment)
				buff.Append("this.pushChildValues = function(bizobj){try{\n");
            else
				buff.Append("showBizObj").Append(ClientID).Append(" = function(bizobj){try{\n");
				
			buff.Append("if(bizobj == null)return;");
            setupPushScript2(this, buff);
            // After the fields are filled, each registered client BizProc reprocesses its control
            // states against the object's owner XML document; this requires this.bizProcs to be an
            // array.
            buff.Append("for(var pos = 0; pos < this.bizProcs.length; pos++)\n\t{this.bizProcs[pos].processControlStates(bizobj.ownerDocument);}\n");
				
			// Script errors are caught and ignored, so one failing control stops the rest of that
			// function without raising an error on the page.
			buff.Append("}catch(e){/*debugger; alert('err1:'+e);*/}}\n");

            if(includeObjAssignment)
				buff.Append("this.pullChildValues = function(bizobj){try{\n");
			else
				buff.Append("updateBizObj").Append(ClientID).Append(" = function(bizobj){try{\n");

			setupPullScript(this, buff);
			buff.Append("}catch(e){/*debugger;alert('err2:'+e);*/}}\n");
            return buff.ToString();
            }
        protected string calcXPath(string ctlId) {
            string xpath = "";
            int lastdash = ctlId.LastIndexOf('_');
            if (lastdash == -1)
                xpath = "//@" + ctlId;
            else
                xpath = "//" + ctlId.Substring(0, lastdash) + "/@" + ctlId.Substring(lastdash + 1);
            return xpath;
            }

        protected bool m_isPartOfParentAjaxControl = false;
        /// <summary>
        /// True when a refresh is always requested, when templates changed, or when any nested Ajax
        /// client control needs fresh server HTML.
        /// </summary>
        public bool NeedToGenerateHtmlWithServerControls { get {
            if(AlwaysRefreshOnAjaxEvent)
                return true;
            return m_changedTemplates || hasPelvotoChildNeedsToGenHtml(this); } }
        protected bool hasPelvotoChildNeedsToGenHtml(Control parent) {
            // An Ajax child that itself reports false is still searched, so a deeper descendant
            // can make the result true.
            foreach (Control ctl in parent.Controls)
                if (ctl is IAjaxClientControl && ((IAjaxClientControl)ctl).NeedToGenerateHtmlWithServerControls)
                    return true;
                else if (hasPelvotoChildNeedsToGenHtml(ctl))//not ajax client control, but contains one
                    return true;
            return false;
            }

        /// <summary>
        /// Must run before updateBizObj, which applies the element stored here; a missing BizObj
        /// child leaves m_ajaxClientUpdates null, and updateBizObj then falls back to the base
        /// class.
        /// </summary>
        public virtual void setState(XmlElement clientState) {
            m_processedFields = clientState.GetAttribute("fields");
            m_ajaxClientUpdates = clientState.SelectSingleNode("BizObj") as XmlElement;
            }
        public virtual void getState(XmlElement clientState, string pageHtml) {
            bool useDynamic = false;
            clientState.SetAttribute("fields", m_processedFields);
            // Either sends re-rendered markup and scripts, when page HTML is supplied and a
            // refresh is needed, or sends only a BizObj element of current field values.
            if (pageHtml != null && NeedToGenerateHtmlWithServerControls) {
                StringBuilder scripts = new StringBuilder();
                useDynamic = true;
                // Non-greedy and single-line, so it takes the first span between this control's
                // two markers even across line breaks.
                Regex regex = new Regex(string.Format("<!--{0}-->(.*?)<!--{0}-->", this.ClientID.Replace("$", "\\$")), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Match match = regex.Match(pageHtml);
                if (match.Success) {
                    StringBuilder html = new StringBuilder();
                    string data = match.Groups[1].Value;
                    regex = new Regex(@"<script.*?>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    MatchCollection mc = regex.Matches(data);
                    int i = 0;
                    foreach (Match m in mc) {
                        // Script blocks are split out of the markup: "a<script>x()</script>b"
                        // gives html "ab" and script "x()", so the client can insert the markup
                        // and run the code separately.
                        html.Append(data.Substring(i, m.Index - i));
                        scripts.Append(m.Groups[1].Value);
                        i = m.Index + m.Length;
                        }
                    html.Append(data.Substring(i));//Append rest of content after last script
                    clientState.SetAttribute("html", html.ToString());
                    }

                StringBuilder buff = new StringBuilder();
                // Combo setup scripts are added even if the markers were not found, in which case
                // only the script attribute is set.
                searchForCtlSetup(this, buff, pageHtml, "");
                scripts.Append(buff);
                clientState.SetAttribute("script", scripts.ToString());
                }
            else {
                XmlElement bizobj = clientState.OwnerDocument.CreateElement("BizObj");
                clientState.AppendChild(bizobj);
                string dummy = null;
                setupClientBizObjXml(this, bizobj, ref dummy);
                }
            }
        /// <summary>
        /// Controls with a null id are not descended into; Combo controls write their own selected
        /// value, controls with a push template write one attribute each, and other controls are
        /// searched recursively; controlScript is only an output slot for TryGetValue.
        /// </summary>
        protected void setupClientBizObjXml(Control parent, XmlElement bizobj, ref string controlScript) {
            foreach (Control ctl in parent.Controls) {
                if (ctl.ID != null) {
                    if (ctl.ID[0] != '_') {
                        if (ctl is Combo) {
                            ((Combo)ctl).setupScriptBizObjForSelected(bizobj);
                            }
                        else if (s_controlPushScripts.TryGetValue(ctl.GetType().Name.ToLower(), out controlScript)) {
                            string name = getAttrName(ctl.ID);
                            object val = getControlValueForBizObjField(ctl, CurrentBizObj==null?null:(BizObjField)CurrentBizObj.type.getField(name, false), CurrentBizObj, name, false);
                            bizobj.SetAttribute(name, val == null ? "" : val.ToString());
                            }
                        else
                            setupClientBizObjXml(ctl, bizobj, ref controlScript);
                        }
                    else if (ctl is HyperLink) {
                        if (s_controlPushScripts.TryGetValue(ctl.GetType().Name.ToLower(), out controlScript)) {
                            string name = getAttrName(ctl.ID);
                            object val = getControlValueForBizObjField(ctl, null, CurrentBizObj, name, false);
                            bizobj.SetAttribute(name, val == null ? "" : val.ToString());
                            }
                        }
                    }
                }
            }
        /// <summary>
        /// Emits one setup script per Combo with an id; non-Combo controls with an id are searched
        /// recursively, and combos not in Static mode also load the first page of their list.
        /// </summary>
        protected void searchForCtlSetup(Control parentCtl, StringBuilder buff, string pageHtml, string parentCtlIdPrefix) {
            foreach (Control ctl in parentCtl.Controls) {
                if (ctl.ID != null) {
                    Combo c = ctl as Combo; 
                    if (c != null)
                        buff.AppendFormat(s_pelvotoComboSetupScript, "", ctl.ClientID, c.Mode != Pelvoto.ComboMode.Static?"true":"false", c.getSetCurBizObjScript(true));
                    else
                        searchForCtlSetup(ctl, buff, pageHtml, parentCtl.ClientID.Replace('$', '_')+"_");
                    }
                }
            }
        
        protected override object getControlValueForBizObjField(Control ctl, BizObjField fldDef, IBizObj obj, string fullFieldName, bool convertType) {
            // A Combo's value is resolved in this order: the key of its selected object, then the
            // posted "SelectedValue0" form field, then the object's current value for the field.
            if (ctl is Combo) {
                if(fullFieldName==null || obj==null)
                    return null;
                IBizObj value = ((Combo)ctl).SelectedBizObj;
                object myNVal = null;
                if (value != null) {
                    myNVal = value.KeyValue;
                    }
                if (myNVal == null) {//Not previously selected, grab it from the postback.
                    myNVal = Page.Request.Form[ctl.ClientID+"SelectedValue0"];
                    if (Cmn.IsEmpty(myNVal))
                        myNVal = obj[fullFieldName];
                    }
                // Conversion to the field's platform type happens only when asked and when both a
                // value and a field definition exist.
                if (convertType && myNVal != null && fldDef!=null)
                    myNVal = createPlatformTypeInstance(fldDef, myNVal);
                return myNVal;
                }
            else {
                object value = base.getControlValueForBizObjField(ctl, fldDef, obj, fullFieldName, convertType);
                // When the base lookup gives an empty value, the raw posted form value under the
                // control's UniqueID is used if one was posted.
                if (Cmn.IsEmpty(value)) {
                    object v = Page.Request.Form[ctl.UniqueID];
                    if (v != null)
                        value = v;
                    }
                return value;
                }
            }
        #region IAjaxClientControl Members
        public void processAjaxEvent(XmlElement eventInfo) {
            }
        #endregion
        #region IWidget Members
        public override string WidgetId {
            // The widget id is the dollar-separated ClientID, the same id used in the markers and
            // the generated script names.
            get { return ClientID; }
            }
        #endregion

        protected override bool processControl(Control ctl, string fieldName) {
            if(ctl is Combo) {
                Combo combo = (Combo)ctl;
                // Resolves macros in the combo's parent process ids, makes sure the combo has
                // offline state and records this display's first parent process id there before
                // the base processing runs.
                combo.ParentBizProcIds = Application.currentApp.resMgr.resolve(combo.ParentBizProcIds, LocalMacros);
                WidgetOfflineState state = BPC.getWidgetOfflineState(combo.WidgetId);
                if (state == null)
                    state = BPC.addWidgetOfflineState(new WidgetOfflineState(combo.WidgetId, combo.GetType().AssemblyQualifiedName));
                state.State.put("ParentControlBizProcIds", State.ParentBizProcIds[0]);
                }
            return base.processControl(ctl, fieldName);
		    }
		protected override void childControlAdded(Control ctl) {
            string n = ctl.ID;

            base.childControlAdded(ctl);
            // Marks nested Ajax client controls as owned by this display; the setup walks above
            // also stop at such controls.
            if(ctl is IAjaxClientControl)
                ((IAjaxClientControl)ctl).IsPartOfParentAjaxControl = true;
            
			}
        }
    }
