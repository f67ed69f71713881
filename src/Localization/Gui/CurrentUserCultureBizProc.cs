/*
 * Lets the user pick a display culture from every translation, including the built-in one, and
 * applies the choice to the resource manager. getCurrentBizObj looks up the translation id stored
 * in the applied culture, so the list's current item follows the active culture.
 */
using System.Web;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;

using Alronia;

namespace Localization.Gui
{
    internal class CurrentUserCultureBizProc : BaseBusinessProcess
    {
        public CurrentUserCultureBizProc(ActiveBizProc procState) : base(procState) {}

        public override void initialize()
        {
 	        base.initialize();
            // Called here so the current item reflects the active culture from the start.
            getCurrentBizObj();
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getAllTranslationsIncludingBuiltIn";
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            // The list rule takes no arguments, and shouldCallGetBizObjListRule runs it whatever
            // the parent.
            return new object[] { };
        }

        protected override void getBizObjList()
        {
            base.getBizObjList();
        }

        protected override IBizObj setupSelectedBizObj(object keyValue, object source)
        {
            // Records in the session that the user has made a selection.
            App.sessionData["UserSelectedCulture"] = true;
            IBizObj ret = base.setupSelectedBizObj(keyValue, source);
            IBizObj cult = App.bizObjMgr.create("Culture");
            string mscultureName = (string)ret["language.iso6391"];

            // Some two-letter codes get a fuller .NET culture name, e.g. "ja" becomes "ja-JP";
            // others such as "fr" pass through unchanged.
            if (mscultureName == "zh")
                mscultureName = "zh-CHS";
            else if (mscultureName == "ko")
                mscultureName = "ko-KR";
            else if (mscultureName == "ja")
                mscultureName = "ja-JP";
            else if (mscultureName == "tl")
                mscultureName = "";

            cult["dotNetBaseCulture"] = mscultureName;
            cult["browserCode"] = ret["language.iso6391"];
            cult["translationId"] = ret["id"];
            App.resMgr.CurrentCulture = cult;


            return ret;
        }

        protected override void getCurrentBizObj()
        {
            this.m_currentBizObj = this.SourceBizObjs.search("id", App.resMgr.CurrentCulture["translationId"]);
            this.m_retrievedCurrentBizObj = true;
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return Privileges.Delete; }
        }

        protected override bool shouldCallGetBizObjListRule(object parentBizObjId)
        {
            return true;
        }
    }
}
