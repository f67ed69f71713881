using System;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using Swaf;
using Swaf.Logging;
using Swaf.BizRule;
using System.IO;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Swaf.Gui.AspNet2
{
    /// <summary>
    /// Implementors of this interface are 'Containers' which can host page content within a contract that indicates how to get 'other'
    /// content if not all the content is here. 
    /// </summary>
    public interface IHtmlControlParentContent : IHtmlControlContent
    {
        void addContent(IHtmlControlContent content);
    }

    public interface IHtmlControlHost
    {
        IDictionary BlockInfo { get; }
        bool isInDesignMode();
        String WidgetId { get; }
        HtmlBlockContent getPageAndRenderIfNeeded();
    }

    /// <summary>
    /// The external contract for things that are content of a "UserControl" located in "bizprocs" folder in the AspNetReferenceImpl folder
    /// structure.
    /// </summary>
    public interface IHtmlControlContent
    {
        int ChildCount { get; }
        void createControls(IApplication app, IHtmlControlHost parent, string postFixId,
                            HtmlBlockInfo parentBlock, IList controlsCreated);
        void renderContent(IApplication app, IHtmlControlHost parent, TextWriter output, string postFixId, HtmlBlock parentBlock);

    }

}
