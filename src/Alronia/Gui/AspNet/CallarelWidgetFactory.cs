/*
 * Widget factory that maps a type name to a new control: editableimage gives an EditableImage with
 * the StandardEditableImage skin, and ratingcontrol gives a RatingControl.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Container;

using Alronia;

namespace Alronia.Gui.AspNet
{
	//----------------------------------------------------------------------------
	internal class CallarelWidgetFactory : IWidgetFactory
	{
		public object createWidget(string typeName, string optionInfo, IBizObj context)
		{
			Control ctrl = null;

			// Lowercasing first makes the case-sensitive comparisons below match any casing; an
			// unknown name returns null.
			typeName = typeName.ToLower();

			if (string.Compare(typeName, "editableimage", false) == 0)
			{
				EditableImage editableImage = new EditableImage();
				editableImage.SkinID = "StandardEditableImage";
				ctrl = editableImage;
			}
			else if (string.Compare(typeName, "ratingcontrol", false) == 0)
			{
				ctrl = new RatingControl();
			}
			
			return ctrl;
		}
	}
}
