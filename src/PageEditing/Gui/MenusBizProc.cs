/*
 * Edits a page's menu definitions: each new entry gets a numbered id and name plus the tag and
 * attributes of a hidden server-side Menu control using the process's skin. Editing needs the
 * ManageCompanyConfiguration privilege.
 */
using System.Text;
using System.Web.UI;

using Swaf;
using Articles;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.Gui;
using Swaf.BGuid;
using Swaf.Container;

namespace PageEditing.Gui
{
	public class MenusBizProc : BaseBusinessProcess
	{
		protected override void setupRuleNames()
		{
		}

		public MenusBizProc(ActiveBizProc procState) : base(procState)
		{
		}

		public override IBizObj createNewBizObj()
		{
			IBizObj retObj = base.createNewBizObj ();
			// The number is the current count, so with 3 menus the new one gets id 3 and name
			// NewMenu3.
			int newNum = this.SourceBizObjs.numElements;
			retObj.put("id", newNum);
			retObj.put("name", new StringBuilder(10).Append("NewMenu").Append(newNum).ToString());

			retObj.put("tagName", "saj:Menu");
			FlexiMap unknownAttributes = (FlexiMap) retObj["unknownAttributes"];
			unknownAttributes["runat"] = "server";
			unknownAttributes["visible"] = "false";
			unknownAttributes["SkinID"] = m_procState["skinName"];
			return retObj;
		}

		public override Privileges CurrentEditPrivilege
		{
			get
			{
				return this.CurrentPrincipal.getPrivilege("AppFunctions.ManageCompanyConfiguration");
			}
		}
	}
}
