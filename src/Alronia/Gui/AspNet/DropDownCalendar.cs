/*
 * Renders a text box and button that hook a client-side popup calendar, and carries the chosen
 * date text across requests. OnLoad registers the shared script, stylesheet and language resources
 * once per page and adds a per-instance loader script. It then reconciles Text with a "LOG_DATE"
 * value kept in the app session. RenderContents fills s_baseHtml with the field ids, formats and
 * options, so the markup and the setup script use the same ids. On postback Text is read back from
 * the posted form under TxtFldId, and the first day of week is kept in ViewState "fdw", which
 * RaisePostBackEvent can also update.
 */
using System;
using System.Text;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Reflection;
using System.IO;
using Swaf;

namespace Alronia.Gui.AspNet
{
    /// <summary>
    /// Validators read the Text property, so validating on postback runs its getter and pulls in
    /// the posted form value.
    /// </summary>
    [ValidationProperty("Text")]
    [ToolboxData("<{0}:DropDownCalendar runat=server></{0}:DropDownCalendar>")]
    [Themeable(true)]
    public class DropDownCalendar : WebControl, IPostBackEventHandler
    {
        /// <summary>
        /// Selects the stylesheet resource through s_baseCssInfo, so the default gives
        /// "...calendar-win2k-1.css".
        /// </summary>
        protected string m_styleClassName = "win2k-1";
        protected string m_textFldClassName = null;
        protected string m_buttonClassName = "dropDownButton";
        /// <summary>
        /// Fills s_baseLangFileName, so "en" loads "...lang.calendar-en.js".
        /// </summary>
        protected string m_langOption = "en";
        protected string m_displayValue="";
        protected string m_buttonTxt = "...";
        /// <summary>
        /// Uses the calendar script's percent codes; with IncludeTime the two formats are joined by
        /// a space, as "%m/%d/%Y %H:%M".
        /// </summary>
        protected string m_dateDisplayFormat = "%m/%d/%Y";
        protected string m_timeDisplayFormat = "%H:%M";
        protected bool m_includeTime = true;
        protected int m_timeFormat = 12;
        /// <summary>
        /// Sent to the script as firstDay and kept across postbacks in ViewState under "fdw".
        /// </summary>
        protected int m_firstDayOfWeek = 0;
        protected bool m_autoPostback = true;
        protected string m_clientOnChange = null;

        public string ClientOnChange
        {
            get
            {
                return m_clientOnChange;
            }
            set
            {
                m_clientOnChange = value;
            }
        }

        [Category("Appearance")]
        public string StyleClassName
        {
            get { return m_styleClassName; }
            set { m_styleClassName = value; }
        }

        [Category("Appearance")]
        public string ButtonClassName
        {
            get { return m_buttonClassName; }
            set { m_buttonClassName = value; }
        }

        [Category("Appearance")]
        public string TextFieldClassName
        {
            get { return m_textFldClassName; }
            set { m_textFldClassName = value; }
        }

        [Category("Appearance")]
        public string Language
        {
            get { return m_langOption; }
            set { m_langOption = value; }            
        }

        [Category("Appearance")]
        public string ButtonText
        {
            get { return m_buttonTxt; }
            set { m_buttonTxt = value; }
        }

        [Category("Format")]
        public string DateDisplayFormat
        {
            get { return m_dateDisplayFormat; }
            set { m_dateDisplayFormat = value; }
        }

        [Category("Format")]
        public string TimeDisplayFormat
        {
            get { return m_timeDisplayFormat; }
            set { m_timeDisplayFormat = value; }
        }

        [Category("Format")]
        public bool IncludeTime
        {
            get { return m_includeTime; }
            set { m_includeTime = value; }
        }

        [Category("Appearance")]
        public bool UseMilitaryTime
        {
            get { return m_timeFormat == 24; }
            set { m_timeFormat = value ? 24 : 12; }
        }

        [Editor("System.ComponentModel.Design.DateTimeEditor, System.Design", typeof(UITypeEditor))]
        public DateTime TheDateTime
        {
            get { return DateTime.Now; }
            set { }
        }

        [Category("Data")]
        public string Text
        {
            get
            {
                // On postback the posted input, named TxtFldId, replaces any value set earlier. On
                // a first request the current first day of week is stored so later postbacks can
                // restore it, but only as a boxed int.
                if (Page.IsPostBack)
                {
                    m_displayValue = Page.Request.Form[TxtFldId];
                    object val = ViewState["fdw"];
                    if (val is int)
                        m_firstDayOfWeek = (int)val;
                }
                else
                    ViewState["fdw"] = m_firstDayOfWeek;
                return m_displayValue;
            }
            set { m_displayValue = value; }
        }

