/*
 * Business process that lists the company's themes and, when the user selects one, records it as
 * that user's current theme before doing the normal selection.
 */
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BGuid;
using Alronia;

namespace Alronia.Gui
{
    public class CompanySiteThemeBizProc : Swaf.Gui.BaseBusinessProcess
    {
        public CompanySiteThemeBizProc(Swaf.Gui.ActiveBizProc procState) : base(procState) { }


        protected override void setupRuleNames() {
            m_getBizObjListRule = "getCompanyThemes";
            m_updateBizObjRule = "setUserCurrentTheme";
        }


        public override Privileges CurrentEditPrivilege {
            get { return Privileges.Edit; }
        }


        protected override string BizObjTypeName {
            get { return "Theme"; }
        }


        /// <summary>
        /// The theme list rule takes no arguments, so parent id and filter are ignored.
        /// </summary>
        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort) {
            return new object[] { };
        }


        /// <summary>
        /// Returns true so the list is fetched for every parent.
        /// </summary>
        protected override bool shouldCallGetBizObjListRule(object parentBizObjId) {
            return true;
        }


        /// <summary>
        /// The selected key is first passed to the update rule, so selecting a theme also sets it
        /// as current.
        /// </summary>
        protected override IBizObj setupSelectedBizObj(object keyValue, object source) {
            App.ruleMgr.execute (m_updateBizObjRule, keyValue);
            return base.setupSelectedBizObj(keyValue, source);
        }


    }
}
