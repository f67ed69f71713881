/*
 * Lists the company's themes through the getCompanyThemes rule and, whenever an item is selected,
 * first runs setUserCurrentTheme with the selected key and then lets the base class build the
 * selection, so choosing a list entry changes the current user's theme.
 */
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Gui;
using Swaf.Xml;
using Swaf;
using Alronia;
using Swaf.Security;

namespace Alronia.Gui {
    public class UserSiteThemeBizProc : BaseBusinessProcess {
        public UserSiteThemeBizProc(ActiveBizProc procState) : base(procState) { }

        protected override void setupRuleNames() {
            m_getBizObjListRule = "getCompanyThemes";
            m_updateBizObjRule = "setUserCurrentTheme";
        }

        public override Privileges CurrentEditPrivilege { get { return Privileges.Execute; } }
        protected override string BizObjTypeName { get { return "Theme"; } }
        /// <summary>
        /// The theme list rule takes no arguments, so parentId and filterSort are ignored.
        /// </summary>
        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort) {
            return new object[]{};
        }
        protected override bool shouldCallGetBizObjListRule(object parentBizObjId) { //always call get bizobjlist
            return true;
        }
        protected override IBizObj setupSelectedBizObj(object keyValue, object source) {
            // The rule gets the raw key value before base setup, so the theme is set even when the
            // base selection step fails afterwards.
            App.ruleMgr.execute(m_updateBizObjRule, keyValue);
            return base.setupSelectedBizObj(keyValue, source);
        }

    }
}
