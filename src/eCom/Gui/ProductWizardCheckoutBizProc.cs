/*
 * Drives a checkout wizard whose state (the step list, wizardIndex and wizardStarted) is a
 * business object cached in the session under CheckoutWizardInfo and loaded by getCheckOutWizard;
 * per-step completion is kept in a separate session BitFlags. getBizObjList builds the step list
 * from preCheckoutSteps followed by extra steps from a second rule, stamping each with its
 * completion bit and a 1-based index. setupCurrentStep matches the host view to a step to choose
 * the current step, and move advances or retreats, pulling back to the first unfinished required
 * step and navigating to that step's view. updateActionState derives button availability from the
 * wizard position and canUserMoveToCheckout. processCheckOut runs the checkout rule and, on
 * success, clears the session wizard state.
 */
using System;
using System.Web;
using Swaf;
using Swaf.Container;
using Swaf.Security;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Gui;

namespace eCom.Gui
{
  public class ProductWizardCheckoutBizProc : BaseBusinessProcess
  {
    public ProductWizardCheckoutBizProc(ActiveBizProc procState) : base(procState)
    {
    }

    /// <summary>
    /// Guards setupCurrentStep so that view matching runs once; move sets it, and moveNextNoNav
    /// clears it to force a rematch.
    /// </summary>
    protected bool m_setupCurrentStep = false;

    protected override void setupRuleNames()
    {
    }

    public override Privileges CurrentEditPrivilege
    {
      get { return Privileges.Edit; }
    }
    public void startWizard()
    {
      IBizObj wizInfo = CheckOutWizardState;
      if (wizInfo != null)
      {
        // The index resets to 0 only on the first start; an already started wizard keeps its
        // position.
        if( !(bool)wizInfo["wizardStarted"]) 
        {
          wizInfo.put("wizardIndex", 0);
          wizInfo.put("wizardStarted", true);
        }
        object useFullWizMode = m_procState["useFullWizardMode"];
        if (useFullWizMode is string)
        {
          // Full mode applies when the parameter is "true" in any case, or when the host view name
          // ends with the parameter text; a non-string parameter leaves the session flag
          // unchanged.
          if(((string)useFullWizMode).ToLower().CompareTo("true")==0 || m_procState.BPC.HostView.ViewName.EndsWith((string)useFullWizMode))
          {
            App.sessionData["InFullCheckoutWizard"] = true;
          }
          else
          {
            App.sessionData["InFullCheckoutWizard"] = null;
          }
        }
        updateActionState();
      }
    }

    public override void updateActionState()
    {
      base.updateActionState();
      IBizObj wizInfo = CheckOutWizardState;
      bool atFirstStep = false;
      // A null wizard object counts as not started; otherwise wizardStarted is expected to hold a
      // bool.
      bool wizStarted = wizInfo != null && (bool)wizInfo["wizardStarted"];
      bool wizCanEnd = false;
      if (!wizStarted)
      {
        object useImplMode = m_procState["waitToInitiateWizard"];
        // The process-level waitToInitiateWizard wins, and the session StartCheckoutWizard value
        // is used only when it is empty. A value of "false" starts the wizard at once.
        if (Cmn.IsEmpty(useImplMode)) useImplMode = App.sessionData["StartCheckoutWizard"];
        if (useImplMode is string && ((string)useImplMode).ToLower().CompareTo("false") == 0)
        {
          startWizard();
          // This is read again because startWizard has just set wizardStarted; startWizard also
          // calls back into this method, but the flag is true by then, so the call does not
          // repeat.
          wizStarted = wizInfo != null && (bool)wizInfo["wizardStarted"];
        }
      }
      if (wizStarted)
      {
        int wizIdx = (int)wizInfo["wizardIndex"];
        if (wizIdx <= 0) atFirstStep = true;
        // Example: with 3 pre-checkout steps and wizardIndex 3, wizCanEnd is true only if
        // canUserMoveToCheckout returns false.
        if (wizIdx >= ((IBizObjList)wizInfo["preCheckoutSteps"]).numElements && !canUserMoveToCheckout())
          wizCanEnd = true;
      }
      ((GenericAction)Actions["StartWizard"]).Availability = wizStarted || !canUserMoveToCheckout()? ActionAvailability.none : ActionAvailability.enabled;
      // MoveNext is hidden before the start or when both flags hold; otherwise it is enabled, or
      // shown disabled when wizCanEnd is true.
      if (!wizStarted || (atFirstStep && wizCanEnd)) 
        ((GenericAction)Actions["MoveNext"]).Availability = ActionAvailability.none;
      else
        ((GenericAction)Actions["MoveNext"]).Availability = wizStarted && !wizCanEnd ? ActionAvailability.enabled : ActionAvailability.disabled;
      // Before the start both flags are false, so MovePrev is shown disabled rather than hidden.
      if (atFirstStep && wizCanEnd) 
        ((GenericAction)Actions["MovePrev"]).Availability = ActionAvailability.none;
      else
        ((GenericAction)Actions["MovePrev"]).Availability = wizStarted && !atFirstStep ? ActionAvailability.enabled : ActionAvailability.disabled;
    }

