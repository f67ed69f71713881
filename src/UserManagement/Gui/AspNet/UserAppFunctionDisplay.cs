/*
 * Shows a user's group memberships as one checkbox per company group and writes the checked set
 * back into the user. Each checkbox is found by the ID "cb1" plus the group id with its hyphens
 * removed, so processCompanyUserGroups, displayBizObj and updateBizObj all depend on that same
 * naming.
 */
using System;
using System.Web.UI.WebControls;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.Security;
using Alronia.Gui.AspNet.Ajax;

namespace UserManagement.Gui.AspNet
{
    public class UserAppFunctionDisplay : PelvotoBizObjDisplay
    {
        protected IBizObjList m_companyUserGroups;
        protected IBizObj m_user;

        public UserAppFunctionDisplay()
            : base()
        {
        }

        public UserAppFunctionDisplay(ActiveWidget widget)
            : base(widget)
        {
        }

        /// <summary>
        /// Unticks every company group's checkbox first, then ticks the groups in the user's
        /// "groups" list, so a group from an earlier display doesn't stay ticked. Groups without a
        /// matching checkbox are skipped.
        /// </summary>
        private void setupUserAppFunctionDisplay()
        {
            if (m_companyUserGroups != null)
            {
                foreach (IBizObj userGroup in m_companyUserGroups)
                {
                    // For example, a group id of "12-ab" gives the control ID "cb112ab".
                    CheckBox cb = (CheckBox)FindControl("cb1" + userGroup["id"].ToString().Replace("-", ""));
                    if (cb != null)
                        cb.Checked = false;
                }
            }
            if (m_user != null)
            {
                IBizObjList groups = (IBizObjList)m_user["groups"];
                foreach (IBizObj group in groups)
                {
                    CheckBox cb = (CheckBox)FindControl("cb1" + group["id"].ToString().Replace("-", ""));
                    if (cb != null)
                        cb.Checked = true;
                }
            }
        }

        public void processCompanyUserGroups(HtmlBlockInfo info)
        {
            if (m_companyUserGroups != null)
            {
                foreach (IBizObj userGroup in m_companyUserGroups)
                {
                    string idstr = userGroup["id"].ToString().Replace("-", "");
                    // generateBlock receives the hyphen-free id before the checkbox is looked up,
                    // and a found checkbox is labelled with the group's name.
                    info.generateBlock(idstr);
                    CheckBox cb = (CheckBox)FindControl("cb1" + idstr);
                    if (cb != null)
                        cb.Text = (string)userGroup["name"];
                }
            }
        }
        public override void displayBizObj(IBizObj user)
        {
            if (user != null)
            {
                m_user = user;
                setupUserAppFunctionDisplay();
            }
        }
        public override void updateBizObj(IBizObj user)
        {
            if (user != null)
            {
                IBizObjList groups = (IBizObjList)user["groups"];
                // Rebuilds the user's groups from the checkboxes: the list is emptied, then a copy
                // of each checked company group is inserted, so unchecked groups drop out.
                groups.Clear();
                foreach (IBizObj userGroup in m_companyUserGroups)
                {
                    CheckBox cb = (CheckBox)FindControl("cb1" + userGroup["id"].ToString().Replace("-", ""));
                    if (cb != null && cb.Checked)
                        groups.insertNewMakeCopy(userGroup);
                }
                m_user = user;
            }
        }
    }
}
