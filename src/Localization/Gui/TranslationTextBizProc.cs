/*
 * Edits the texts of one translation, whose id is the process state's pid. New texts get a fresh
 * textId, and each saved text is stamped with that translation id before the update rule runs. A
 * TranslateAllTexts action, available only to users who can edit, starts translateAllStaticTexts
 * asynchronously for the same id.
 */
using System;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Xml;
using Swaf;
using Swaf.Security;
using Guid = Swaf.BGuid.Guid;

namespace Localization.Gui {
    internal class TranslationTextBizProc : BaseBusinessProcess{
        public TranslationTextBizProc(ActiveBizProc procState) : base(procState) {}

		public override IBizObj createNewBizObj() {
			IBizObj newBizObj = base.createNewBizObj();
			newBizObj["textId"] = new Guid();
			return newBizObj;
		}

		protected override object[] getUpdateBizRuleParameters(IBizObj bizObj) {
			// Set before base builds the parameters, so the saved text is linked to the current
			// translation.
			bizObj["trans.translationId"] = m_procState["pid"];
			return base.getUpdateBizRuleParameters(bizObj);
		}

        public override Privileges CurrentEditPrivilege { get { return Privileges.Edit; } }

		protected override void setupRuleNames() {
			m_getBizObjListRule = "getTextsForTranslation";
			m_updateBizObjRule = "updateUiViewTranslationText";
		}
		
		// Thread based call
		public void translateAllTexts() {
			App.ruleMgr.executeAsync("translateAllStaticTexts", null, "", new object[] { m_procState["pid"] });
		}

		protected override void setupActions() {
			base.setupActions();
			Actions.addAction(new GenericAction("TranslateAllTexts", true,
				new ActionTrigger(translateAllTexts), this));
		}

		public override void updateActionState() {
			// Availability is set after the base update; without edit rights the action is hidden
			// (none) rather than disabled.
			base.updateActionState();
			((GenericAction)Actions["TranslateAllTexts"]).Availability = CanEdit ? ActionAvailability.enabled : ActionAvailability.none;
		}
    }
}
