using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Swaf.Gui.AspNet2;
using Swaf.BizObj;
using Swaf.Gui;
using System.Collections;
using Alronia.Gui.AspNet.Ajax;

namespace Categories.Gui.AspNet {
  public class BizObjPropertyValuesDisplay : Alronia.Gui.AspNet.Ajax.ComplexBizObjListDisplay, IParentCreateControlHelper
  {
    protected ICategoryPropertyType m_propType = null;

    public BizObjPropertyValuesDisplay() { }
    public BizObjPropertyValuesDisplay(ActiveWidget widget)
      : base(widget)
    { }

    /// <summary>
    /// This method will use the factory name to create a new Swaf Widget
    /// then set all local properties on it and create the instance.
    /// </summary>
	protected Control createPropertyValueWidget(IDictionary originalProperties) {
		Control control = null;
		if (CatPropType != null) {
			//get rid of text content
			originalProperties.Clear();
			string options = (string)CurrentBizObj.get("propertyOptions");

			string widgetName = CatPropType.EditWidgetName;
			// Privilege levels ReadOnly and below, or a value flagged isReadOnly, get the type's
			// read-only widget instead of the edit widget.
			if ((int)EditPrivilege <= (int)Swaf.Security.Privileges.ReadOnly || Swaf.Cmn.IsTrue(CurrentBizObj.get("isReadOnly")))
				widgetName = CatPropType.ReadOnlyWidgetName;

			IWidgetFactory widgetFact = m_app.factories["WidgetFactories"].createFromNickName(widgetName) as IWidgetFactory;
			control =
				widgetFact.createWidget(widgetName,
										options,
										base.CurrentBizObj) as Control;

			if (control != null) {
				control.ID = "propertyValue";
				// The factory name is matched case-insensitively, so "Article" also gets the link
				// text and target.
				if (String.Compare(CatPropType.FactoryName, "article", true) == 0) {
					originalProperties["text"] = "$displayName$";
					originalProperties["navigateurl"] = "$CmpSetting(sitePath)$/$BaseArticleLocation$/$propertyValue$.aspx";
				}
			}
		}
		return control;
	}

	protected override void processBizObj(HtmlBlockInfo info, IBizObjCursor bizObjCursor, bool resetChildListCount) {
		base.processBizObj(info, bizObjCursor, resetChildListCount);
		// Reset the property type
		m_propType = null;
	}
	
	/// <summary>
	/// CatPropType is a convenience wrapper for the propertyType property of
	/// the current BizObj.  It just gets the factory from the app and returns
	/// the property
	/// </summary>
	protected ICategoryPropertyType CatPropType {
		get {
			// Resolved lazily and at most once per BizObj. It stays null when there is no current
			// BizObj or no string "propertyType".
			if (m_propType == null && CurrentBizObj != null) {
				string propTypeStr = CurrentBizObj.get("propertyType") as string;
				if (propTypeStr != null) m_propType = m_app.factories["CategoryPropertyTypes"].createFromNickName(propTypeStr) as ICategoryPropertyType;
			}
			return m_propType;
		}
	}

    #region IParentCreateControlHelper Members
    /// <summary>
    /// Swaf Widgets produce a *lot* of raw html... I don't want to have to try to
    /// parse html if I can help it!  If my elements unwrapped content is going
    /// to contain the declaration of a new Swaf Widget, then let the 
    /// createPropertyValueWidget() handle creating it.  Otherwise process
    /// normally
    /// </summary>
    public Control createCreate(string elementContent, System.Collections.IDictionary originalProperties) {
      Control ret = null;
      // Only content declaring a CategoryPropertyControl is replaced. A null return leaves the
      // element to normal processing.
      if (elementContent.IndexOf("<swf:CategoryPropertyControl") != -1)
        ret = createPropertyValueWidget(originalProperties);
      return ret;
    }

    public bool LabelIsUsedInWidget {
      get {
        bool ret = false;
        // With no resolvable property type the label is treated as not used by the widget.
        if (CatPropType != null)
          ret = CatPropType.LabelIsUsedInWidget;
        return ret;
      }
    }

    #endregion
  }
}
