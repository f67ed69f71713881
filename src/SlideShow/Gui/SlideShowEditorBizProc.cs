/*
 * Business process for editing a slide-show tree whose nodes are either categories or slide-show
 * titles. Adding a node first sets a flag that decides which display type the new object gets,
 * then runs the base add, which builds the object through the create method here. New objects are
 * placed under the currently selected node and stamped with author and company. When the process
 * state asks for it, a blank new object is appended to the fetched list, and the category action
 * shares availability with the normal add action.
 */
using System;
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Alronia;
using Guid = Swaf.BGuid.Guid;

namespace SlideShow.Gui
{
    public class SlideShowEditorBizProc : Swaf.Gui.BaseBusinessProcess
    {
        /// <summary>
        /// Set by addNewCategory and addNewBizObj just before the base add, and read by
        /// createNewBizObj to choose the display type.
        /// </summary>
        protected bool m_creatingCategory = false;
        /// <summary>
        /// Passed as the second argument to the details rule.
        /// </summary>
        protected bool m_stripLeading = false;


        public SlideShowEditorBizProc(ActiveBizProc procState) : base(procState) { }


        protected override void setupRuleNames() {
            m_getBizObjListRule = "getSlideShows";
            m_getBizObjDetailsRule = "getSlideShowDetails";
            m_updateBizObjRule = "updateSlideShow";
            m_deleteBizObjRule = "deleteSlideShow";
        }


        public override Privileges CurrentEditPrivilege {
            get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageSlideShows"); }
        }


        protected override string BizObjTypeName {
            get { return "SlideShow"; }
        }


        public override IBizObj createNewBizObj() {
            // The current item's id becomes the parent of the new node.
            object parentId = getCurrentBizObjId();
            IBizObj bizObj = base.createNewBizObj();
            bizObj.put("id", new Guid());
            bizObj.put("parentId", parentId);
            // With the flag set the node gets "-Category"; otherwise "-SlideShowTitle".
            String suggestedDisplayType = m_creatingCategory ? "-Category" : "-SlideShowTitle";
            bizObj.put("suggestedDisplayType", suggestedDisplayType);
            bizObj.put("treeName", "SlideShow");
            bizObj.put("counts.author.id", CurrentUser.get("id"));
            bizObj.put("companyId", ActiveCompanyId);
            return bizObj;
        }


        public void addNewCategory() {
            m_creatingCategory = true;
            base.addNewBizObj();
        }


        public override void addNewBizObj() {
            m_creatingCategory = false;
            base.addNewBizObj();
        }


        protected override bool shouldCallGetBizObjDetailsRule(object[] ruleParams) {
            // Always. Slideshows have no records, it is simply a tree.
            return true;
        }


        protected override Object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort, bool fromRequestForParents) {
            return Cmn.EmptyObjectArray;
        }


        /// <summary>
        /// String keys are converted with Guid.TryParse before being sent, so the details rule
        /// receives the key and the strip flag.
        /// </summary>
        protected override object[] getDetailsBizRuleParameters(object keyValue) {
            if (keyValue is string)
                keyValue = Guid.TryParse((string)keyValue);
            return new object[] { keyValue, m_stripLeading };
        }


        protected override IBizObjList getListFromBizRuleResults(IResults rc) {
            IBizObjList list = base.getListFromBizRuleResults(rc);
            // When the process state's addNew value is true, a fresh object (built with the
            // current category flag) is appended after the fetched items.
            if (Cmn.IsTrue(m_procState.get("addNew"))) {
                list.Add(createNewBizObj());
            }
            return list;
        }


        protected override void setupActions() {
            base.setupActions();
            Actions.addAction(new GenericAction("AddNewCategory", false, addNewCategory, this));
        }


        /// <summary>
        /// The base update runs first so the AddBizObj availability copied to AddNewCategory is
        /// current.
        /// </summary>
        public override void updateActionState() {
            base.updateActionState();
            ((GenericAction)Actions["AddNewCategory"]).Availability =
                ((GenericAction)Actions["AddBizObj"]).Availability;
        }


    }
}