    protected override void setupActions()
    {
      base.setupActions();
      Actions.addAction(new GenericAction("StartWizard", true, new ActionTrigger(startWizard), this));
      Actions.addAction(new GenericAction("StartAndMove", true, new ActionTrigger(startWizardAndMoveFirst), this));
      Actions.addAction(new GenericAction("MoveNextNoNav", true, new ActionTrigger(moveNextNoNav), this));
    }

    protected IBizObj CheckOutWizardState
    {
      get
      {
        // The lazy load runs only when nothing is cached and the process has a pid, although the
        // pid is not passed to the rule. If the rule returns no IBizObj, null is cached and the
        // load is tried again on the next read.
        IBizObj wizInfo = App.sessionData["CheckoutWizardInfo"] as IBizObj;
        if (wizInfo == null)
        {
          object pid = m_procState["pid"];
          if (pid != null)
          {
            IResults res = App.ruleMgr.execute("getCheckOutWizard", new object[]{});
            App.sessionData["CheckoutWizardInfo"] = wizInfo = res.CallResults as IBizObj;
          }
        }
        return wizInfo;
      }
      set
      {
        // Assigning null, as processCheckOut does, makes the next read reload from the rule.
        App.sessionData["CheckoutWizardInfo"] = value;
      }
    }
    protected BitFlags WizardStepState
    {
      get
      {
        BitFlags flags = App.sessionData["CheckoutWizardStepState"] as BitFlags;
        // Created on first use so that callers can read and set bits without a null check; each
        // bit is indexed by step position.
        if (flags == null) App.sessionData["CheckoutWizardStepState"] = flags = new BitFlags();
        return flags;
      }
    }

    protected override object[] getDetailsBizRuleParameters(object keyValue)
    {
      return new object[] {};
    }
    protected override void getBizObjList()
    {
      IBizObj wizInfo = CheckOutWizardState;
      if (wizInfo != null)
      {
        m_bizobjs = App.bizObjMgr.createList("eComCheckoutWizardStep");
        int idx = 0;
        // The bit is read at the zero-based position before the increment, while index receives
        // the incremented value, so the first step uses bit 0 and gets index 1.
        foreach (IBizObj step in (IBizObjList)wizInfo["preCheckoutSteps"])
        {
          m_bizobjs.Add(step);
          step["stepCompleted"] = WizardStepState.getBit(idx++);
          step["index"] = idx;
          // Clearing dirty flags keeps the computed stepCompleted and index fields from being
          // reported as changes.
          step.clearDirtyFlags();
        }
        // Extra steps continue the same numbering, so positions at or beyond the pre-checkout
        // count are the in-checkout steps.
        IResults res = App.ruleMgr.execute("getCheckoutWizardSteps_MoreSteps", new object[]{m_procState["pid"]});
        IBizObjList moreSteps = res.CallResults as IBizObjList;
        if (moreSteps != null)
        {
          for (int i = 0; i < moreSteps.numElements; i++)
          {
            m_bizobjs.Add(moreSteps[i]);
            moreSteps[i]["stepCompleted"] = WizardStepState.getBit(idx++);
            moreSteps[i]["index"] = idx;
            moreSteps[i].clearDirtyFlags();
          }
        }
      }
    }

