using System;
using System.Collections.Generic;
using Swaf;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.Gui;
using Swaf.Security;
using Alronia;

namespace eComPayment.Gui
{
    /// <summary>
    /// The business process class that is used by the Payment Processing module's sales
    /// order checkout wizard.
    /// </summary>
    public class SalesOrderPaymentWizardBizProc : BaseBusinessProcess, IPaymentProcessingBizProc
    {
        /// <summary>
        /// Constructor.
        /// <param name="procState">The alias containing the context (current business object, etc.)
        /// for this business process class.</param>
        /// </summary>
        public SalesOrderPaymentWizardBizProc(ActiveBizProc procState)
            : base(procState)
        {
        }

        /// <summary>
        /// Setup the business rules used by the business process class, if required.
        /// </summary>
        protected override void setupRuleNames()
        {
            // Payment options are listed per user. Saving stores the chosen payment term on the
            // sales order.
            m_getBizObjListRule = "getUserPaymentProcessorOptions";
            m_updateBizObjRule = "updateSalesOrderPaymentTermInfo";
        }

        /// <summary>
        /// Overrides the BaseBusinessProcess definition of the same method to allow us
        /// to insert the sales order information into the bizRule call.
        /// </summary>
        /// <param name="parentId">The ID of the currently selected parent object.</param>
        /// <param name="filterSort">Filter/sort object to apply to the operation, if any.  May be null.</param>
        /// <returns>The array of parameters to be supplied to the bizRule call.</returns>
        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            // The list rule gets the current user and the order, not the parent id or filter.
            return new object[] { CurrentUser["id"], m_procState["orderInfo"] };
        }

        /// <summary>
        /// Overrides the BaseBusinessProcess definition so that we don't perform the Get operation
        /// if we had a problem with validation when trying to store this checkout step's information.
        /// </summary>
        /// <param name="parentBizObjId">The ID of the currently selected parent object. May be null.</param>
        /// <returns>False if the Get should not be performed, true otherwise.</returns>
        protected override bool shouldCallGetBizObjListRule(object parentBizObjId)
        {
            // Skips reloading after a failed validation, so the entered values and error messages
            // stay on screen.
            return !m_hadValidationErrors;
        }

        /// <summary>
        /// Get the current edit privilege required by this business process.
        /// </summary>
        public override Privileges CurrentEditPrivilege
        {
            get { return Privileges.Edit; }
        }

        /// <summary>
        /// Overrides the BaseBusinessProcess definition so that we can use a new session key
        /// as the current object's key.
        /// </summary>
        /// <returns>The ID of the currently selected view's main object, null if none set.</returns>
        protected override object getCurrentBizObjId()
        {
            // A payment chosen earlier in this session takes precedence over the base selection.
            object currentBizObjId = App.sessionData["CurrentCheckoutPayment"];
            if (currentBizObjId == null)
                currentBizObjId = base.getCurrentBizObjId();
            return currentBizObjId;
        }

        /// <summary>
        /// Overrides the BaseBusinessProcess definition so that we always make this call
        /// (even if there are no children).
        /// </summary>
        /// <param name="detailDisplays">The list of detail ("child") displays.</param>
        /// <returns>True if the detail views should be updated, false otherwise.</returns>
        protected override bool shouldUpdateBizObj(List<IBizObjDisplay> detailDisplays)
        {
            // Always true, so the save runs even without child displays.
            return true;
        }

