/*
 * Decides whether a decorated add, update or delete rule may run by sending the object through the
 * approval rules. executeOriginalRule reads the application, rule context and business object from
 * the running rule's inputs. It uses verifyCompanyApproval and getApprovalState to check that the
 * company has approval turned on, then finds the object's approval configuration in the
 * application's approval manager. It runs getApprovalSet and setupApprovalData for each object
 * involved, returning false when any object's outcome is not true and true otherwise.
 */
using System;
using System.Collections.Generic;

using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Guid = Swaf.BGuid.Guid;

namespace Approval.Decorators
{
    public class ApprovalDecoratorActionHelper
    {
        protected IRunningRule m_ruleInfo;

        public ApprovalDecoratorActionHelper(IRunningRule ruleInfo)
        {
            m_ruleInfo = ruleInfo;
        }

        /// <summary>
        /// Every failure inside, including the parameter and configuration exceptions thrown here,
        /// reaches the caller wrapped in an ApprovalException. It returns true early when the
        /// object is null, the company check finds nothing, approval is off or not Enable, or
        /// parentFieldName is null.
        /// </summary>
        public bool executeOriginalRule(string actionType, string parentFieldName)
        {
            try
            {
                object[] inputs = m_ruleInfo.inputParams;
                // Inputs are positional: index 0 is the application, 1 the rule context and 2 the
                // business object. Fewer than three entries is an error.
                if (inputs != null && inputs.Length > 2)
                {
                    IApplication app = inputs[0] as IApplication;
                    IRuleContext ruleContext = inputs[1] as IRuleContext;
                    IBizObj bizObj = inputs[2] as IBizObj;

                    if (bizObj != null)
                    {
                        //1. Get approval info for this object (User doesn't know about this).
                        //2. get approval set (from the company set). This could be a loop.
                        //3. Create a new approval record passing the decorator name as the rule (This will execute the decorate for the Add operation).
                        //   In this case the decorator needits to ignore the real Add operation. this exeption will be in the Decorator.Add method only.
                        //   Return false to ignore the actual RULE(Add, Update or Delete).
                        //4. Process return set and build the return info needed.


                        //if company exists and is valid for operations:
                        IBizObj oCompany = verifyCompanyApproval();
                        // hasApproval is compared as text and case matters, so only a value whose
                        // string form is exactly "True" enables the checks.
                        if (oCompany != null)
                            if ("True".Equals(oCompany.get("hasApproval").ToString())
                                && getApprovalState(oCompany) == CompanyApprovalState.Enable)
                            {
                                if (parentFieldName != null)
                                {
                                    Guid fieldId = null;

                                    IBizObj approvalInfos = null;
                                    IApprovalManager approvalManager = app.appData["sysObjs-Approval"] as IApprovalManager;
                                    if (approvalManager != null)
                                    {
                                        // The first match is the entry whose id is the object's
                                        // type name. If there is none, the object may be the set
                                        // type of an entry, which the loop below finds through the
                                        // set field.
                                        approvalInfos = approvalManager.ApprovalInfos.search("id", bizObj.type.Name);
                                        if (approvalInfos == null)
                                        {
                                            //verify subordinated type
                                            foreach (IBizObj ai in approvalManager.ApprovalInfos)
                                                if (ai != null)
                                                    if (bizObj.type.Name.Equals(ai.get("set")))
                                                    {
                                                        approvalInfos = ai;
                                                        break;
                                                    }
                                        }
                                    }

                                    if (approvalInfos == null)
                                            throw new Exception("Invalid Approval Info configuration.");

                                    // Holds the objects to be checked, keyed by a Guid.
                                    // Dictionary.Add throws on a null or repeated key, and that
                                    // surfaces as an ApprovalException.
                                    Dictionary<Guid, IBizObj> set = new Dictionary<Guid, IBizObj>();
                                    List<bool> overrideSet = new List<bool>();

                                    string type = bizObj.type.Name;
                                    // For a set entry, the approval type becomes the entry's id.
                                    // The master and every subordinate whose parent field isn't
                                    // Guid.Empty are checked, e.g. a master with three
                                    // subordinates, one of them with an empty parent, gives three
                                    // entries.
                                    if (approvalInfos.get("set") != null)
                                    {
                                        type = approvalInfos.get("id").ToString();

                                        IBizObjList subOrdinated = bizObj.get(approvalInfos.get("subs").ToString()) as IBizObjList;
                                        IBizObj masterBiz = bizObj.get(approvalInfos.get("master").ToString()) as IBizObj;

                                        set.Add(masterBiz.get("id") as Guid, masterBiz);
                                        foreach (IBizObj biz in subOrdinated)
                                            if (!biz.get(parentFieldName).Equals(Guid.Empty))
                                                set.Add(biz.get("id") as Guid, biz);
                                    }
                                    else
                                    {
                                        // A plain object is checked alone, keyed by its parent
                                        // field value. Without that field the key is null and
                                        // Dictionary.Add throws.
                                        if (bizObj.containsField(parentFieldName))
                                            fieldId = bizObj.get(parentFieldName) as Guid;
                                        set.Add(fieldId, bizObj);
                                    }

                                    foreach (KeyValuePair<Guid, IBizObj> elem in set)
                                    {
                                        // A lookup with no exception and a null result means
                                        // nothing needs approval for that object, which counts as
                                        // true. An error, or a setupApprovalData call that fails
                                        // or returns a non-bool, counts as false.
                                        IResults results = app.ruleMgr.execute("getApprovalSet", type, elem.Value.get("id") as Guid);
                                        if (results.ExceptionInfo == null)
                                        {
                                            if (results.CallResults == null)
                                            {
                                                overrideSet.Add(true);
                                                continue;
                                            }
                                            
                                            // actionType goes onto the shared rule context before
                                            // setupApprovalData runs. That rule receives the
                                            // decorated rule's name, the whole key/value pair and
                                            // the approval set.
                                            ruleContext.put("actionType", actionType);
                                            results = app.ruleMgr.execute(ruleContext, "setupApprovalData", m_ruleInfo.Info.Name,
                                                                                    elem, results.CallResults as IBizObj);
                                            if (results.ExceptionInfo == null && results.CallResults is bool)
                                            {
                                                overrideSet.Add((bool)results.CallResults);
                                                continue;
                                            }
                                        }
                                        overrideSet.Add(false);
                                    }
                                    // One false is enough: flags [true, false] return false, while
                                    // [true, true] fall through to true.
                                    if (overrideSet.Contains(false)) return false;
                                }
                            }
                    }
                    return true;
                }
                else
                    throw new Exception("required param is null");
            }
            catch (Exception e)
            {
                throw new ApprovalException("error on ApprovalDecoratorActionHelper.", e);
            }
        }
  
        /// <summary>
        /// Null when checkForCompanyApproval reports an exception or returns something other than a
        /// business object.
        /// </summary>
        protected IBizObj verifyCompanyApproval()
        {
            IResults results = Application.currentApp.ruleMgr.execute("checkForCompanyApproval");

            if (results.ExceptionInfo == null && results.CallResults is IBizObj) return results.CallResults as IBizObj;
            return null;
        }

        /// <summary>
        /// Maps approvalState through Convert.ToInt16 to Enable or NotSet. Any other value, or a
        /// null company, gives Disable.
        /// </summary>
        protected CompanyApprovalState getApprovalState(IBizObj company)
        {
            if (company != null)
            {
                if (Convert.ToInt16(company.get("approvalState")) == (int)CompanyApprovalState.Enable)
                    return CompanyApprovalState.Enable;
                else if (Convert.ToInt16(company.get("approvalState")) == (int)CompanyApprovalState.NotSet)
                    return CompanyApprovalState.NotSet;
            }
            return CompanyApprovalState.Disable;
        }
    }
}
