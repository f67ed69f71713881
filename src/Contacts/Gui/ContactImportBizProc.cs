/*
 * Sets up a GUI business process for contact imports, keeping one in-progress "ContactImport"
 * object and sending it to the "startContactImport" rule. Before the update rule is called, the
 * chosen file and contact type are copied from the process state onto that object.
 */
using System.Collections.Generic;

using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Gui;

using Alronia;
using Swaf.Security;
using Swaf.Config;
using Swaf.Container;

namespace Contacts.Gui
{
    public class ContactImportBizProc : BaseBusinessProcess
    {
        public ContactImportBizProc(ActiveBizProc activeBP)
            : base(activeBP)
        {
            // Creates the in-progress object only once, so that input already held in State
            // survives when the process is rebuilt.
            if (State.InProgressAddBizObj == null)
                State.InProgressAddBizObj = createNewBizObj();
        }

		#region Setup Register rule names

		protected override void setupRuleNames()
		{
			m_updateBizObjRule = "startContactImport";
		}

		protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
		{
			// A missing "file" or "type" entry is passed on as null, because `as` gives null
			// rather than throwing.
			IBizObj file = m_procState.get("file") as IBizObj;
			bizObj.put("file", file);

			IBizObj type = m_procState.get("type") as IBizObj;
			bizObj.put("contactType", type);

			return base.getUpdateBizRuleParameters(bizObj);
		}

		protected override bool shouldUpdateBizObj(List<IBizObjDisplay> detailDisplays)
		{
			// Returns true regardless of the detail displays, so the import rule is always called.
			return true;
		}
		#endregion

		public override Privileges CurrentEditPrivilege { get { return Privileges.Edit; } }

		protected override string BizObjTypeName
		{
			get { return "ContactImport"; }
		}
    }
}
