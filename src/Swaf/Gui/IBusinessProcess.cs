using Swaf.BizObj;
using Swaf.Security;

namespace Swaf.Gui
{
    ///<summary>A business process that manages a list of biz objs and the current one.</summary>
    public interface IBusinessProcess
    {
        /// <summary>
        /// Identifies the process.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// The business object currently selected.
        /// </summary>
        IBizObj CurrentBizObj { get; }

        /// <summary>
        /// The list the process works on.
        /// </summary>
        IBizObjList SourceBizObjs { get; }

        /// <summary>
        /// Shows data as strongly as level requires.
        /// </summary>
        void showData( ForceLevel level );

        /// <summary>
        /// The actions the process offers.
        /// </summary>
        Actions Actions { get; }

        /// <summary>
        /// True once the list has been fetched.
        /// </summary>
        bool RetrievedBizObjList { get; }

        /// <summary>
        /// True once the current object has been fetched.
        /// </summary>
        bool RetrievedCurrentBizObj { get; }

        /// <summary>
        /// Clears the fetched data so that it is fetched again.
        /// </summary>
        void clearRetrievedData();

        /// <summary>
        /// Criteria used to filter and sort the list.
        /// </summary>
        IBizObj FilterSortCriteria { get; set; }

        /// <summary>
        /// Returns the object with the given key.
        /// </summary>
        IBizObj getBizObj( object keyValue );

        /// <summary>
        /// Saves the current object.
        /// </summary>
        void updateBizObj();

        /// <summary>
        /// When the flag is true only the views are refreshed.
        /// </summary>
        void updateBizObj( bool refreshViewsOnly );

        /// <summary>
        /// Saves the given object and returns the results.
        /// </summary>
        IResults updateBizObj( IBizObj obj );

        /// <summary>
        /// Saves several changed objects at once.
        /// </summary>
        void updateBizObjs( IBizObjList bizObjs );

        /// <summary>
        /// Clears the data of the dependent processes so that it is fetched again.
        /// </summary>
        void refreshData();

        /// <summary>
        /// Returns the list of the children of the given parent.
        /// </summary>
        IBizObjList getSourceBizObjsForParent( object parentId );

        /// <summary>
        /// Deletes the object with the given key.
        /// </summary>
        void deleteBizObj( object keyValue );

        /// <summary>
        /// Selects an object; source is the caller.
        /// </summary>
        IBizObj selectBizObj( object keyValue, object source );

        /// <summary>
        /// Creates a new object.
        /// </summary>
        IBizObj createNewBizObj();

        /// <summary>
        /// True when editing is allowed.
        /// </summary>
        bool CanEdit { get; }

        /// <summary>
        /// Reports which items were checked and unchecked.
        /// </summary>
        void bizObjCheckedChanged( IBizObjList uncheckedElements, IBizObjList checkedElements );

        /// <summary>
        /// The page currently shown.
        /// </summary>
        int CurrentPage { get; set; }

        /// <summary>
        /// The current user's edit privilege.
        /// </summary>
        Privileges CurrentEditPrivilege { get; }

        /// <summary>
        /// True when widgets of the given type are shown.
        /// </summary>
        bool IsChildTypeVisible( BizProcWidgetType childType );
    }
}
