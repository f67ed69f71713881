/*
 * Holds page content parsed from a text reader as an ordered list of child nodes, and passes
 * control creation and rendering on to each child in list order. The constructor hands this object
 * and the reader to the helper's processContent. The children then come in through addContent.
 */
using System.IO;
using System.Web;
using System.Collections;

namespace Swaf.Gui.AspNet2
{
    /// <summary>
    /// Used by pages to "paint" themselves.
    /// </summary>
    public class BasePageContent : IPageParentContent
	{
		protected IList m_content = new ArrayList();
        
        public BasePageContent(  HtmlControlHelper helper, TextReader r)
        {
            helper.processContent(this, r, null);
        }
        
        public void addContent(IPageContent content)
        {
            m_content.Add(content);
        }
        public int ChildCount
        {
            get { return m_content.Count; }
        }

        public void createControls(IApplication app, System.Web.UI.UserControl parent, string postFixId, HtmlBlockInfo parentBlock, IList controlsCreated)
        {
            // With no parent block, a root block wrapping the parent control is made, so each
            // child gets a non-null block here. renderContent does no such thing and may pass
            // null.
            if (parentBlock == null)
                parentBlock = new HtmlBlockInfo(null, parent, null);

            foreach (IPageContent c in m_content)
                c.createControls(app, parent, postFixId, parentBlock, controlsCreated);
        }
        public void renderContent(IApplication app, System.Web.UI.UserControl parent, System.Web.UI.HtmlTextWriter output, string postFixId, HtmlBlock parentBlock)
        {
            foreach (IPageContent c in m_content)
                c.renderContent(app, parent, output, postFixId, parentBlock);
        }
	}
}
