using Swaf.BizObj;
using System.Web.UI;
using System.Collections;

namespace Swaf.Gui.AspNet2
{
    /// <summary>
    /// Helper that creates a control from element content.
    /// </summary>
    public interface IParentCreateControlHelper
    {
	    /// <summary>
	    /// Creates the control.
	    /// </summary>
	    /// <param name="elementContent">Content under element.</param>
	    /// <param name="originalProperties">The original properties.</param>
	    /// <returns></returns>
	    Control createCreate(string elementContent, IDictionary originalProperties);
    }

}
