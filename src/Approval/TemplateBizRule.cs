using System;
using System.Linq;
using Alronia;
using Swaf;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Call;

namespace Approval
{
    /// <summary>
    /// Template Biz Rule to generaate templates to represent 
    /// various states of approval of the BizObj in a user friendly way.
    /// </summary>
    public class TemplateBizRule : BaseBizRules
    {
        /// <summary>
        /// Picks a display template by approval state: 0 is pending, 1 approved, 2 denied. Returns
        /// an empty string when there is no object, the ids do not match, or the state is unknown.
        /// </summary>
        public string getApprovalTemplate(IApplication app, IRuleContext context, IBizObj bizObj)
        {
           
            try
            {
                string approvalDisplay = "";

                if (bizObj != null)
                {
                    // Make sure the Approval Set's selected data id is the same as this bizObj's id
                    string rawBizObj = bizObj.get("rawbizObj").ToString();
                    // The selected data id must appear as an id attribute in the raw XML, so this
                    // approval belongs to this object.
                    if( rawBizObj.Contains(string.Format("id=\"{0}\"",bizObj.get("selectedObjectDataId").ToString())))
                    {
                        string state = bizObj.get("state").ToString();
                        if ("0".Equals(state))
                            // Pending            
                            return "Approval.Gui.AspNet.BasicApprovalDisplay";
                        else if ("1".Equals(state))
                            // Approved
                            return "Approval.Gui.AspNet.ApprovalStateDisplay";
                        else if ("2".Equals(state))
                            // Disapproved
                            return "Approval.Gui.AspNet.ApprovalDeniedDisplay";
                    }
                }
                return approvalDisplay;

            }
            catch (Exception ex)
            {
                // Any failure, including a missing field, is wrapped in ApprovalException.
                throw new ApprovalException("error executin getApprovalTemplate.", ex);
            }
        }

        /// <summary>
        /// With no object, the set display is shown. Otherwise the approvers are loaded onto the
        /// object for the list display.
        /// </summary>
        public string getApprovalSetTemplate(IApplication app, IRuleContext context, IBizObj bizObj)
        {
            //  No Biz Obj;
            if (bizObj == null)
                return "Approval.Gui.AspNet.ApprovalSetDisplay";

            // Retrieve an biz obj list of approvers for the selected bizobj
            IResults rs =  app.ruleMgr.execute("getApprovers", bizObj);
            bizObj.put("approvers", rs.CallResults as IBizObjList);
            return "Approval.Gui.AspNet.ApproverListDisplay";
        }
    }
}
