/*
 * Content item that writes a fixed HTML string straight to the output at render time and creates
 * no server controls.
 */
using System.Collections;
using System.IO;
using System.Web;
using System.Web.UI;
using Swaf.Security;

namespace Swaf.Gui.AspNet2
{ 
    public class SimpleHtmlPageContent : IHtmlControlContent
    {
        protected string m_html;

        public SimpleHtmlPageContent(string html)
        {
            m_html = html;
        }

        /// <summary>
        /// Reports one child even though createControls adds nothing; the HTML is emitted only by
        /// renderContent.
        /// </summary>
        public int ChildCount { get { return 1; } }

        public void createControls(IApplication app, IHtmlControlHost parent, string postFixId, HtmlBlockInfo parentBlock, IList controlsCreated)
        { }
        
        public void renderContent(IApplication app, IHtmlControlHost parent, TextWriter output, string postFixId, HtmlBlock parentBlock)
        {
            output.Write(m_html);
        }
    }
}
