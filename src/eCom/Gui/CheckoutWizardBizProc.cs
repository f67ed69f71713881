/*
 * Runs the multi-step checkout as a wizard whose steps come from the
 * "getCheckoutWizardSteps_MoreSteps" rule. Progress is kept in session data: a wizard-state
 * business object under "CheckoutWizardInfo" with the started flag and index, and per-step
 * completion bits under "CheckoutWizardStepState". The current step is found by matching the host
 * view's last path segment against each step's viewName. move advances or retreats, subject to the
 * step's completion rule, and navigates to the new step's view. Showing data on the last step
 * triggers the order check-out, which clears the wizard's session entries on success.
 */
using System;
using Swaf;
using Swaf.Gui;
using Swaf.Container;
using Swaf.Security;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.BizRule;
using Articles.Gui;

namespace eCom.Gui
{
    public class CheckoutWizardBizProc : Swaf.Gui.BaseBusinessProcess
    {
        protected int m_currentStepIndex = 0;
        
        public CheckoutWizardBizProc(ActiveBizProc procState) : base(procState)
		{
		}

		protected override void setupRuleNames()
		{
			m_getBizObjListRule = "getCheckoutWizardSteps_MoreSteps";
		}
		public override Privileges CurrentEditPrivilege
		{
			get
			{
				// Add and Edit are granted regardless of the user.
				return Privileges.Add | Privileges.Edit;
			}
		}
		public void startWizard()
		{
			IBizObj wizardInfo = CheckOutWizardState;
			if(wizardInfo != null)
			{
				// The index resets only on the first start, so calling startWizard again keeps the
				// user's position.
				if(!(bool)wizardInfo.get("wizardStarted"))
				{
					wizardInfo.put("wizardIndex", 0);
					wizardInfo.put("wizardStarted", true);
				}
				// "useFullWizardMode" has an effect only when it is a string. It sets the session
				// flag when it reads as true or when the current view name ends with it, and
				// clears the flag otherwise. A non-string value leaves the flag untouched.
				Object useFull = m_procState.get("useFullWizardMode");
				if(useFull is string)
				{
					if(Cmn.IsTrue(useFull) || m_procState.BPC.HostView.ViewName.EndsWith((string)useFull))
						this.App.sessionData["InFullCheckoutWizard"] = true;
					else
						this.App.sessionData["InFullCheckoutWizard"] = null;
				}
					
				updateActionState();
			}
		}
		protected bool CanUserStartCheckout
		{
			get
			{
				bool rc = false;
				IBizObj order = m_procState.get("orderInfo", false) as IBizObj;
                if (order != null)
                {
                    if (((IBizObjList)order.get("items")).numElements > 0)
                        rc = true;
                }

				return rc;
			}
		}
		public override void updateActionState()
		{
			base.updateActionState();
			IBizObj state = CheckOutWizardState;

			bool onFirstStep = false;
			bool onPreCheckoutStep = false;
			bool wizardStarted = (state != null && (bool)state.get("wizardStarted"));
			bool onSurveyStep = false;
			if(!wizardStarted)
			{
				// A process setting takes precedence over the session's "StartCheckoutWizard".
				// Only the text "false", in any case, starts the wizard automatically.
				Object wait = m_procState.get("waitToInitiateWizard");
				if(Cmn.IsEmpty(wait))
					wait = this.App.sessionData.get("StartCheckoutWizard");
				if(wait is string && ((string)wait).ToLower().CompareTo("false") == 0)
					startWizard();
			}

			if(wizardStarted)
			{
				int index = (int)state.get("wizardIndex");
				if(index <= 0)
					onFirstStep = true;
				// Example: with two pre-checkout steps, index 2 and an order with no items,
				// onPreCheckoutStep is true. MoveNext then becomes disabled and MovePrev is
				// hidden.
				if(index >= ((IBizObjList)state.get("preCheckoutSteps")).numElements && !CanUserStartCheckout)
					onPreCheckoutStep = true;
			}
			((Swaf.Gui.GenericAction)this.Actions["StartWizard"]).Availability =
				(!wizardStarted && CanUserStartCheckout) 
				? Swaf.Gui.ActionAvailability.enabled
				: Swaf.Gui.ActionAvailability.none;

			// MoveNext is hidden unless the wizard has started and the user is not on both the
			// first and the pre-checkout step at once. In the visible case it is enabled only off
			// the pre-checkout step.
			if(!(wizardStarted && (!onFirstStep || !onPreCheckoutStep)))
				((Swaf.Gui.GenericAction)this.Actions["MoveNext"]).Availability = Swaf.Gui.ActionAvailability.none;
			else					
				((Swaf.Gui.GenericAction)this.Actions["MoveNext"]).Availability = (wizardStarted && !onPreCheckoutStep)
				? Swaf.Gui.ActionAvailability.enabled
				: Swaf.Gui.ActionAvailability.disabled;

			if(onFirstStep || onPreCheckoutStep)
				((Swaf.Gui.GenericAction)this.Actions["MovePrev"]).Availability = Swaf.Gui.ActionAvailability.none;
			else				
				((Swaf.Gui.GenericAction)this.Actions["MovePrev"]).Availability = (wizardStarted && !onFirstStep)
				? Swaf.Gui.ActionAvailability.enabled
				: Swaf.Gui.ActionAvailability.disabled;


		}
		protected override void setupActions()
		{
			base.setupActions();
			base.Actions.addAction(new Swaf.Gui.GenericAction("StartWizard", true, new Swaf.Gui.ActionTrigger(this.startWizard), this));
			base.Actions.addAction(new Swaf.Gui.GenericAction("StartAndMove", true, new Swaf.Gui.ActionTrigger(this.startWizardAndMoveFirst), this));
			base.Actions.addAction(new Swaf.Gui.GenericAction("MoveNextNoNav", true, new Swaf.Gui.ActionTrigger(this.moveNextNoNav), this));
		}
		protected IBizObj CheckOutWizardState
		{
			get
			{
				// The state is loaded from the rule and cached only when the process has a "pid".
				// Without one the result is null and nothing is cached.
				IBizObj wizardInfo = this.App.sessionData["CheckoutWizardInfo"] as IBizObj;
				if(wizardInfo == null)
				{		
					Object pid = m_procState.get("pid");
					if(pid != null)
					{
						IResults rc = this.App.ruleMgr.execute("getCheckOutWizard");
						this.App.sessionData["CheckoutWizardInfo"] = wizardInfo = rc.CallResults as IBizObj;
					}
				}
				return wizardInfo;
			}
			set
			{
				this.App.sessionData["CheckoutWizardInfo"] = value;
			}
		}
		protected BitFlags WizardStepState
		{
			get
			{
				// Created on first use and kept in session data, so the completion bits set in
				// move persist until check-out clears them.
				BitFlags rc = this.App.sessionData["CheckoutWizardStepState"] as BitFlags;
				if(rc == null)
					this.App.sessionData["CheckoutWizardStepState"] = rc = new BitFlags();
				return rc;
			}
		}
		