    protected void setupCurrentStep()
    {
      if (!m_setupCurrentStep)
      {
        string viewStr = "/" + m_procState.BPC.HostView.ViewName;
        IBizObj wizInfo = CheckOutWizardState;
        int foundIdx=-1;
        if (base.SourceBizObjs != null)
        {
          int wizIdx = (int)wizInfo["wizardIndex"];
          IBizObjList precheckSteps = (IBizObjList)wizInfo["preCheckoutSteps"];
          // foundIdx starts at -1 and goes up once for each nonmatching step and once more on a
          // match, so it ends at the matching position: a match at the third step gives 0, 1, then
          // 2. The bound is tested before that last increment, so a match at a position equal to
          // the pre-checkout count still counts. wizardIndex is raised to the match but never
          // lowered.
          foreach (IBizObj step in m_bizobjs)
          {
            if(!Cmn.IsEmpty(step["viewName"]) && viewStr.EndsWith((step["viewName"]).ToString().ToLower().Replace('\\','/')))
            {
              if (foundIdx < precheckSteps.numElements)
              {
                m_setupCurrentStep = true;
                ++foundIdx;
                if(wizIdx<foundIdx)wizInfo.put("wizardIndex", foundIdx);
              }
              break;
            }
            ++foundIdx;
          }
          // With no view match, the stored wizardIndex picks the current step.
          if(!m_setupCurrentStep)foundIdx=wizIdx;
          if(foundIdx>=0 && foundIdx<m_bizobjs.numElements)
          {
            m_currentBizObj = m_bizobjs[foundIdx];
            // Steps past the pre-checkout list are flagged inCheckout.
            if(!(foundIdx<precheckSteps.numElements)) m_currentBizObj.put("inCheckout", true);
          }
        }
      }
    }

    public override void showData(ForceLevel level)
    {
      setupCurrentStep();
      base.showData(level);
    }

    protected override void getCurrentBizObj()
    {
      IBizObj wizInfo = CheckOutWizardState;
      setupCurrentStep();
      if (m_currentBizObj == null && wizInfo != null)
      {
        int wizIdx = (int)wizInfo["wizardIndex"];
        // This fallback applies when view matching picked no step: the stored index is used if it
        // is in range.
        if (wizIdx >= 0 && wizIdx < SourceBizObjs.numElements)
          m_currentBizObj = SourceBizObjs[wizIdx];
      }
    }


    /// <summary>
    /// Left empty, so the retrieved step list and the current step are kept.
    /// </summary>
    public override void clearRetrievedData(bool includingCurrentSelected)
    {
    }

