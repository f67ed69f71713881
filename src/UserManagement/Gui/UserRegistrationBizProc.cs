/*
 * Business process for user registration. Without an id in the process state it works on one new
 * registration object, created once and kept as the in-progress add; with an id it loads an
 * existing one through the details rule. Before update, a validation rule runs and any messages it
 * returns are posted to the messenger. After a successful update, the user is sent to one of two
 * completion pages, chosen by whether the registration came from a contact invitation.
 */
using System;
using System.Web;
using System.Collections.Generic;
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BGuid;
using UserManagement;
using Guid = Swaf.BGuid.Guid;

namespace UserManagement.Gui
{
    public class UserRegistrationBizProc : Swaf.Gui.BaseBusinessProcess
    {
        /// <summary>
        /// Rule run by validateBizObj; protected so derived processes can use a different one.
        /// </summary>
        protected string m_validationBizRule = "validateUserRegistration";

        public UserRegistrationBizProc(ActiveBizProc procState) : base(procState) { }
        

        protected override void setupRuleNames() {
            m_updateBizObjRule = "setupUserRegistration";
            m_getBizObjDetailsRule = "getUserRegistration";
        }


        public override Privileges CurrentEditPrivilege {
            get { return Privileges.Edit; }
        }


        protected override string BizObjTypeName {
            get { return "UserRegistration"; }
        }


        protected override void getCurrentBizObj() {
            // The new object is created only if none is in progress, so repeated calls keep the
            // data already entered.
            if (m_procState.get("id") == null) {
                if (State.InProgressAddBizObj == null)
                    State.InProgressAddBizObj = createNewBizObj();
            } else 
                base.getCurrentBizObj();
        }


        public override IBizObj createNewBizObj() {
            IBizObj bizObj = base.createNewBizObj();
            bizObj.put("id", new Guid());
            return bizObj;
        }


        /// <summary>
        /// A string key that fails to parse as a Guid is sent as null; non-string keys pass through
        /// unchanged.
        /// </summary>
        protected override object[] getDetailsBizRuleParameters(object keyValue) {
            object[] args = new object[] { keyValue };
            if (keyValue is string) {
                Guid guid = null;
                args[0] = Guid.TryParse(keyValue.ToString(), out guid) ? guid : null;
            }
            return args;
        }


        protected override void afterUpdateBizObj(IResults rc, IBizObj bizObj, bool refreshOnly, bool fullProcessing) {
            base.afterUpdateBizObj(rc, bizObj, refreshOnly, fullProcessing);
            // Navigation happens only when the update produced no exception.
            if (rc.ExceptionInfo == null) {
                if (Cmn.IsTrue(bizObj.get("isContactInvitationRegistration")))
                    m_procState.BPC.HostView.gotoView(RegistrationCompleteViewName);
                else
                    m_procState.BPC.HostView.gotoView(RegistrationAlmostCompleteViewName);
            }
        }


        // Validate the object. Return true if valid, false if there are validation errors.
        protected override bool validateBizObj(IBizObj obj) {
            IResults rc = App.ruleMgr.execute(m_validationBizRule, obj);
            // Valid only if the rule returned no result at all and no exception; any result, even
            // a non-list one, counts as failure.
            bool result = rc.CallResults == null && rc.ExceptionInfo == null;
            if (rc.CallResults is List<string>) {
                foreach (string str in (List<string>)rc.CallResults)
                    m_procState.BPC.Messenger.add(str, obj);
            }
            return result;
        }


        protected virtual string RegistrationCompleteViewName {
            // Resolves the company's site path setting into the page path.
            get { return App.resMgr.resolve("$CmpSetting(sitePath)$/std/UserRegistrationComplete.aspx"); }
        }

        protected virtual string RegistrationAlmostCompleteViewName {
            get { return App.resMgr.resolve("$CmpSetting(sitePath)$/std/UserRegistrationAlmostDone.aspx"); }
        }


        protected override void setupActions() {
            base.setupActions();
        }
    }
}
