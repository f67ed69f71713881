using System.Web.UI;
using Swaf.Container;
using Swaf;

namespace Swaf.Gui.AspNet2 {
    /// <summary>
    /// Adds javascript for scs site development.
    /// </summary>
    [Themeable(true)]
    public class ScsScriptSupport : JQuery {

        /// <summary>
        /// If true, JQuery plugin for the history of url changes is added to the page.
        /// </summary>
        public bool IncludeScriptHistory {
            get { return m_includeScriptHistory; }
            set { m_includeScriptHistory = value; }
        }
        private bool m_includeScriptHistory = false;

        /// <summary>
        /// If true, adds the JQuery syntax highlighter plugin.
        /// </summary>
        public bool IncludeSyntaxHighlight {
            get { return m_includeSyntaxHighlight; }
            set { m_includeSyntaxHighlight = value; }
        }
        private bool m_includeSyntaxHighlight = false;

        /// <summary>
        /// If true, adds the light box jquery plugin to the page.
        /// </summary>
        public bool IncludeLightbox {
            get { return m_includeLightbox; }
            set { m_includeLightbox = value; }
        }
        private bool m_includeLightbox = false;

        /// <summary>
        /// If true, adds the SCS JQuery plugin to the page.
        /// </summary>
        public bool IncludeScsJQuery {
            get { return m_includeScsJquery; }
            set { m_includeScsJquery = value; }
        }
        private bool m_includeScsJquery = false;

        /// <summary>
        /// If true, includes the jquery script templating install.
        /// </summary>
        public bool IncludeTmplPlugin {
            get { return m_includeTmpl; }
            set { m_includeTmpl = value; }
        }
        private bool m_includeTmpl = true;

        /// <summary>
        /// if set, adds the ckeditor script to the page.
        /// </summary>
        public bool IncludeCKEditor {
            get { return m_includeCKEditor; }
            set { m_includeCKEditor = value; }
        }
        private bool m_includeCKEditor = false;


        /// <summary>
        /// If set, adds the Pelvoto script to the page
        /// </summary>
        public bool IncludePelvoto {
            get { return m_includePelvoto; }
            set { m_includePelvoto = value; }
        }
        private bool m_includePelvoto = false;

        /// <summary>
        /// Indicates wether to use the .min versions of scs java script.
        /// </summary>
        public bool UseScsMinified {
            get { return m_useMinified; }
            set { m_useMinified = value; }
        }
        private bool m_useMinified = true;

        /// <summary>
        /// Gets the scs root URI to use when using addition scs script files.
        /// </summary>
        public string OtherScsSourceLocation {
            get {
                RemoteScriptsSection remoteScripts = RemoteScriptsSection.CurrentSettings;
                if (remoteScripts != null)
                    return remoteScripts.OtherScsSourceLocation;
                return null;
            }
        }

        /// <summary>
        /// Renders the html required for the jqueyr
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer) {
            // write out the jquery and ui included
            base.Render(writer);

            // When this is empty or null, every plugin path below falls back to the site's "/js"
            // folder under the application path, even if remote scripts are enabled.
            string scsScriptPath = OtherScsSourceLocation;
            string localJs = LocalRoot + "/js";

            // css stuff
            if (IncludeSyntaxHighlight)
                writer.WriteLine("<link href='{0}/SyntaxHighlighter/Styles/SyntaxHighlighter.css' rel='stylesheet' type='text/css' ></link>", ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath : localJs);

            // The lightbox stylesheet is written in both minified and non-minified modes. Its
            // script, however, is only written when UseScsMinified is false.
            if (IncludeLightbox)
                writer.WriteLine("<link href='{0}/fancybox/jquery.fancybox-1.3.4.css' rel='stylesheet' type='text/css' ></link>", ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath : localJs);

            // When minified SCS script is used, these individual plugins are all skipped,
            // including the lightbox script and its startup hook. The combined SCS file written at
            // the end is then expected to supply them.
            if (!UseScsMinified) {
                // jquery addr lib
                if (IncludeScriptHistory) {
                    writeScript(writer, ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath + "/jquery.address-1.3.2.min.js" : localJs + "/jquery.address-1.3.2.min.js");
                }

                // include jquery.tmpl
                if (IncludeTmplPlugin) writeScript(writer, ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath + "/jquery.tmpl.min.js" : localJs + "/jquery.tmpl.min.js");

                if (IncludeCKEditor) writeScript(writer, ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath + "/ckeditor/ckeditor.js" : localJs + "/ckeditor/ckeditor.js");

                // The Pelvoto files are always local, whatever the remote settings. They are
                // written in numbered order, starting with the toolkit.
                if(IncludePelvoto) {
                    writeScript(writer, localJs + "/pelvoto.1toolkit.js");
                    writeScript(writer, localJs + "/pelvoto.2combo.js");
                    writeScript(writer, localJs + "/pelvoto.3calendar.js");
                    writeScript(writer, localJs + "/pelvoto.4grid.js");
                    writeScript(writer, localJs + "/pelvoto.5extendedGrid.js");
                    writeScript(writer, localJs + "/pelvoto.6setup.js");
                }

                // common jquery plugins
                writeScript(writer, ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath + "/jquery.a-tools-1.5.2.min.js" : localJs + "/jquery.a-tools-1.5.2.min.js");

                // lightbox
                if (IncludeLightbox) {
                    // The startup script binds fancybox once on load and again after each ajax
                    // update, so anchors added later are bound too. It relies on a client-side
                    // bizProcManager object.
                    writeScript(writer, ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath + "/fancybox/jquery.fancybox-1.3.4.js" : localJs + "/fancybox/jquery.fancybox-1.3.4.js");
                    // write startup so that child screen grid syrorel-image anchors will show with the fancy box show
                    Page.ClientScript.RegisterStartupScript(typeof(ScsScriptSupport), "lb", "$('a.syrorel-image').fancybox();" + "bizProcManager.addAfterAjaxEventHandler(function (doc, eventInfo) {$('a.syrorel-image').fancybox();});", addScriptTags: true);
                }
            }

            // syntax hl
            if (IncludeSyntaxHighlight) {
                // The core script must come before the brush scripts that register with it.
                writeScript(writer, ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath + "/SyntaxHighlighter/Scripts/shCore.js" : localJs + "/SyntaxHighlighter/Scripts/shCore.js");
                writeScript(writer, ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath + "/SyntaxHighlighter/Scripts/shBrushCSharp.js" : localJs + "/SyntaxHighlighter/Scripts/shBrushCSharp.js");
                writeScript(writer, ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath + "/SyntaxHighlighter/Scripts/shBrushXml.js" : localJs + "/SyntaxHighlighter/Scripts/shBrushXml.js");
            }


            // include scs jquery plugin
            if (IncludeScsJQuery) {
                // The plugin is chosen by UseScsMinified. For example, locally, with minification
                // on, the source is "/js/scsjs/melrolin-wFeatures-min-1.0.0-extCombine.js".
                string theScsJQueryPlugin = UseScsMinified ? "/melrolin-wFeatures-min-1.0.0-extCombine.js" : "/melrolin-wFeatures-1.0.0.js";
                writeScript(writer, ShouldUseRemoteScripts && !Cmn.IsEmpty(scsScriptPath) ? scsScriptPath + theScsJQueryPlugin : localJs + "/scsjs" + theScsJQueryPlugin);
            }
        }

    }
}
