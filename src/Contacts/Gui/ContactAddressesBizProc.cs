/*
 * Business process for Address objects that gives each object it creates a Swaf.BGuid.Guid id at
 * creation. Its edit privilege is fixed at Delete, and it assigns no rule names itself.
 */
using System;
using Swaf;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.Gui;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Call;

namespace Contacts.Gui
{
    class ContactAddressesBizProc : BaseBusinessProcess
    {
        public ContactAddressesBizProc(ActiveBizProc procState)
            : base(procState)
        {
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return Privileges.Delete; }
        }

        protected override string BizObjTypeName
        {
            get { return "Address"; }
        }

        public override IBizObj createNewBizObj()
        {
            IBizObj obj = base.createNewBizObj();
            // The id is put on the object returned by the base class, so every object created here
            // already has an id before any save.
            obj.put("id", new Swaf.BGuid.Guid());
            return obj;
        }

        /// <summary>
        /// Configures which rules should be used for which actions.
        /// </summary>
        protected override void setupRuleNames()
        {

        }
    }

}
