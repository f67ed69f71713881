/*
 * Popup that asks whether a business object held in session is saved as new or overwrites the
 * existing one, and under what name and company-level flag. setupForAction must run first: it
 * builds session keys from the parent process Id, loads the object, and fills the name and
 * checkbox controls from it. getActionParam then copies the radio choice, name and flag back into
 * that same object, adds the session group name, and returns it as the action parameter.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Gui.AspNet2;

using Alronia;
using Alronia.Gui;
using Alronia.Gui.AspNet;

namespace FilterSort.Gui.AspNet
{
	//----------------------------------------------
	public class ConfirmSaveOverwritePopup : Swaf.Gui.AspNet2.UserControl, IActionParamDisplay
	{
		protected IBizObj m_currentBizObj;
		protected string m_sessionId;

		protected string m_sessionGroupName;
		//-------------------------------------------------------------------------
		public void setupForAction(IAction action)
		{
            if (action.ParentProcess != null)
            {
                // Example: a parent process Id of filters gives the session keys filters-Data and
                // filters-GroupName.
                m_sessionId = string.Format("{0}-Data", action.ParentProcess.Id);
                m_sessionGroupName = string.Format("{0}-GroupName", action.ParentProcess.Id);
                m_currentBizObj = (IBizObj)Application.currentApp.sessionData[m_sessionId];
            }
			// Runs even without a parent process; createControls fills the fields only when a
			// business object is set.
			createControls();
		}

		//-------------------------------------------------------------------------
		public object getActionParam()
		{
            if (m_currentBizObj != null)
            {
                RadioButtonList saveOption = (RadioButtonList)
                    this.FindControl("saveOption");

                TextBox name = (TextBox)
                    this.FindControl("name");

                CheckBox isCompanyLevel = (CheckBox)
                    this.FindControl("isCompanyLevel");


                // saveNew defaults to true. The first selected item decides, and only the value
                // "true" means saving as new.
                bool saveNew = true;
                foreach (ListItem item in saveOption.Items )
                {
                    if ( item.Selected )
                    {
                        saveNew = (item.Value == "true");
                        break;
                    }
                }

                m_currentBizObj.isNew = saveNew;

                m_currentBizObj["name"] = name.Text;
                m_currentBizObj["isCompanyLevel"] = isCompanyLevel.Checked;
                m_currentBizObj["groupName"] = (string)Application.currentApp.sessionData[m_sessionGroupName];
            }

			// Returns null when no object was loaded from session.
			return m_currentBizObj;
		}

        //-------------------------------------------------------------------------
        protected override bool createControls()
        {
            bool rslt = base.createControls();
            if (m_currentBizObj != null)
            {
                TextBox name = (TextBox)this.FindControl("name");
                name.Text = (string)m_currentBizObj["name"];

                CheckBox isCompanyLevel = (CheckBox)this.FindControl("isCompanyLevel");
                isCompanyLevel.Checked = (bool)m_currentBizObj["isCompanyLevel"];
            }

            return rslt;
        }	
	}
}
