/*
 * Business process that reuses the list stored under "parent" in its process state instead of
 * loading its own, adds no rules, and requires Edit privilege.
 */
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;

namespace MediaCache.Gui
{
	public class MediaCacheScalingSettingsBizProc : BaseBusinessProcess
	{
        public MediaCacheScalingSettingsBizProc( Swaf.Gui.ActiveBizProc procState ) : base( procState ) {}

        protected override void setupRuleNames()
        {
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return Privileges.Edit; }
        }

        protected override void getBizObjList()
        {
            // A missing or non-list "parent" value leaves m_bizobjs null, while the list is still
            // marked as retrieved.
            m_bizobjs = m_procState.get( "parent" ) as IBizObjList;
            m_retrievedBizObjList = true;
        }
	}
}