		protected override object[] getDetailsBizRuleParameters(object keyValue)
		{
			return new object[]{};
		}
		protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
		{
			return new object[]{parentId};
		}

		protected override void getCurrentBizObj()
		{//for now we override this to always have the details ready even tho there's no server access for details
			if(!m_retrievedCurrentBizObj)
			{	
				// The step is chosen from the current view on every first retrieval, not from the
				// stored wizardIndex. A view that matches no step leaves no current step.
				m_currentStepIndex = findCurrentStep();
				if(m_currentStepIndex >= 0 && m_currentStepIndex < SourceBizObjs.numElements)
					m_currentBizObj = SourceBizObjs[m_currentStepIndex];
				else
					m_currentBizObj = null;

				m_retrievedCurrentBizObj = true;
			}
		}
		protected int findCurrentStep()
		{
			string curPage = getLastPartOfPageName(m_procState.BPC.HostView.ViewName);
			int rc = -1;
			if(SourceBizObjs != null)
			{
				// The first step whose view name ends the current page name wins. Example: host
				// view "Shop/Checkout/Shipping" becomes "shipping" and matches a step whose
				// viewName is "eCom/Shipping".
				for(int i = 0; i < m_bizobjs.numElements; ++i)
				{
					if(curPage.EndsWith(getLastPartOfPageName(((Object)m_bizobjs[i].get("viewName")).ToString())))
					{
						rc = i;
						break;
					}
				}
			}
			return rc;
		}

