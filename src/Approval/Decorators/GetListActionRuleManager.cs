/*
 * Approval decorator for list rules that merges pending approval data into the list the rule
 * returned. After the rule succeeds, the post hook uses checkForCompanyApproval to confirm there
 * is a company approval record. It then loads approval data for the list's object type and the
 * company id from the rule's inputs, and swaps or appends entries in place. The decorator's Name
 * comes from the approval configuration's getListRuleName field.
 */
using System;
using System.Collections.Generic;
using System.Web.Services.Protocols;

using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Guid = Swaf.BGuid.Guid;

namespace Approval.Decorators
{
    public class GetListActionRuleManager : ApprovalBaseRuleDecorator
    {
        public GetListActionRuleManager(IBizObj ruleInfo, IBizObj approvalInfo)
            : base(ruleInfo, approvalInfo) {
        }

        protected override void executePostRuleExecution(IRunningRule info, ref object ruleReturn, ref Exception ruleException)
        {
            try
            {
                // Nothing is merged when the rule failed or returned null.
                if (ruleReturn != null && ruleException == null)
                {
                    IApplication app = null;
                    Guid companyId = null;
                    object[] inputs = info.inputParams;
                    // The company id comes from the third input only when it is a Guid. Otherwise
                    // it stays null and the merge below is skipped.
                    if (inputs != null && inputs.Length > 2)
                        if (inputs[2] is Guid)
                        {
                            app = inputs[0] as IApplication;
                            companyId = inputs[2] as Guid;
                        }

                    // Changes are made to this list object itself, so the caller sees them through
                    // ruleReturn.
                    IBizObjList parentList = ruleReturn as IBizObjList;

                    IResults company = Application.currentApp.ruleMgr.execute("checkForCompanyApproval");
                    if (company.ExceptionInfo == null)
                        if (company.CallResults is IBizObj)
                        {
                            IBizObj ci = company.CallResults as IBizObj;
                            if (ci != null && companyId != null)
                            {
                                if (parentList != null)
                                {
                                    string parentName = parentList.objectType.Name;
                                    company = app.ruleMgr.execute("getApprovalData", parentName, companyId);
                                    if (company.ExceptionInfo == null)
                                        if (company.CallResults is IBizObjList)
                                        {
                                            IBizObjList approvalData = company.CallResults as IBizObjList;
                                            if (approvalData.numElements > 0)
                                            {
                                                // A matched approval entry replaces the rule's entry
                                                // when its override field reads "true" in any case.
                                                // It is then removed from approvalData whether or
                                                // not it replaced anything.
                                                for (int idx = 0; idx < parentList.numElements; idx++)
                                                {
                                                    IBizObj o = approvalData.search("id", parentList[idx].get("id"));
                                                    if (o != null)
                                                    {
                                                        if ("true".Equals(o.get("override").ToString().ToLower()))
                                                            parentList[idx] = o;

                                                        approvalData.Remove(o);
                                                    }
                                                }

                                                // Whatever remains had no match and is appended. For
                                                // example, a returned list [A, B] with approval data
                                                // [A' with override true, C] becomes [A', B, C].
                                                for (int idx = 0; idx < approvalData.numElements; idx++)
                                                    parentList.Add(approvalData[idx]);
                                            }
                                        }
                                }
                            }
                        }
                }
            }
            catch (Exception e)
            {
                // Any failure during the merge reaches the caller as an ApprovalException.
                throw new ApprovalException("error executing GetListActionRuleManager for Approval.Decorator", e);
            }
        }

        protected override bool executePreRuleExecution(IRunningRule info)
        {
            return base.executePreRuleExecution(info);
        }

        /// <summary>
        /// Empty when there is no approval configuration or it lacks getListRuleName. A non-string
        /// value gives null through the as cast.
        /// </summary>
        protected override string RuleName
        {
            get
            {
                string r = "";
                if (m_approval != null)
                    if (m_approval.containsField("getListRuleName"))
                        r = this.m_approval.get("getListRuleName") as string;
                return r;
            }
        }
    }
}
