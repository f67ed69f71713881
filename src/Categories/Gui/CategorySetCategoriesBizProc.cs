using System;
using Articles;
using Swaf.Gui;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Alronia;

namespace Categories.Gui
{
	public class CategorySetCategoriesBizProc : BaseBusinessProcess
	{
		/// <summary>
		/// See base class <see cref="BaseBusinessProcess.BaseBusinessProcess(ActiveBizProc)" />
		/// </summary>
		public CategorySetCategoriesBizProc(ActiveBizProc procState) : base(procState)
		{
		}

		/// <summary>
		/// Sets up the rules names ready to use.
		/// </summary>
		protected override void setupRuleNames()
		{
			m_getBizObjListRule = "getCategorySetCategories";
			m_updateBizObjRule = "updateCategorySetCategory";
			m_deleteBizObjRule = "deleteCategorySetCategory";
		}
		/// <see cref="IBusinessProcess.CurrentEditPrivilege"/>
		public override Swaf.Security.Privileges CurrentEditPrivilege
		{
			// Editing category set categories requires the article management privilege.
			get{ return CurrentPrincipal.getPrivilege("AppFunctions.ManageArticles"); }
		}

		/// <see cref="BaseBusinessProcess.getBizObjListRuleParameters"/>
		protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
		{
			// A parent id given as text is parsed into a Guid before the list rule gets it.
			if(parentId is string) 
				parentId = Swaf.BGuid.Guid.Parse(parentId);

			bool hideCategoriesWithNoMatches = Cmn.IsTrue(m_procState["hideCategoriesWithNoMatches"]);

			return new object[]{ parentId, hideCategoriesWithNoMatches };
		}

		/// <see cref="BaseBusinessProcess.getBizObjList"/>
		protected override void getBizObjList()
		{
			base.getBizObjList();

			// if true then autoAdd a new row to by useful on the current row for inserting a new one.
			if(Cmn.IsTrue(m_procState["autoAdd"]))
				m_bizobjs.Add(createNewBizObj());
		}

		/// <see cref="BaseBusinessProcess.getUpdateBizRuleParameters"/>
		protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
		{
			return new object[]{ m_procState["catSet"], bizObj, false }; // need to be false for auto add.
		}

		/// <see cref="BaseBusinessProcess.createNewBizObj" />
		public override IBizObj createNewBizObj()
		{  
			IBizObj newBizObj = App.bizObjMgr.create("Category");
			newBizObj["id"] = new Swaf.BGuid.Guid();
			// The new category belongs to the first parent id.
			newBizObj["CategorySetId"] = calculateParentBizObjIds()[0];
			// Clearing the dirty flags keeps the preset id and set id from making the blank row
			// count as edited.
			newBizObj.clearDirtyFlags();
			return newBizObj;
		}
	} // end class
}
