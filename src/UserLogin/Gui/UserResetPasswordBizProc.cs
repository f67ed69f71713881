/*
 * A business process for password reset requests that loads them through getResetPasswordRequest
 * and saves them through updateResetPasswordRequest. When the process state has no id, it keeps a
 * single new request with a fresh Guid as the in-progress add object. String ids are parsed into
 * Guids before the details rule runs. Saving is enabled, and the edit privilege is None, only for
 * a logged-in user; anonymous users get the Delete privilege.
 */
using System;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using Swaf.BGuid;
using System.Web;
using Guid = Swaf.BGuid.Guid;

namespace UserLogin.Gui
{
    public class UserResetPasswordBizProc : BaseBusinessProcess
    {
        public UserResetPasswordBizProc(ActiveBizProc procState)
            : base(procState)
        {

        }

        protected override void setupRuleNames()
        {
            m_updateBizObjRule = "updateResetPasswordRequest";
            m_getBizObjDetailsRule = "getResetPasswordRequest";
        }

        protected override string BizObjTypeName
        {
            get { return "UserPasswordResetRequest"; }
        }

        protected override void getCurrentBizObj()
        {
            if (m_procState.get("id") == null)
            {
                // The new request is created once and is reused on later calls until the
                // in-progress object is cleared.
                if (State.InProgressAddBizObj == null)
                    State.InProgressAddBizObj = createNewBizObj();
            }
            else
                base.getCurrentBizObj();
        }

        public override IBizObj createNewBizObj()
        {
            IBizObj bizObj = base.createNewBizObj();

            bizObj.put("id", new Guid());

            return bizObj;
        }

        protected override object[] getDetailsBizRuleParameters(object keyValue)
        {
            object[] parms = new object[1] { keyValue };

            if (keyValue is String)
            {
                Guid id = null;

                // A string that cannot be parsed becomes a null parameter instead of raising an
                // exception.
                parms[0] = Guid.TryParse((string)keyValue, out id) ? id : null;
            }

            return parms;
        }

        public override void updateActionState()
        {
            base.updateActionState();

            ((GenericAction)Actions["UpdateBizObj"]).Availability = UserLoggedIn ? ActionAvailability.enabled :
                ActionAvailability.disabled;
        }

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                return UserLoggedIn ? Privileges.None : Privileges.Delete;
            }
        }

        public bool UserLoggedIn
        {
            get
            {
                return (bool)CurrentUser.get("authenticated");
            }
        }
    }
}
