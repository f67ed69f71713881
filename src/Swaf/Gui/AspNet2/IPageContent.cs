/*
 * Defines the contract for a tree of page content. Each node creates server controls, renders
 * output and reports its child count. Parent nodes can also accept child nodes.
 */
using System.Web;
using System.Collections;

namespace Swaf.Gui.AspNet2
{
	public interface IPageContent
    {
        void createControls(IApplication app, System.Web.UI.UserControl parent, string postFixId, HtmlBlockInfo parentBlock, IList controlsCreated);
        void renderContent(IApplication app, System.Web.UI.UserControl parent, System.Web.UI.HtmlTextWriter output, string postFixId, HtmlBlock parentBlock);
        int ChildCount { get; }
	}
    public interface IPageParentContent : IPageContent
    {
        void addContent(IPageContent content);
    }
}
