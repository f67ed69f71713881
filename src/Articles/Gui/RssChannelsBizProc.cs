/*
 * Manages a company's RSS feed list on top of the base business process, which runs the rules
 * named in setupRuleNames. After each fetch, a blank feed from createNewBizObj is appended for
 * data entry.
 */
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Container;
using Swaf.Security;

namespace Articles.Gui
{
	/// <summary>
	/// Business process for a company's RSS channels.
	/// </summary>
	public class RssChannelsBizProc : BaseBusinessProcess 
	{
		public RssChannelsBizProc(ActiveBizProc procState) : base (procState)
		{                    
		}

		protected override void setupRuleNames ()
		{
			m_getBizObjListRule = "getCompanyRssChannels";
			m_updateBizObjRule = "updateCompanyRssChannel";
			m_deleteBizObjRule = "deleteCompanyRssChannel";
		}

		#region Public methods
		public override Privileges CurrentEditPrivilege
		{
			get
			{
				return CurrentPrincipal.getPrivilege("AppFunctions.ManageCompany"); 
			}
		}	

		#endregion


		protected override void getBizObjList ()
		{
			base.getBizObjList ();

			// Appends a new blank item only when the list's last item isn't already new, so there
			// is never more than one. For example, three saved feeds become four entries, an empty
			// list gets one, and a null list gets none.
			if (m_bizobjs != null && (m_bizobjs.Count == 0 || (m_bizobjs.Count > 0 && !m_bizobjs[m_bizobjs.Count - 1].isNew)))
				m_bizobjs.Add(createNewBizObj());
	
		}
		public override IResults updateBizObj (IBizObj obj, bool callAfterUpdate)
		{
			if (obj.isNew)
				obj["id"] = new Guid();
			
			return base.updateBizObj (obj, callAfterUpdate);
		}

		public override IBizObj createNewBizObj ()
		{
			IBizObj retVal = App.bizObjMgr.create("RssFeed");
			retVal["id"] = Guid.Empty;
			// The owning company comes from the process state's "pid" value.
			retVal["companyId"] = m_procState["pid"];
			retVal["rootArticle.id"] = new Guid();
			return retVal;
		}
	}
}
