using System.Web;
using System.Web.UI;
using System.Collections;
using Swaf;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.Constraints;

namespace Swaf.Gui
{
    public class ActionParamBizProc : BaseBusinessProcess
    {
        /// <summary>
        /// Session key under which updateBizObj leaves the object for the next time-driven post.
        /// </summary>
        public static string SessionId {
            get {
                return "AjaxPopupActionState";
            }
        }

        public ActionParamBizProc(ActiveBizProc procState) : base(procState)
        {
            // The in-progress object is created only when none exists, so later constructions
            // reuse it.
            string type = State.State.get("bizObjType") as string;
            if (!Cmn.IsEmpty(type) && State.InProgressAddBizObj == null)
                State.InProgressAddBizObj = App.bizObjMgr.create(type);
        }

        public override void updateBizObj()
        {
            //We only get here after a post from one of the time driven ajax forms.
            //or from the form we use to post the pid from the server actions
            object bizobj = m_procState.get("pid");

            // An in-progress add object takes precedence over the posted pid. The base update only
            // runs in that case.
            if (State.InProgressAddBizObj != null) {
                bizobj = State.InProgressAddBizObj; //If we have in progress add obj, use it to update
                base.updateBizObj();
            }

            //We do this to allow the new biz object to go through this loop on its next
            //time driven post.
            ((IDictionary)App.sessionData)[SessionId] = bizobj;
        }
        protected override Privileges CurrentEditPrivilege {
            get {
                //If we are being called we are allowing the user to edit, or we wouldn't have pssed control
                //over to this. qualifier for allowing the specific edit action is in aaction controls
                return Privileges.restricted;
            }
        }

        /// <summary>
        /// Intentionally empty: this process registers no rule names.
        /// </summary>
        protected override void setupRuleNames()
        {
        }
    }
}
