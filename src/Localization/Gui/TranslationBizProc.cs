using System;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.Container;
using Swaf;
using Swaf.Gui;
using Swaf.BizRule;
using Swaf.Security;
using Guid = Swaf.BGuid.Guid;



namespace Localization.Gui
{
	public class TranslationBizProc : BaseBusinessProcess
	{
		public TranslationBizProc( Swaf.Gui.ActiveBizProc procState ) : base( procState )
		{
		}

		protected override void setupRuleNames()
		{
			m_getBizObjListRule = "getAllTranslations";
			m_updateBizObjRule = "createUpdateTranslation";
			m_deleteBizObjRule = "deleteTranslation";
		}

		public override Privileges CurrentEditPrivilege
		{ get { return Privileges.Delete; } }

		/*
		 * Override to provide an empty new Translation
		 */
		override public IBizObj createNewBizObj()
		{
			IBizObj btTranslation = base.createNewBizObj();
			// Assigned here so the id exists before createUpdateTranslation uses it to link the
			// translation to the company.
			btTranslation.put("id", new Guid( ) );	//tag it with new guid because it might not be automatically tagged by DA
			return btTranslation;
		}

        //Calls Rule to translate all articles for translation languages in DB
        public void translateAllArticles()
        {
            IResults results = App.ruleMgr.execute("translateAllArticles", null, "", new object[] { CurrentBizObj.KeyValue });
        }

        protected override void getBizObjList()
        {
            base.getBizObjList();
            // always does a getBizObjListRule. Add a default if the list is empty. The problem is for custom translations,
            // is you are trying to get the base translator, you are not in the company. But you are being
            // shown built in, so you might as well default to it.
            if (m_bizobjs != null && m_bizobjs.numElements == 0)
                m_bizobjs.insertNew();
        }

		override protected object[] getBizObjListRuleParameters( object parentId, IBizObj filterSort )
		{		// getAllTranslations has no input parameters, so override this method to remove the parentId paramater ('this')
			return new object[]{};
		}


		protected override void setupActions()
		{
            base.setupActions();
            Actions.addAction(new GenericAction("TranslateAllArticles", true, new ActionTrigger(translateAllArticles), this));
		}

		public override void updateActionState()
		{
			base.updateActionState();
			((GenericAction)Actions["TranslateAllArticles"]).Availability = CanEdit ? ActionAvailability.enabled : ActionAvailability.disabled;

        }
	}
}