		/// <summary>
		/// Keeps the text after the last '/' and lowercases it, so matching ignores case. A null
		/// name becomes an empty string.
		/// </summary>
		protected string getLastPartOfPageName(string name)
		{
			int pos = -1;
			if(name != null && (pos = name.LastIndexOf("/")) != -1)
				name = name.Substring(pos + 1);
			return name == null ? "" : name.ToLower();
		}
		/// <summary>
		/// Intentionally empty, so the step list and the current step stay as retrieved.
		/// </summary>
		public override void clearRetrievedData(bool includingCurrentSelected) 
		{
		}
		public virtual void startWizardAndMoveFirst()
		{
			IBizObj state = this.App.sessionData["CheckoutWizardInfo"] as IBizObj;
			if(state == null || Cmn.IsFalse(state.get("wizardStarted")))
				startWizard();
			move(true, true);
		}
		public override void moveNext()
		{
			move(true, true);
		}
		public override void movePrev()
		{
			move(false, true);
		}
		public void moveNextNoNav()
		{
			move(true, false);
		}
		public override void showData(ForceLevel level)
		{
			IBizObj cur = this.CurrentBizObj;
			base.showData(level);
			// The check-out runs whenever data is shown while on the last step, after the base
			// display.
			if(IsOnCheckoutCompleteStep)
				processCheckOut();
		}
		protected void move(bool forward, bool reallyGotoView)
		{
			IBizObj state = CheckOutWizardState;
			IBizObj step = CurrentBizObj;
			string viewname = null;

			// Movement is allowed going forward from no step, going back from any step, or going
			// forward from a step that is completed or not marked mustCompleteBeforeMoveForward.
			// An incomplete must-complete step blocks forward movement and no navigation happens.
			if(
					(step == null && forward == true) ||
					(step != null && forward == false ) ||
					(step != null && !(!(bool)step.get("stepCompleted") && (WizStepOptions)step.get("completeOption") == WizStepOptions.mustCompleteBeforeMoveForward))
					    
						)
			{
				if(step != null && (bool)step.get("stepCompleted"))
					WizardStepState.setBit(m_currentStepIndex, true);
				// Example: on a page matching no step the index is -1, so moving forward makes it
				// 0 and targets the first step's view. Past the last step the index still changes,
				// but the wizard state and the view do not.
				m_currentStepIndex += (forward ? 1 : -1);
				if(m_currentStepIndex < SourceBizObjs.numElements)
				{
					step = SourceBizObjs[m_currentStepIndex];
					viewname = (string)step.get("viewName");
					state.put("wizardIndex", m_currentStepIndex);
				}
			}

			// moveNextNoNav passes false here, so it updates the index and the wizard state
			// without changing the view.
			if(reallyGotoView && !Cmn.IsEmpty(viewname))
				m_procState.BPC.HostView.gotoView(viewname);
		}
		protected bool IsOnCheckoutCompleteStep
		{
			get
			{
				bool rc = false;
				// True when the index is on the final step. It is false when the list has not been
				// loaded.
				if(m_bizobjs != null)
					rc = m_currentStepIndex == m_bizobjs.numElements - 1;
				return rc;
			}
		}
		protected bool processCheckOut()
		{
			IBizObj order = m_procState.get("orderInfo") as IBizObj;
			if(order != null)
			{
				Uri firstUri = (Uri)this.App.sessionData.get("firstUrl");
				// The "firstUrl" entry in session data goes to the check-out rule with the order.
				// A failure adds an error message and returns false, leaving all session state as
				// it was.
				IResults rc = this.App.ruleMgr.execute("checkOutOrder", order, firstUri);
				if(rc.ExceptionInfo != null)
				{
					m_procState.BPC.Messenger.add("Error-SalesOrderCheckOutError.", null);
					return false;
				}
				else
				{
					// On success the finished order id is kept as the last order, and every
					// wizard-related session entry is cleared so the next checkout starts fresh.
					if(this.App.sessionData["CurrentOrderId"] != null)
						this.App.sessionData["LastEComOrderId"] = this.App.sessionData["CurrentOrderId"];
					this.App.sessionData["CurrentOrderId"] = null;
					this.App.sessionData["CheckoutWizardStepState"] = null;
					this.App.sessionData["startedRes"] = null;
					CheckOutWizardState = null;
					return true;
				}
			}
			else
				return false;
		}

		protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
		{
			return new Object[] { bizObj };
		}
    }
}
