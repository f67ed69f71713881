/*
 * A widget listing biz objs from a cursor on behalf of a business process. Selection is read and
 * written as one biz obj, as a key value, or as a list. getSelectedBizObjs returns nothing, so it
 * fills the list the caller passes in. Update, delete and add events each report a single biz obj.
 */
using Swaf.BizObj;
using Swaf.Security;

namespace Swaf.Gui
{
    ///<summary>A widget that displays a list of biz objs.</summary>
    public interface IBizObjListDisplay : IWidget
    {
        void showBizObjs( IBusinessProcess bizProc, IBizObjCursor list, bool inContextOfOwnSelect );

        IBizObj SelectedBizObj { get; set; }

        object SelectedBizObjKeyValue { get; set; }

        void getSelectedBizObjs( IBizObjList selected );

        void setSelectedBizObjs( IBizObjList selected );

        /// <summary>
        /// Takes a cursor like showBizObjs, but without the business process or the own-select
        /// flag.
        /// </summary>
        void updateBizObjs( IBizObjCursor cur );

        void refresh();

        Privileges EditPrivilege { get; set; }

        string MaxElements { get; set; }

        bool DrivenByBizProc { get; set; }

        event BizObjSelectedInfo BizObjSelected;

        event BizObjChanged BizObjUpdated;

        event BizObjChanged BizObjDeleted;

        event BizObjChanged BizObjAdded;
    }
}