    public virtual void startWizardAndMoveFirst()
    {
      IBizObj checkoutWizInfo = App.sessionData["CheckoutWizardInfo"] as IBizObj;
      // Reads the session directly, so no rule load happens here; it starts only when nothing is
      // cached or the wizard is not started.
      if (checkoutWizInfo == null || Cmn.IsFalse(checkoutWizInfo["wizardStarted"])) startWizard();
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
      // Clearing the guard makes getCurrentBizObj recompute the current step from the view and the
      // updated wizardIndex.
      m_setupCurrentStep=false;
      getCurrentBizObj();
    }
    protected int searchForFirstStepNeedingToBeDone(int nextIndex)
    {
      // Returns the lowest earlier incomplete step that is mustCompleteBeforeMoveForward, or, once
      // nextIndex reaches the end of the pre-checkout steps, also one that is
      // requiredBeforeCheckout; otherwise it returns nextIndex. Example: with 3 pre-checkout
      // steps, nextIndex 3 and step 1 incomplete and requiredBeforeCheckout, the result is 1.
      bool passedAllRequiredSteps = (nextIndex >= ((IBizObjList)CheckOutWizardState["preCheckoutSteps"]).numElements);
      for(int i=0; i<nextIndex; i++)
      {
        IBizObj step = base.SourceBizObjs[i];
        WizStepOptions completeOption = (WizStepOptions)step["completeOption"];
        if (!(bool)step["stepCompleted"] && (completeOption == WizStepOptions.mustCompleteBeforeMoveForward 
            || (passedAllRequiredSteps && completeOption == WizStepOptions.requiredBeforeCheckout))) 
          return i;
      }
      return nextIndex;
    }
    protected bool canUserMoveToCheckout()
    {
      // Checkout needs a loaded wizard, an orderInfo with at least one item, and each non-optional
      // pre-checkout step completed; completion is read from SourceBizObjs by position, where
      // getBizObjList puts the pre-checkout steps first.
      IBizObj o = m_procState["orderInfo",false] as IBizObj;
      IBizObj wizInfo = CheckOutWizardState;
      if (wizInfo==null || o==null) return false;
      IBizObjList steps = (IBizObjList)wizInfo["preCheckoutSteps"];
      for (int i = 0; i < steps.numElements; i++)
      {
        IBizObj step = base.SourceBizObjs[i];
        if (!(bool)step["stepCompleted"] && (WizStepOptions)step["completeOption"] != WizStepOptions.optional)
          return false;
      }
      if (o==null || ((IBizObjList)o["items"]).numElements == 0) return false;
      return true;
    }
    protected void move(bool forward, bool reallyGotoView)
    {
      setupCurrentStep();
      IBizObj wizInfo = CheckOutWizardState;
      int wizIdx = (int)wizInfo["wizardIndex"];
      string viewStr = "/" + m_procState.BPC.HostView.ViewName;
      string viewToGoTo = null;
      IBizObj step = null;
      bool fReachedEnd = false;
      IBizObjList steps = (IBizObjList)wizInfo["preCheckoutSteps"];
      if (wizIdx >= 0 && wizIdx < base.SourceBizObjs.numElements) step = base.SourceBizObjs[wizIdx];
      if (step != null)
      {
        // For an unfinished pre-checkout step, the rule checks whether the step's product or a
        // child of it is already in the sales order, and if so the step is marked done.
        if(wizIdx < steps.numElements && !(bool)step["stepCompleted"])
        {
          IResults res;
          res = App.ruleMgr.execute("isProductOrChildInSalesOrder", new object[] { step["product.id"] });
          if(res.CallResults is bool && (bool)res.CallResults) step["stepCompleted"] = true;
        }
        // The step may be left when it is completed, when moving backward, or when it is not
        // mustCompleteBeforeMoveForward and the host view is its view; because && binds tighter
        // than ||, !forward alone is enough.
        if ((bool)step["stepCompleted"] || ((WizStepOptions)step["completeOption"] != WizStepOptions.mustCompleteBeforeMoveForward && viewStr.EndsWith(step["viewName"].ToString().ToLower()) || !forward))
        {
          // Completion is saved to the session bits under the old index before the index changes.
          if ((bool)step["stepCompleted"]) WizardStepState.setBit(wizIdx, true);
          wizIdx += forward ? 1 : -1;
          // Moving forward past the last step sets step to null, so nothing is saved and no
          // navigation happens; otherwise the target may be pulled back to an earlier unfinished
          // required step.
          if(wizIdx < base.SourceBizObjs.numElements) step = base.SourceBizObjs[wizIdx = searchForFirstStepNeedingToBeDone(wizIdx)]; else { step=null; fReachedEnd=true; }
        }
      }
      else if (wizIdx == -1)
      {
        // Index -1 means no step is chosen yet; a forward move lands on step 0.
        wizIdx += forward ? 1 : -1;
        if (wizIdx  < base.SourceBizObjs.numElements) step = base.SourceBizObjs[wizIdx = searchForFirstStepNeedingToBeDone(wizIdx)];
      }
      if (step != null)
      {
        // The step and index are written back to the session wizard object, and the current step
        // is marked as resolved.
        wizInfo.put("currentStep", step);
        wizInfo.put("wizardIndex", wizIdx);
        m_setupCurrentStep = true;
        if (viewToGoTo==null && reallyGotoView) viewToGoTo = (string)step["viewName"];
        // Navigation happens only when it is requested, the step's view name is nonempty, and that
        // name differs, ignoring case, from the slash-prefixed host view.
        if (reallyGotoView && !Cmn.IsEmpty(viewToGoTo) && String.Compare(viewToGoTo, viewStr, true) != 0)
          m_procState.BPC.HostView.gotoView(viewToGoTo);
      }
    }
    protected bool processCheckOut()
    {
      IBizObj order = m_procState["orderInfo"] as IBizObj;
      if (order != null)
      {
        Uri firstUrl = (Uri)App.sessionData["firstUrl"];
        IResults res = App.ruleMgr.execute("checkOutOrder", new object[] { order, firstUrl });

        // On rule failure an error message is queued and all session state is left as it was.
        if (res.ExceptionInfo != null)
        {
          m_procState.BPC.Messenger.add("Error-SalesOrderCheckOutError.", null);
          return false;
        }
        else
        {
          // On success the current order id becomes the last order id, and the wizard info, step
          // bits and startedRes are cleared, so the next checkout loads a fresh wizard from the
          // rule.
          App.sessionData["LastEComOrderId"] = App.sessionData["CurrentOrderId"];
          App.sessionData["CurrentOrderId"] = null;
          App.sessionData["CheckoutWizardStepState"] = null;
          App.sessionData["startedRes"] = null;
          CheckOutWizardState = null;
          return true;
        }
      }
      else return false;
    }
    protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
    {
      return new object[] { bizObj };
    }
  }
}
