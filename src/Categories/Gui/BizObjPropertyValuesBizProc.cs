/*
 * Business process for editing the property values attached to a business object. It lists them
 * with getBizObjPropertyValues and saves changes in bulk with updateBizObjPropertyValues; it has
 * no single-item update or delete rule. Editing needs the ManageArticles privilege.
 */
using System.Web;
using System.Management;
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BGuid;
using Swaf.Security;

namespace Categories.Gui
{    
    public class BizObjPropertyValuesBizProc : BaseBusinessProcess
    {
        public BizObjPropertyValuesBizProc(ActiveBizProc procState) : base(procState) { }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getBizObjPropertyValues";
            m_bulkUpdateBizObjsRule = "updateBizObjPropertyValues";
            m_updateBizObjRule = "";
            m_deleteBizObjRule = "";
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return base.CurrentPrincipal.getPrivilege("AppFunctions.ManageArticles"); }
        }

        /// <summary>
        /// The parent comes from the process state's parentObj. Its name is uniqueTitle when that
        /// field is usable and its key value otherwise; type and name stay empty when there is no
        /// parent. The last argument is true when the user cannot edit.
        /// </summary>
        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            string parentObjType = "";
            string parentObjName = "";
            IBizObj parentObj = m_procState.get("parentObj") as IBizObj;
            if (parentObj != null)
            {
                parentObjType = parentObj.type.Name;
                if (parentObj.canUseField("uniqueTitle"))
                    parentObjName = (string)parentObj.get("uniqueTitle");
                else
                    parentObjName = parentObj.KeyValue.ToString();
            }
            return new object[] { parentObjType, parentId, parentObjName, !CanEdit };
        }
        protected override object[] getBulkUpdateBizRuleParameters(IBizObjList modifiedBizObjs)
        {
            // The bulk update is sent with the process state's pid followed by the changed
            // objects.
            return new object[] { m_procState.get("pid"), modifiedBizObjs };
        }
    }
}
