using System;
using System.Web.UI;
using System.ComponentModel.Design;
using System.Web.UI.WebControls;
using Swaf.Container;
using Swaf.Logging;
using Swaf.BizRule;
using Swaf.BizObj;

namespace Swaf.Gui.AspNet2
{
    /// <summary>
    /// Creates new web controls. You typically implement this interface to create a base sites specific control factory.
    /// The base Business Framework AspNet2 supplies you a default implementation that is normally subclassed and extended
    /// for a specific business application type.
    /// </summary>
    /// <seealso cref="BaseWidgetFactory"/>
    public interface IWidgetFactory
    {
        /// <summary>
        /// Creates the widget of the given type with the given context.
        /// </summary>
        /// <param name="typeName">The type of the widget you want.</param>
        /// <param name="context">The business object that will own the newly created widget.</param>
        /// <returns>The newly created widget.</returns>
        object createWidget(String typeName, String optionInfo, IBizObj context);

    }
}
