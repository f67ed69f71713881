using System;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using Swaf;
using Alronia;
using Guid = Swaf.BGuid.Guid;

namespace Categories.Gui
{
  /// <summary>
  /// Business calculator for the gui_activeBpVisuals/CategoriesGroup/AutoFindBizObjCategoriesBizProc activeBpVisual.
  /// </summary>
  public class AutoFindBizObjCategoriesBizProc : BaseBusinessProcess
  {



    /// <summary>
    /// Create our root ActiveBizProc.
    /// </summary>
    public AutoFindBizObjCategoriesBizProc( ActiveBizProc procState )
      : base( procState )
    {
    }


    /// <summary>
    /// Setup the rule names unique to this business process.
    /// </summary>
    protected override void setupRuleNames()
    {
      m_getBizObjListRule = "getCategorySetCategories";
      m_updateBizObjRule = "updateCategorySetCategory";
      m_deleteBizObjRule = "deleteCategorySetCategory";

    }


    /// <summary>
    /// Get the edit privileges, taken from the parent business process when there is one.
    /// </summary>
    public override Privileges CurrentEditPrivilege
    {
      get
      {
        // Edit is the default when no parent process is reachable through "pid"; a parent's
        // privilege takes its place.
        Privileges retval = Privileges.Edit;

        if ( m_procState != null )
        {
          ActiveBizProc articleSpec = m_procState.getParentBizProc( "pid" );
          if ( articleSpec != null )
            retval = articleSpec.BizProc.CurrentEditPrivilege;
        }
        return retval;
      }
    }


    protected override object[] getBizObjListRuleParameters( object parentId, IBizObj filterSort )
    {
      return new object[] { parentId, false };
    }




    /// <summary>
    /// When the user can edit, an extra blank category is added at the end of the list as the row
    /// for entering a new one.
    /// </summary>
    protected override void getBizObjList()
    {
      base.getBizObjList();

      if ( m_bizobjs != null && CanEdit )
      {
        m_bizobjs.Add( createNewBizObj() );
      }
    }

    /// <summary>
    /// The parent id is the category set of the item, and falls back to the base calculation when
    /// no set is returned.
    /// </summary>
    protected override object[] calculateParentBizObjIds()
    {
      IBizObj categorySet = getCategorySet();
      if ( categorySet != null )
        return new object[] { categorySet["id"] };
      else
        return base.calculateParentBizObjIds();
    }




    /// <summary>
    /// Calls "createNewCategorySetIfNotExist", so reading the set can create one; the item type
    /// defaults to "Article" when none is given.
    /// </summary>
    protected IBizObj getCategorySet()
    {
      object pid = m_procState["pid"];
      string bizObjType = m_procState["bizObjType"] as string;
      if ( Cmn.IsEmpty( bizObjType ) )
        bizObjType = "Article";
      IResults result = App.ruleMgr.execute( "createNewCategorySetIfNotExist", pid, "Index", true, bizObjType );

      return result.CallResults as IBizObj;
    }



    protected override object[] getUpdateBizRuleParameters( IBizObj bizObj )
    {
      return new object[] { getCategorySet(), bizObj, false };
    }



    public override IBizObj createNewBizObj()
    {
      IBizObj retval = App.bizObjMgr.create( "Category" );
      retval["id"] = new Guid();
      // The new category is tied to the first parent id, which is the item's category set whenever
      // one exists.
      retval["categorySetId"] = ( calculateParentBizObjIds() )[0];
      return retval;
    }




    public override IBizObj selectBizObj( object keyValue, object source )
    {
      IBizObj retval = base.selectBizObj( keyValue, source );
      ActiveBizProc pushCriteria = m_procState.getParentBizProc( "pushCriteria" );

      // The chosen category always becomes current. A selection from elsewhere also pushes a
      // filter on it to the parent process, when there is one, and clears its data so it is
      // fetched again; selections this process makes itself push nothing.
      if ( pushCriteria != null && source != this )
      {

        IBizObj filterSort = App.bizObjMgr.create( "FilterSortOptions" );
        filterSort["filterIsAnd"] = false;
        IBizObjList filterList = filterSort["filterOptions"] as IBizObjList;

        IBizObj option = filterList.insertNew();
        option["field"] = "cat.categoryId";
        option["criteria"] = "=";
        option["value"] = CurrentBizObj["id"];


        pushCriteria.BizProc.FilterSortCriteria = filterSort;
        pushCriteria.BizProc.clearRetrievedData();

      }

      return retval;
    }

  }
}
