using System;
using System.Web;
using System.Web.UI;
using Swaf;


namespace Swaf.Gui.AspNet2 {
    /// <summary>
    /// Setup the JQuery controls and CSS for the page.
    /// </summary>
    [Themeable(true)]
    public class JQuery : UserControl {

        /// <summary>
        /// Determines to what level to support jquery.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Options are:
        ///      BaseOnly - Only inlude the base jquery.js
        ///      BaseAndUI - Include the base jquery and jquery UI.  Default.
        /// </para>
        /// <para>
        ///  You can override the default versions to use by using the <see cref="JQueryBaseVersion"/> and <see cref="JQueryUIVersion"/> properties.
        /// </para>
        /// <para>
        ///  You can override the theme used with the <see cref="JQueryThemeName"/> property.
        /// </para>
        /// </remarks>
        public JQuerySupportLevel SupportLevel {
            get { return m_supportLevel; }
            set { m_supportLevel = value; }
        }
        public enum JQuerySupportLevel { BaseOnly, BaseAndUI };
        protected JQuerySupportLevel m_supportLevel = JQuerySupportLevel.BaseAndUI;
        protected bool m_defaultShouldUseGoogle = false;

        /// <summary>
        /// The application path without a trailing slash, which local script and theme links start with.
        /// </summary>
        protected string LocalRoot {
            get { return Page.Request.ApplicationPath.TrimEnd('/'); }
        }

        /// <summary>
        /// Renders the html for the jquery includes.
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer) {
            // jquery include
            bool UseGoogle = ShouldUseGoogle;
            // The base jQuery script is written first because the UI script and every plugin
            // written after it depend on jQuery being loaded.
            string jqJs = string.Format(UseGoogle ? "http://ajax.googleapis.com/ajax/libs/jquery/{0}/jquery.min.js" : "{1}/js/jquery-{0}.min.js", JQueryBaseVersion, LocalRoot);
            writeScript(writer, jqJs);

            // jquery ui include
            bool shouldWrite = SupportLevel == JQuerySupportLevel.BaseAndUI;
            if (shouldWrite) {
                // Local UI builds are expected under the ".custom.min.js" name, while the remote
                // path uses the plain "jquery-ui.min.js" file name.
                string jqUiJs = string.Format(UseGoogle ? "http://ajax.googleapis.com/ajax/libs/jqueryui/{0}/jquery-ui.min.js" : "{1}/js/jquery-ui-{0}.custom.min.js", JQueryUIVersion, LocalRoot);
                writeScript(writer, jqUiJs);
            }

            // theme
            shouldWrite = JQueryThemeName != null;
            // A null theme name writes no stylesheet link, and that is the default.
            if (shouldWrite) {
                string themeLocation = null;
                // The remote theme path also uses JQueryUIVersion, so the theme files must exist
                // for that UI version.
                if (ShouldUseGoogle)
                    themeLocation = string.Format("http://ajax.googleapis.com/ajax/libs/jqueryui/{0}/themes/{1}/jquery-ui.css", JQueryUIVersion, JQueryThemeName);
                else
                    themeLocation = string.Format("{0}/jqueryThemes/{1}/jquery-ui.css", LocalRoot, JQueryThemeName);
                // The theme link is written in the body output after the scripts, so site CSS
                // meant to override it has to be emitted later than this control.
                writer.WriteLine("<link href='{0}' rel='stylesheet' type='text/css' ></link>", themeLocation);
            }

        }

        /// <summary>
        /// Derived controls can override this to change how every script tag is emitted, including
        /// the plugin tags.
        /// </summary>
        protected virtual void writeScript(HtmlTextWriter writer, string scriptSrc) {
            writer.WriteLine("<script src=\"{0}\" type=\"text/javascript\"></script>", scriptSrc);
        }

        /// <summary>
        /// Determines wether to use Google or local javascript scripts.
        /// </summary>
        public bool ShouldUseGoogle {
            get { return ShouldUseRemoteScripts; }
        }

        public bool ShouldUseRemoteScripts {
            get {
                // The web configuration is opened again on every call, and Render reads this
                // property several times per request.
                RemoteScriptsSection remoteScripts = RemoteScriptsSection.CurrentSettings;
                if (remoteScripts != null) {
                    // An explicit "local" or "remote" setting wins. Only "auto" falls through to
                    // the host check.
                    if (remoteScripts.JQuerySource != RemoteScriptsSection.LocationOption.auto)
                        return remoteScripts.JQuerySource == RemoteScriptsSection.LocationOption.remote;
                    // With "auto", any host whose name contains "localhost" gets local scripts,
                    // and every other host gets the CDN. The match ignores case.
                    return Page.Request.Url.Host.IndexOf("localhost", StringComparison.CurrentCultureIgnoreCase) == -1;
                }
                // Without the configuration section the local folders are always used.
                return false;
            }
        }

        /// <summary>
        ///  Base version of jquery to use.
        /// </summary>
        public string JQueryBaseVersion {
            get { return m_baseVersion; }
            set { m_baseVersion = value; }
        }
        protected string m_baseVersion = "1.4.4";

        /// <summary>
        /// jquery ui version to use.
        /// </summary>
        public string JQueryUIVersion {
            get { return m_uiVersion; }
            set { m_uiVersion = value; }
        }
        protected string m_uiVersion = "1.8.7";

        /// <summary>
        /// JQuery theme to use, if any.
        /// </summary>
        /// <remarks>
        /// If this is selected, then there will be a reference to the theme css added in addition to jquery css.
        /// If you override the theme css in your own css that needs to come after
        /// the jquery css file.
        /// </remarks>
        [System.ComponentModel.Category("Appearance")]
        public string JQueryThemeName {
            get { return m_jqueryThemeName; }
            set { m_jqueryThemeName = value; }
        }
        protected string m_jqueryThemeName = null;

        /// <summary>
        /// Keeps one header LiteralControl with the ID "csslinks" and appends each stylesheet link
        /// to it at most once, matched by linkUrl.
        /// </summary>
        protected internal static void setupPageCssLinks(Page page, string linkUrl, string cssLink) {
            LiteralControl lc = null;
            foreach (Control ctl in page.Header.Controls) {
                if (ctl is LiteralControl && ctl.ID != null && ctl.ID.CompareTo("csslinks") == 0) {
                    lc = (LiteralControl)ctl;
                    // This is a plain substring test, so a linkUrl that is part of a longer URL
                    // already present counts as a duplicate and is skipped.
                    if (lc.Text.IndexOf(linkUrl) == -1)
                        lc.Text += cssLink;
                    break;
                }
            }
            // lc is null here only when no "csslinks" literal was found, so a new one is created
            // and holds the first link.
            if (lc == null) {
                lc = new LiteralControl(cssLink);
                lc.ID = "csslinks";
                page.Header.Controls.Add(lc);
            }
        }
    }

}