        /// <summary>
        /// Overrides the BaseBusinessProcess definition so that we can handle external processing.
        /// </summary>
        /// <param name="obj">The business object to update.</param>
        /// <param name="callAfterUpdate">True if we should call the afterUpdateBizObject method, false otherwise.</param>
        public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate)
        {
            // In the checkout view, a selected payment marks the step complete and saves. If the
            // save answer carries a redirect URL, the response is kept in session and the view
            // goes to the external provider. Outside checkout, the object is validated, saved, and
            // the step is completed only on a successful payment.
            IResults results = null;
            IBizObj info = m_procState["info"] as IBizObj;
            bool inCheckoutView = Cmn.IsTrue(m_procState["inCheckoutView"]);
            if (inCheckoutView)
            {
                bool selected = m_currentBizObj != null;
                // handle the case where this is called from the payment options page
                if (info != null)
                {
                    if (selected)
                    {
                        // A step completion already made in this request is not saved or
                        // redirected again.
                        if (!info.isDirty("stepCompleted"))
                        {
                            info["stepCompleted"] = true;
                            results = base.updateBizObj(obj, true);     // we need to call our Save bizrule
                            IBizObj responseInfo = results.CallResults as IBizObj;
                            if (responseInfo != null && !Cmn.IsEmpty(responseInfo["redirectUrl"]))
                            {
                                String redirectUrl = responseInfo["redirectUrl"] as String;
                                // Kept for completeExternalPaymentProcessing, which reads it back
                                // after the provider returns.
                                App.sessionData["paymentInfo"] = responseInfo;
                                m_procState.BPC.HostView.gotoView(redirectUrl);
                            }
                        }
                    }
                    else
                        info["stepCompleted"] = false;
                }
            }
            else
            {
                List<ValidationError> errors = obj.validate();
                if (errors == null || errors.Count == 0)
                {
                    results = base.updateBizObj(obj, true);
                    IBizObj resultObj = results.CallResults as IBizObj;
                    // If we had no exceptions and payment was made, indicate the step is completed.
                    if (results.ExceptionInfo == null && resultObj != null && Cmn.IsTrue(resultObj["paymentSuccessful"]))
                    {
                        if (info != null)
                            info["stepCompleted"] = true;
                    }
                    else
                    {
                        if (info != null)
                            info["stepCompleted"] = false;
                        if (resultObj != null)
                        {
                            if (!Cmn.IsEmpty(resultObj["errorMessageId"]))
                                m_procState.BPC.Messenger.add((String)resultObj["errorMessageId"], resultObj);
                            else
                                m_procState.BPC.Messenger.add("Error-GeneralPaymentFailure", resultObj);
                        }
                    }
                }
                else
                {
                    m_hadValidationErrors = true;
                    foreach (ValidationError error in errors)
                        m_procState.BPC.Messenger.add("Error-InvalidParameter", error);
                }
            }
            return results;
        }
        
        /// <summary>
        ///  Overrides the BaseBusinessProcess definition of the same method to allow us to insert the 
        ///  sales order information into the bizRule call.
        /// </summary>
        /// <param name="bizObj">The business object being updated.</param>
        /// <returns>The array of parameters to be supplied to the bizRule call.</returns>
        protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
        {
            IBizObj orderInfo = m_procState["orderInfo"] as IBizObj;
            // The third parameter tells the update rule whether this call comes from the checkout
            // view.
            return new Object[] { orderInfo, bizObj,
                Cmn.IsTrue( m_procState["inCheckoutView"]) };
        }

        /// <summary>
        /// Show the current main business object's detail view.
        /// </summary>
        public void setupOrderPaymentType()
        {
            // Pulls the displayed values first, so the selected payment's id is recorded in
            // session.
            showData( ForceLevel.mustShowForceDataRetrieval );
            if (CurrentBizObj != null)
            {
                object id = CurrentBizObj["id"];
                App.sessionData["CurrentCheckoutPayment"] = id;
            }
        }

        protected override void getBizObjList()
        {
            base.getBizObjList();
            // Turn off the detail view if there are no entries -- note that we have to
            // do this here because it is solely dependent on data showing up in the main view.
            setChildTypeVisibility( BizProcWidgetType.disp,
                m_bizobjs != null && m_bizobjs.numElements != 0 );
        }

        /// <summary>
        /// Setup the action to default to setting up the order's payment type.
        /// </summary>
        protected override void setupActions()
        {
            base.setupActions();
            Actions.addAction(new GenericAction(
                /* id */        "SetupPaymentType",
                /* defaultId */ true,
                /* trigger */   new ActionTrigger(setupOrderPaymentType),
                /* dependent */ this));
        }

        /// <summary>
        /// True once the order was sent to the external provider: updateBizObj keeps the answer
        /// that sent it there in session.
        /// </summary>
        public bool isOrderUsingPayment
        {
            get { return App.sessionData["paymentInfo"] != null; }
        }

        /// <summary>
        /// Checks the provider's outcome on return from it, as completeExternalPaymentProcessing.
        /// </summary>
        public PaymentProcessResults validatePaymentProcessing()
        {
            return completeExternalPaymentProcessing();
        }

        /// <summary>
        /// Complete the external payment process by finishing any tasks still remaining.
        /// </summary>
        /// <returns>The outcome of the payment processing.</returns>
        public PaymentProcessResults completeExternalPaymentProcessing()
        {
            PaymentProcessResults result = PaymentProcessResults.paymentFailure;
            // check for cancel info
            object cancel = m_procState["Cancel"];
            // A "Cancel" value of "true" in any letter case means the user cancelled at the
            // provider. In that case, no completion rule runs and the step state is left
            // unchanged.
            if (cancel != null && String.Compare("true", cancel.ToString(), true) == 0)
                result = PaymentProcessResults.paymentCanceled;
            else
            {
                IBizObj paymentInfo = App.sessionData["paymentInfo"] as IBizObj;
                IResults r = App.ruleMgr.execute("completeExternalPaymentInfo",
                    m_procState["orderInfo"], paymentInfo);
                // update our payment information step transitions
                IBizObj info = m_procState["info"] as IBizObj;
                // A null result or any exception counts as failure, and the step is marked not
                // completed.
                if (r != null && r.ExceptionInfo == null)
                {
                    if (info != null)
                        info["stepCompleted"] = true;
                    result = PaymentProcessResults.paymentSuccess;
                }
                else
                {
                    if (info != null)
                        info["stepCompleted"] = false;
                    result = PaymentProcessResults.paymentFailure;
                }
            }
            return result;
        }
    }
}
