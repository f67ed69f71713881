/*
 * Drives two sign-up wizard steps: one creates a new user and one creates a child community
 * company, each through its own update rule. Both read a shared "info" object from the process
 * state. Its stepCompleted flag lets the rule run only while false and records success, and it is
 * reset to false whenever required fields are empty or the two passwords differ. Validation
 * failures post messages through the process messenger and return null results. The user step can
 * also preload sign-up data from an existing sales order item.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Swaf;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.Gui;

namespace eCom.Gui
{
    public class CreateNewUserWizardBizProc: BaseBusinessProcess
    {
        public CreateNewUserWizardBizProc(ActiveBizProc procState): base(procState)
        {}

        protected override void setupRuleNames()
        {
            m_updateBizObjRule = "processNewUserSignUp";
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return Privileges.Edit; }
        }

        protected IBizObj getRootUserInfo()
        {
            return (null);
        }

        /// <summary>
        /// When the shared info names a sales order item, the item's detail is fetched with the
        /// item id and indexInQuantity. Its userFormData.signup object becomes the current object
        /// and is marked not new. Otherwise, or if the lookup returns nothing, a blank SignUpInfo
        /// is created.
        /// </summary>
        protected override void getCurrentBizObj()
        {
            IBizObj signupInfo = m_procState.get("info", false)
                        as IBizObj;
            if (signupInfo["salesOrderItemId"] != null)
            {
                IBizObj salesOrderItemDetail = App.ruleMgr.execute("getSalesOrderItemDetail", 
                        new object [2] { signupInfo["salesOrderItemId"], 
                        signupInfo["indexInQuantity"] }).CallResults as IBizObj;
                if (salesOrderItemDetail != null)
                {
                    m_currentBizObj = salesOrderItemDetail["userFormData.signup"] as IBizObj;
                    m_currentBizObj.isNew = false;
                }
            }
            if (m_currentBizObj == null)
                m_currentBizObj = App.bizObjMgr.create("SignUpInfo");
        }

        /// <summary>
        /// Arguments for processNewUserSignUp, in order: the sign-up object, the session's firstUrl
        /// entry and the sign-in flag.
        /// </summary>
        protected override Object[] getUpdateBizRuleParameters(IBizObj bizObj)
        {
            return new Object[]
            {
                bizObj,
                App.sessionData["firstUrl"],
                true /* sign user in */
            };
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. rootUserInfo must have userName and
        /// password, then password and password2 must match; either failure sets stepCompleted
        /// false and returns null without calling the rule. A step already completed also returns
        /// null.
        /// </summary>
        public override IResults updateBizObj(IBizObj obj, Boolean callAfterUpdate)
        {
            IResults results = null;
            IBizObj info = m_procState.get("info", false)
                        as IBizObj;
            Debug.Assert(info != null);

            if (requiredFieldMissing(new string [2] { "userName", "password" },
                            obj["rootUserInfo"] as IBizObj))
            {
                if (info != null)
                    info["stepCompleted"] = false;
                return (results);
            }

            if (fieldValueIsMatch(obj["rootUserInfo.password"], obj["rootUserInfo.password2"]) == false)
            {
                if (info != null)
                    info["stepCompleted"] = false;
                return (results);
            }

            if (((bool)info["stepCompleted"]) == false)
            {
                // The product key and any existing sales order item id are copied from the shared
                // info before the rule runs.
                obj["productKey"] = info["product.partId"];
                obj["salesOrderItemId"] = info["salesOrderItemId"];

                // Only the first unit of a multi-quantity order item, index 0, is tied to the
                // process's contactId; later units get no contact id here.
                if ((int)info["indexInQuantity"] == 0)
                    obj["contactInfo.id"] = m_procState.get("contactId");

                results = base.updateBizObj(obj, true);
                // CallResults of any other type yields null, which skips both the order-item
                // creation and the messages below, leaving stepCompleted unchanged.
                SignUpResult signupResult = results.CallResults as SignUpResult;

                // An order item is added only for a brand-new sign-up that had no sales order
                // item, raised no exception and reported Success.
                if (info["salesOrderItemId"] == null && info.isNew == true &&
                    results.ExceptionInfo == null && signupResult != null &&
                    signupResult.EComSignUpResultInfo == eComSignUpResult.Success)
                {
                    // create a new sales order item for the user sign up bp
                    // using the default product, and assign the newly created
                    // order item id to the salesorderitemid property of the
                    // current bizobj
                    IBizObj newOrderItem = App.bizObjMgr.create("eComSalesOrderItem");

                    // Example: with no pid and a CurrentOrderId in session, the item joins that
                    // cart's order; otherwise the pid value is used.
                    if (m_procState.get("pid") == null &&
                        ((IDictionary)App.sessionData)["CurrentOrderId"] != null)
                    {
                        // this is a user that logged in and start sign up process
                        // by placing items in to a new shopping cart
                        newOrderItem["orderId"] = ((IDictionary)App.sessionData)["CurrentOrderId"] as Swaf.BGuid.Guid;
                    }
                    else
                    {
                        // this is an anonymous user
                        newOrderItem["orderId"] = m_procState.get("pid");
                    }

                    newOrderItem["quantity"] = 1;    // 1 user
                    newOrderItem["idx"] = -1;   // let stored procedure decide it
                    newOrderItem["product"] = info["product"];
                    // Calls replaceItem on the description with the key newUser and the text "New
                    // User " plus the user name, e.g. "New User jsmith".
                    newOrderItem.get("description.replaceItem", new object[] { "newUser",
                        string.Format("New User {0}", obj["rootUserInfo.userName"]) });

                    // results is overwritten with the order-item rule's results, so the caller
                    // receives those instead of the sign-up results.
                    results = App.ruleMgr.execute("updateSalesOrderItem", 
                                    newOrderItem);

                    if (results != null && results.ExceptionInfo == null)
                        info["stepCompleted"] = true;   // one step completed
                }
                // A failed sign-up leaves stepCompleted untouched and shows a message; a successful
                // sign-up marks the step completed.
                if (signupResult != null && signupResult.EComSignUpResultInfo != eComSignUpResult.Success)
                {
                    // InvalidNewUserAccount maps to the user-id-taken message; any other
                    // non-success result gets the general failure message.
                    if (signupResult.EComSignUpResultInfo == eComSignUpResult.InvalidNewUserAccount)
                        displayMessage("Error-UserIdAlreadyTaken");
                    else
                        displayMessage("Error-UserSignupGeneralFailure");
                }
                else if (signupResult != null)
                {
                    info["stepCompleted"] = true;    // one step completed
                }
            }
            return (results);
        }

        /// <summary>
        /// Checks fields in array order and stops at the first empty one, so with userName and
        /// password both empty only one Error-RequiredFieldMissing message is added.
        /// </summary>
        protected bool requiredFieldMissing(string [] fields, IBizObj obj)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                if ((Cmn.IsEmpty(obj[fields[i]])))
                {
                    m_procState.BPC.Messenger.add("Error-RequiredFieldMissing");                    
                    return (true);
                }
            }
            return (false);
        }

        protected bool fieldValueIsMatch(Object value1, Object value2)
        {
            // Compares the ToString forms with case-sensitive string.Compare, so "Secret" and
            // "secret" do not match and post Error-PasswordMisMatch.
            if (string.Compare(value1.ToString(), value2.ToString()) != 0)
            {
                m_procState.BPC.Messenger.add("Error-PasswordMisMatch");
                return (false);
            }
            return (true);
        }
    }

    public class CreateNewCommunityCompanyWizardBizProc: BaseBusinessProcess
    {
        public CreateNewCommunityCompanyWizardBizProc(ActiveBizProc procState): base(procState)
        {
            // An existing in-progress SignUpInfo in the process state is kept rather than
            // replaced.
            if (State.InProgressAddBizObj == null)
                State.InProgressAddBizObj = App.bizObjMgr.create("SignUpInfo");
        }

        protected override void setupRuleNames()
        {
            m_updateBizObjRule = "processNewChildCompanySignUp";
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return Privileges.Edit; }
        }

        /// <summary>
        /// Same guard order as the user step, but the required fields are companyInfo name and
        /// shortName. The rule runs only if stepCompleted is false and company name, short name,
        /// root user name and password are all non-empty.
        /// </summary>
        public override IResults updateBizObj(IBizObj obj, Boolean callAfterUpdate)
        {
            IResults results = null;

            IBizObj info = m_procState.get("info", false)
                        as IBizObj;

            Debug.Assert(info != null);

            if (requiredFieldMissing(new string [2] { "name", "shortName" }, obj["companyInfo"] as IBizObj))
            {
                if (info != null)
                    info["stepCompleted"] = false;
                return (results);
            }

            if (fieldValueIsMatch(obj["rootUserInfo.password"], obj["rootUserInfo.password2"]) == false)
            {
                if (info != null)
                    info["stepCompleted"] = false;
                return (results);
            }

            if ((bool)info["stepCompleted"] == false && 
                Cmn.IsEmpty(obj["companyInfo.name"]) == false &&
                Cmn.IsEmpty(obj["companyInfo.shortName"]) == false &&
                Cmn.IsEmpty(obj["rootUserInfo.userName"]) == false &&
                Cmn.IsEmpty(obj["rootUserInfo.password"]) == false)
            {
                // The combined part id takes priority and product.partId is the fallback, e.g.
                // with no combined id and partId P1 the key sent is P1.
                String productKey = (String)info["orderItemCombinedPartId"];
                if (Cmn.IsEmpty(productKey))
                    productKey = (String)info["product.partId"];

                obj["productKey"] = productKey;
                obj["salesOrderItemId"] = info["salesOrderItemId"];

                results = base.updateBizObj(obj, true);
                SignUpResult signupResult = results.CallResults as SignUpResult;

                // Success only sets stepCompleted; no order item is created here. InvalidShortName
                // maps to the short-name-taken message.
                if (results != null && signupResult != null)
                {
                    if (signupResult.EComSignUpResultInfo == eComSignUpResult.Success)
                        info["stepCompleted"] = true;
                    else if (signupResult.EComSignUpResultInfo == eComSignUpResult.InvalidShortName)
                        displayMessage("Error-CompanyShortNameAlreadyTaken");
                    else
                        displayMessage("Error-CommunityCompanyCreationGeneralFailure");
                }
            }
            return (results);
        }

        protected bool requiredFieldMissing(string [] fields, IBizObj obj)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                if ((Cmn.IsEmpty(obj[fields[i]])))
                {
                    m_procState.BPC.Messenger.add("Error-RequiredFieldMissing");                    
                    return (true);
                }
            }
            return (false);
        }

        protected bool fieldValueIsMatch(Object value1, Object value2)
        {
            if (string.Compare(value1.ToString(), value2.ToString()) != 0)
            {
                m_procState.BPC.Messenger.add("Error-PasswordMisMatch");
                return (false);
            }
            return (true);
        }
    }
}
