/*
 * Maps a widget type name to a new ASP.NET web control, using the optional comma-separated option
 * text to fill list items or link details. Matching ignores case because the name is lowercased
 * first, and any name that matches no branch yields a Label.
 */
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
    /// Base implementation of IWidgetFactory for a generic swaf based application.
    /// </summary>
    public class BaseWidgetFactory : IWidgetFactory
    {
        public object createWidget(String typeName, String optionInfo, IBizObj context)
        {
            object widget = null;
            String[] strArry;
            DropDownList ddWidget;           
            
            // Lowercasing here is what lets the case-sensitive comparisons below match, e.g.
            // "CheckBox" becomes "checkbox".
            typeName = typeName.ToLower();
            if (String.Compare(typeName, "textfield", false) == 0)
            {
                widget = new TextBox();
            }
            else if (String.Compare(typeName, "singleselectdropdown", false) == 0)
            {
                ddWidget = new DropDownList();
                if (!Cmn.IsEmpty(optionInfo))
                {
                    // Each comma-separated entry becomes one trimmed list item, so "Red, Green"
                    // gives the items "Red" and "Green".
                    strArry = optionInfo.Split(',');
                    foreach (string s in strArry )
                    {
                        ddWidget.Items.Add(s.Trim());
                    }
                }
                widget = ddWidget;
            }
            else if (String.Compare(typeName, "checkbox", false) == 0)
            {
                widget = new CheckBox();
            }
            else if (String.Compare(typeName, "hyperlink", false) == 0)
            {
                HyperLink link = new HyperLink();
                if (!Cmn.IsEmpty(optionInfo))
                {
                    // Option text is read as "text,url": the first part becomes the link text and
                    // the second the NavigateUrl, and any further parts are ignored.
                    strArry = optionInfo.Split(',');
                    link.Text = strArry[0].Trim();
                    link.NavigateUrl = strArry[1].Trim();
                }                
                widget = link;
            }
            else if (String.Compare(typeName, "readonlyimage", false) == 0)
            {
                widget = new Image();
            }
            else if (String.Compare(typeName, "editableimage", false) == 0)
            {
                widget = new Image();
            }
            // Fallback for names matching no branch, so the caller still gets a control.
            if (widget == null)
                widget = new Label();

            return widget;
        }
    }

}
