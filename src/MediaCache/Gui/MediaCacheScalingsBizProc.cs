/*
 * Business process whose object list is borrowed from the "parent" entry of its process state; it
 * registers no rules and demands Edit privilege for changes.
 */
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;

namespace MediaCache.Gui
{
	public class MediaCacheScalingsBizProc : BaseBusinessProcess
	{
        public MediaCacheScalingsBizProc( Swaf.Gui.ActiveBizProc procState ) : base( procState ) {}

        protected override void setupRuleNames()
        {
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return Privileges.Edit; }
        }

        protected override void getBizObjList()
        {
            // The "as" cast yields null for anything that is not an IBizObjList, and the retrieved
            // flag is set either way.
            m_bizobjs = m_procState.get( "parent" ) as IBizObjList;
            m_retrievedBizObjList = true;
        }
	}
}
