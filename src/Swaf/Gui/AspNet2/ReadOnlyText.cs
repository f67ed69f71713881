/*
 * Writes its Text HTML-encoded inside a single element, by default a span, and turns that element
 * into a label when LabelFor is set. When NavigateUrl is set it wraps the text in a link, and when
 * ContentEditable is Editable it marks the element editable in the browser. All settings are plain
 * fields set through properties, and Render builds the markup from them in one pass.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Security.Policy;
using Swaf;
using System.Security.Permissions;

namespace Swaf.Gui.AspNet2
{
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    [Themeable(true)]
    [ParseChildren(true, "Text")]
    [Serializable]
    public class ReadOnlyText : System.Web.UI.UserControl, System.Web.UI.ITextControl
    {
        protected string m_nodeType = "span";
        protected string m_text;
        protected string m_navigateUrl;
        protected string m_cssName;
        protected string m_labelFor;
        public enum EditOption { Never, Editable, ReadOnly }
        /// <summary>
        /// Only Editable changes the output; Never and ReadOnly render the same markup.
        /// </summary>
        protected EditOption m_conentEditable = EditOption.ReadOnly;

        protected override void Render(HtmlTextWriter writer)
        {
            string tagName = this.TagName;
            StringBuilder attrs = new StringBuilder();
            string anchorAttrs = "";
            string cssClassToUse;

            //setup label for if needed
            if(!Cmn.IsEmpty(this.LabelFor))
            {
                tagName = "label";
                // An id that already starts with the parent's client id is used as is. Otherwise
                // it gets the parent's UniqueID as a prefix, with $ turned into _, so a parent
                // ctl00$main and LabelFor name give for='ctl00_main_name'.
                if(LabelFor.StartsWith(this.Parent.ClientID))
                    attrs.AppendFormat("for='{0}'", HttpUtility.HtmlAttributeEncode(LabelFor));
                else
                    attrs.AppendFormat("for='{0}_{1}'", HttpUtility.HtmlAttributeEncode(this.Parent.UniqueID.Replace('$', '_')), HttpUtility.HtmlAttributeEncode(LabelFor));
            }

            //setup the rest of the css needed
            cssClassToUse = this.CssClass;
            if (this.ContentEditable == EditOption.Editable)
            {
                // Without a link, the outer element itself becomes editable and gains the CEDit
                // class; with a link, only the anchor gets them.
                if (Cmn.IsEmpty(this.NavigateUrl))
                {
                    attrs.Append(" contentEditable='true'");
                    cssClassToUse += " CEDit";
                }
                else
                {
                    anchorAttrs = " class='CEDit' contentEditable='true'";//the anchor needs the css and ptoperty
                }
            }

            // In the format string {3} is the tag and {4} the collected attributes; in the link
            // branch the outer class is the plain CssClass, without CEDit.
            if (Cmn.IsEmpty(this.NavigateUrl))
                writer.Write("<{3} id='{0}' {4} class='{2}'>{1}</{3}>",
                    this.ClientID, HttpUtility.HtmlEncode(this.Text),
                    HttpUtility.HtmlAttributeEncode(cssClassToUse), tagName, attrs);
            else
                writer.Write("<{3} id='{0}' {4} class='{2}'><a href=\"{5}\" {6}>{1}</a></{3}>",
                    this.ClientID, HttpUtility.HtmlEncode(this.Text),
                    HttpUtility.HtmlAttributeEncode(this.CssClass), tagName, attrs,
                    HttpUtility.HtmlAttributeEncode(NavigateUrl), anchorAttrs);
        }

        [Category("Appearance")]
        public string TagName
        {
            get { return this.m_nodeType; }
            set { this.m_nodeType = value; }
        }

        public string LabelFor
        {
                set { this.m_labelFor = value; }
                get { return this.m_labelFor; }
        }
        

        public string NavigateUrl 
        {
            set { this.m_navigateUrl = value; }
            get { return this.m_navigateUrl; }
        }

        public EditOption ContentEditable
        {
            set { this.m_conentEditable = value; }
            get { return this.m_conentEditable; }
        }

        /// <summary>
        /// Together with ParseChildren(true, "Text"), the inner markup of the control's tag is
        /// assigned here as its text.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerDefaultProperty)]
        public string Text
        {
            set { this.m_text = value; }
            get { return this.m_text; }
        }

        [Category("Appearance")]
        public string CssClass
        {
            set { this.m_cssName = value; }
            get { return this.m_cssName; }
        }
    }
}
