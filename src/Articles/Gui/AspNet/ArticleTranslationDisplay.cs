/*
 * Displays an article business object with its title, summary and body replaced by the text of the
 * currently selected translation, and can switch to a separate translation template.
 * processControl intercepts three synthetic field names. For each, it picks the list entry whose
 * transId matches the object's translationId, writes that text back onto the object, and hands
 * every other field to the base class. The template name lives in offline state and is seeded on
 * load. Form XML passed to showArtFormData is registered as an onload script call and also written
 * into the client state.
 */
using System;
using System.Xml;
using System.Web.UI;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;

namespace Articles.Gui.AspNet
{
    public class ArticleTranslationDisplay : Alronia.Gui.AspNet.Ajax.PelvotoBizObjDisplay, IUserFormDisplay
    {
        public ArticleTranslationDisplay():base()
        {
        }
        public ArticleTranslationDisplay(ActiveWidget widget)
            : base(widget)
        {
        }
        /// <summary>
        /// Returns true for the three translation fields after setting both fldValue and the
        /// object's own field, so later reads of the object see the same text. A missing
        /// translationId or no matching entry yields an empty string.
        /// </summary>
        protected override bool processControl(IBizObj obj, Control ctl, string fldName, ref string fldValue)
        {
            if (fldName.Equals("titleTranslation"))
            {
                IBizObjList sl = obj.get("translatedTitles") as IBizObjList;
                fldValue = getFieldValue(sl, obj.get("translationId") as Swaf.BGuid.Guid);
                obj.put("titleTranslation", fldValue);
            }
            else if (fldName.Equals("summaryTranslation"))
            {
                IBizObjList sl = obj.get("translatedSummaries") as IBizObjList;
                fldValue = getFieldValue(sl, obj.get("translationId") as Swaf.BGuid.Guid);
                obj.put("summaryTranslation", fldValue);
            }
            else if (fldName.Equals("bodyTranslation"))
            {
                IBizObjList sl = obj.get("translatedBodies") as IBizObjList;
                fldValue = getFieldValue(sl, obj.get("translationId") as Swaf.BGuid.Guid);
                obj.put("bodyTranslation", fldValue);
            }
            else // pass it on
                return base.processControl(obj, ctl, fldName, ref fldValue);
            return true;
        }
        protected string m_translationTemplate;
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Seeds the state only when the key is absent, so a template name already stored from
            // an earlier request is not replaced by this field.
            if (State.State.get("m_translationTemplate") == null)
                State.State.put("m_translationTemplate", m_translationTemplate);
        }
        protected string m_userFormXml = null;
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // The block is keyed by ClientID, so each instance registers its own script. The XML
            // goes through jsEscape because it is placed inside a single-quoted JavaScript string
            // literal. The attachEvent branch covers browsers without addEventListener.
            if (m_userFormXml != null)
                Page.ClientScript.RegisterClientScriptBlock(typeof(ArticleTranslationDisplay), ClientID,
                    string.Format("if(window.attachEvent){{window.attachEvent( 'onload', function(){{showArtFormData($ntb('{0}'), '{1}');}} );}}else{{window.addEventListener('load', function(){{showArtFormData($ntb('{0}'), '{1}');}},false);}}",
                        ClientID, Alronia.Gui.AspNet.Ajax.Combo.jsEscape(m_userFormXml)), true);
        }
        public override string ContentName
        {
            get
            {
                // Users with edit privilege always get the normal content, because the session
                // flag is cleared for the rest of the session. Only a boxed true selects the
                // translation template; null or a non-bool falls back to the base name.
                if (EditPrivilege == Privileges.Edit)
                    m_app.sessionData["TranslationMode"] = null;
                if ((m_app.sessionData["TranslationMode"] is bool) && (bool)m_app.sessionData["TranslationMode"])
                    return TranslationTemplate;
                else
                    return base.ContentName;
            }
        }
        public string TranslationTemplate
        {
            // Uses the same "m_translationTemplate" key that OnLoad seeds.
            get { return (string)getOffline("m_translationTemplate"); }
            set { putOffline("m_translationTemplate", value); }
        }
        /// <summary>
        /// A null argument is ignored, so previously supplied XML is kept.
        /// </summary>
        public void showArtFormData(object xml)
        {
            if (xml != null)
                m_userFormXml = xml.ToString();
        }
        public override void getState(XmlElement clientState, string pageHtml)
        {
            base.getState(clientState, pageHtml);
            // Sends the same XML that OnPreRender registers as a formData attribute of the client
            // state.
            if (m_userFormXml != null)
                clientState.SetAttribute("formData", m_userFormXml);
        }
        /// <summary>
        /// Searches the list by transId and returns that entry's val. For example, if translationId
        /// is G and the list holds an entry with transId G and val "Hola", the result is "Hola". A
        /// val that is not a string gives null, and a null id or no match gives "".
        /// </summary>
        protected string getFieldValue(IBizObjList list, Swaf.BGuid.Guid translationId)
        {
            if (translationId != null)
            {
                IBizObj o = list.search("transId", translationId);
                if (o != null)
                    return o.getItem("val") as string;
            }
            return "";
        }
    }
}