        [Category("Appearance")]
        public int FirstDayOfWeek
        {
            get { return m_firstDayOfWeek; }
            set { m_firstDayOfWeek = value; }
        }

        [Category("Behavior")]
        public bool AutoPostback
        {
            get { return m_autoPostback; }
            set { m_autoPostback = value; }
        }

        protected override void OnLoad(EventArgs e)
        {
            //register our external js files
            bool includeRes = Page.ClientScript.IsClientScriptIncludeRegistered("DropDownCalBase");
            string fullFilePath;
            // The check is made on the key "DropDownCalBase", so only the first instance on a page
            // adds the scripts, the stylesheet link and the language file. Later instances with
            // another style class or language reuse the first instance's resources.
            if (!includeRes)
            {
                fullFilePath = Page.ClientScript.GetWebResourceUrl(typeof(DropDownCalendar), base_baseCal);
                Page.ClientScript.RegisterClientScriptInclude("DropDownCalBase", fullFilePath);
                fullFilePath = Page.ClientScript.GetWebResourceUrl(typeof(DropDownCalendar), base_baseCalSetup);
                Page.ClientScript.RegisterClientScriptInclude("DropDownCalSetup", fullFilePath);
                fullFilePath = Page.ClientScript.GetWebResourceUrl(typeof(DropDownCalendar), string.Format(s_baseCssInfo, m_styleClassName));
                // The link tag is added to Page.Header, so the page needs a head element with
                // runat=server.
                string script = "<link href='" + fullFilePath + "' rel='stylesheet' type='text/css' />";
                LiteralControl ltl = new LiteralControl(script);
                Page.Header.Controls.Add(ltl);
                fullFilePath = Page.ClientScript.GetWebResourceUrl(typeof(DropDownCalendar), string.Format(s_baseLangFileName, m_langOption));
                Page.ClientScript.RegisterClientScriptInclude("DropDownCalLang", fullFilePath);                              
            }

            //because of our dependancy on the existance of the init function, we're just going to duplicate it for each instance of this control
            //that is on the page.  
            StringBuilder buff = new StringBuilder(4000);
            // Each instance gets its own copy of the loader, with $BaseName$ replaced by the
            // control ID and $PostBackName$ by the ClientID. The copy is registered under UniqueID
            // so the copies don't collide.
            buff.Append(readResFile(base_loader).Replace(tag_baseName, ID).Replace(tag_postBackName, ClientID));
            Page.ClientScript.RegisterClientScriptBlock(typeof(DropDownCalendar), UniqueID, buff.ToString(),true);
            // The session date is used only on a first request with an empty Text. In every other
            // case, an empty Text is first set to today's short date and then Text is written to
            // the session. For example, a fresh page with no stored date shows today and stores
            // it, and the next fresh page shows that stored date.
            if( Page.IsPostBack || Application.currentApp.sessionData.get("LOG_DATE") == null || !Cmn.IsEmpty( Text ) )
            {
                if( Cmn.IsEmpty( Text ) )
                    Text = DateTime.Now.ToShortDateString();
                Application.currentApp.sessionData.put("LOG_DATE", Text);
            }
            else
                Text = Application.currentApp.sessionData.get("LOG_DATE").ToString();

            base.OnLoad(e);
        }

        protected string readResFile(string name)
        {
            // Resource names carry the assembly prefix and namespace, so
            // "calRes.js.calendar-loader.js" becomes
            // "SolveLio.Alronia.Gui.AspNet.calRes.js.calendar-loader.js".
            name = "SolveLio." + typeof(DropDownCalendar).Namespace + "." + name;
            // GetManifestResourceStream returns null for an unknown name, which makes the
            // StreamReader constructor throw during OnLoad.
            StreamReader reader = new StreamReader( typeof(DropDownCalendar).Assembly.GetManifestResourceStream(name) );
            string val = reader.ReadToEnd();
            reader.Close();
            return val;
        }

        /// <summary>
        /// Id and name of the text input; for example, ClientID "cal1" gives "cal1Fld". Text reads
        /// the posted value under this key.
        /// </summary>
        protected string TxtFldId
        {
            get
            {
                StringBuilder buff = new StringBuilder(100);
                buff.Append(ClientID).Append("Fld");
                return buff.ToString();
            }
        }
        protected string BtnFldId
        {
            get
            {
                StringBuilder buff = new StringBuilder(100);
                buff.Append(ClientID).Append("Btn");
                return buff.ToString();
            }
        }

        protected string getDesiredCss()
        {
            // s_baseCssInfo already holds the full resource name, so no prefix is added here,
            // unlike in readResFile.
            string fileName = string.Format(s_baseCssInfo, m_styleClassName);
            StreamReader reader = new StreamReader( typeof(DropDownCalendar).Assembly.GetManifestResourceStream(fileName) );
            StringBuilder buff = new StringBuilder(5000);
            buff.Append("<style type='text/css'>");
            buff.Append( reader.ReadToEnd() );
            buff.Append("</style>");
            reader.Close();
            return buff.ToString();
        }



        protected override void RenderContents(HtmlTextWriter output)
        {
            string classStr;
            // Builds the extra input attributes. With class "x" and ClientOnChange "f()" the
            // result is "class='x' onchange='f()'"; with no class it is " onchange='f()'".
            if (m_textFldClassName == null)
                classStr = "";
            else
                classStr = string.Format("class='{0}'", m_textFldClassName);
            if (ClientOnChange != null)
                classStr = string.Format("{1} onchange='{0}'", ClientOnChange, classStr);
            string str = s_baseHtml;
            string btnClassStr;

            if (m_buttonClassName == null)
                btnClassStr = "";
            else
                btnClassStr = string.Format("class='{0}'", m_buttonClassName);

            // Arguments map by position onto s_baseHtml. Positions 0 and 1 are the input id and
            // name, 2 the HTML-encoded value, 3 the button id and 5 the combined format. Positions
            // 6 and 10 are lowercased booleans for JavaScript, 7 is 12 or 24, 9 is the control ID,
            // 13 the ClientID used as a function prefix, and 14 the value encoded for a JavaScript
            // string.
            string body = string.Format(str, TxtFldId, TxtFldId, System.Web.HttpUtility.HtmlEncode(m_displayValue), BtnFldId, m_buttonTxt,
                m_dateDisplayFormat + (m_includeTime ? " " + m_timeDisplayFormat : ""), m_includeTime.ToString().ToLower(),
                m_timeFormat, m_firstDayOfWeek, this.ID, m_autoPostback.ToString().ToLower(), classStr, btnClassStr, ClientID,
                System.Web.HttpUtility.JavaScriptStringEncode(m_displayValue));
            output.Write(body);
        }


        protected const string tag_baseName = "$BaseName$";
        protected const string tag_postBackName = "$PostBackName$";
        /// <summary>
        /// Full manifest names as passed to GetWebResourceUrl; base_loader instead gets its prefix
        /// from readResFile.
        /// </summary>
        protected const string base_baseCal = "SolveLio.Alronia.Gui.AspNet.calRes.js.calendar_stripped.js";
        protected const string base_baseCalSetup = "SolveLio.Alronia.Gui.AspNet.calRes.js.calendar-setup_stripped.js";
        protected const string base_loader = "calRes.js.calendar-loader.js";
        protected static string s_baseCssInfo = "SolveLio.Alronia.Gui.AspNet.calRes.css.calendar-{0}.css";
        protected static string s_baseLangFileName = "SolveLio.Alronia.Gui.AspNet.calRes.lang.calendar-{0}.js";


        /// <summary>
        /// Doubled braces are literal braces for string.Format. The script defines a setup function
        /// named after the ClientID, calls it at once and swallows any error from Calendar.setup.
        /// It also declares globals named after the control ID that hold the original value and the
        /// auto-postback flag.
        /// </summary>
        protected static string s_baseHtml = @"<input type='text' id='{0}' name='{1}' value='{2}' onblur='{13}calLostFocus()' {11}/><input id='{3}' {12} type='button' value='{4}'/>
<script>
{13}setup = function(){{
try{{
Calendar.setup({{inputField: '{0}', ifFormat: '{5}', firstDay: {8}, align: 'BL', button: '{3}', showsTime: {6}, timeFormat: '{7}', onUpdate: {13}dateSelected}});
}}catch(e){{}}
}}
var {9}Origional = '{14}';
var {9}AutoPost = {10};
{13}setup();
</script>";

        public void RaisePostBackEvent(string eventArgument)
        {
            // Only a four-part '#'-separated argument changes state, taking its second part as the
            // first day of week; for example, "a#1#b#c" sets 1 and saves it to ViewState. A
            // non-numeric part makes int.Parse throw, and the catch leaves the old value.
            string[] parms = eventArgument.Split('#');
            try
            {
                if (parms.Length > 0)
                {
                    if (parms.Length == 4)
                    {
                        m_firstDayOfWeek = int.Parse(parms[1]);
                        ViewState["fdw"] = m_firstDayOfWeek;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
