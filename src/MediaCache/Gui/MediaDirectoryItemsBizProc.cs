using System;
using System.Collections.Generic;

using Swaf;
using Swaf.Gui;


using Swaf.BGuid;
using Swaf.Container;
using Swaf.Security;
using Swaf.BizRule;
using Swaf.BizObj;


#pragma warning disable 0108
namespace MediaCache.Gui
{
/// <summary>
/// A business process for displaying the items from a media directory
/// </summary>
public class MediaDirectoryItemsBizProc : Swaf.Gui.BaseBusinessProcess
{
#region members
    /// <summary>
    /// Key name for the selected directory items; nothing in this class reads or writes it.
    /// </summary>
    protected static string ss_dirItems = "SelectedDirectoryItems";
    /// <summary>
    /// Holds the elements that became checked in the latest checkbox change. Delete and move act on
    /// this set and clear it to null once the rule has run.
    /// </summary>
    protected Swaf.BizObj.IBizObjList m_checkedImages = null;
#endregion
#region constructor
    /// <summary>
    /// Constructs the business process
    /// </summary>
    /// <param name="procState">The data contained within the business process</param>
    public MediaDirectoryItemsBizProc(Swaf.Gui.ActiveBizProc procState)
        : base(procState)
    {
    }
#endregion

#region framework overrides
    /// <summary>
    /// Hook method for setting up the rules names used by the process when executing business rules.
    /// </summary>
    protected override void setupRuleNames()
    {
        // set the rule names
        m_getBizObjListRule = "getMediaItemsFromDirectory";
        // The update rule adds primary media. updateBizObj(true) in delete and move therefore runs
        // this rule before the list changes.
        m_updateBizObjRule = "addPrimaryMedia";
    }

    /// <summary>
    /// Define the privilege associated with this process.
    /// </summary>
    public override Swaf.Security.Privileges CurrentEditPrivilege
    {
        get { return base.CurrentPrincipal.getPrivilege("AppFunctions.MediaCacheManagement"); }
    }

    /// <summary>
    /// Get the parameters used when executing the rule used to get a list of files within the current directory.
    /// </summary>
    /// <param name="parentId">In this case the parent id is a string representation of a directory location e.g. 
    /// c:/images/holidays/summer where "c:/images" is a known cache and "holidays/summer" is a subdirectory</param>
    /// <param name="filterSort">A BizObj containing values by which to filter and sort</param>
    /// <returns>Parameters</returns>
    protected override object[] getBizObjListRuleParameters(object parentId, Swaf.BizObj.IBizObj filterSort)
    {
        // A parent id of the form "c:images/x" has every ':' turned into the platform directory
        // separator, so the directory rule gets a path relative to the cache and not a
        // drive-qualified one.
        if (parentId != null && parentId.ToString().Contains(":"))
            parentId = parentId.ToString().Replace(':', System.IO.Path.DirectorySeparatorChar);

        // The cache name comes from the "cid" process value. When that is null it falls back to
        // the company's default media catalog, which throws if that setting is missing.
        string cacheName = (string)m_procState.get("cid");
        //Check if cache name is empty try default media cache name.
        if (cacheName == null)
            cacheName = ActiveCompany.get("settings.defaultMediaCatalogName").ToString();

        // The order of the parameters must match the getMediaItemsFromDirectory rule: cache name,
        // then list type (files only, no subdirectories), then directory.
        return new object[] { cacheName, ImageListType.filesOnly, parentId };
    }

    /// <summary>
    /// Notification called by SWAF framework after a BizObjList has loaded and a checkbox state
    /// for an element has changed 
    /// e.g. one object was unchecked and another one checked.
    /// </summary>
    /// <param name="uncheckedElements">The list of elements whose checked status has changed from checked (true)
    /// to unchecked (false).</param>
    /// <param name="checkedElements">The list of elements whose checked status has changed from unchecked (false)
    /// to checked (true).</param>
    public override void bizObjCheckedChanged(Swaf.BizObj.IBizObjList uncheckedElements, Swaf.BizObj.IBizObjList checkedElements)
    {
        // Only the latest set of newly checked elements is kept. Earlier selections are replaced,
        // and unchecked elements are ignored.
        m_checkedImages = checkedElements;
    }
#endregion

    #region business process methods
    /// <summary>
    /// Delete the checked elements from the list. This first updates as a deletion causes a loss of changes to any 
    /// current object.
    /// </summary>
    public override void deleteBizObj()
    {
        //First check any pending changes
        updateBizObj(true);
        // With nothing checked, the pending update still runs but no images are removed and the
        // list is not refreshed.
        if (m_checkedImages != null && m_checkedImages.numElements > 0)
        {
            // The rule result is not inspected, so the list is refreshed even when removal fails.
            Swaf.IResults results = App.ruleMgr.execute("removeImages", this.ActiveCacheName, m_checkedImages);            
            // The selection is cleared before reloading, so the reloaded items do not act on stale
            // entries.
            m_checkedImages = null;
            getBizObjList();
            forceParentBizProcUpdates();
            showData(Swaf.Gui.ForceLevel.mustShowGetAllDataIfNeeded);
        }
    }
    /// <summary>
    /// Add the item to a selected list. 
    /// </summary>
    protected void addToSelected(object itm)
    {
        // itm is cast with "as", so anything that is not a string is passed on as null.
        selectBizObj(itm as string, this);
    }
    /// <summary>
    /// Move the selected images between directories within the cache.
    /// </summary>
    /// <param name="dirName">The name of the directory in which to move the images</param>
    public void moveSelectedToDir(object dirName)
    {
        // Pending edits are saved first, because reloading the list after the move would drop
        // them.
        updateBizObj(true);
        if (m_checkedImages != null && m_checkedImages.numElements > 0)
        {
            // dirName is passed through unchanged as the target directory within the same cache.
            Swaf.IResults results = App.ruleMgr.execute("moveImagesToDirectory", ActiveCacheName, m_checkedImages, dirName);
            m_checkedImages = null;
            getBizObjList();
            forceParentBizProcUpdates();
            showData(Swaf.Gui.ForceLevel.mustShowGetAllDataIfNeeded);
        }
    }

    /// <summary>
    /// Resolves the cache name the same way the list parameters do: "cid" first, then the company
    /// default.
    /// </summary>
    protected string ActiveCacheName
    {
        get
        {
            string rtnval = (string)m_procState.get("cid");
            //Check if cache name is empty try default media cache name.
            if (rtnval == null)
                rtnval = ActiveCompany.get("settings.defaultMediaCatalogName").ToString();

            return rtnval;
        }
    }

    /// <summary>
    /// Show the process data within its views
    /// </summary>
    /// <param name="level">The <see cref="Swaf.Gui.ForceLevel"/> at which to show the data.</param>
    public override void showData(ForceLevel level)
    {
        // see if we have to inofrm and MediaItemsListDisplays of the cache data
        IBizObj cache = m_procState.get("cache") as IBizObj;
        // List displays are told about the media library only once a "cache" object is present in
        // the process state.
        if (cache != null)
        {
            List<IBizObjListDisplay> displays = m_procState.getListDisplays();
            if (displays != null)
            {
                foreach (IBizObjListDisplay display in displays)
                {
                    if (display is IMediaItemListDisplay)
                        ((IMediaItemListDisplay)display).ActiveMediaLibrary = cache;
                }
            }
        }

        // Displays receive the library before the base class renders, so images resolve against
        // the current cache.
        base.showData(level);
    }

    /// <summary>
    /// Set the size of the images onscreen by updates the list displays.
    /// </summary>
    /// <param name="size">The proposed size for the images</param>
    protected void setImageSize(Object size)
    {
        // Only displays that implement IMediaItemListDisplay take a size; all others are skipped.
        List<IBizObjListDisplay> displays = m_procState.getListDisplays();
        if (displays != null)
        {
            foreach (IBizObjListDisplay display in displays)
            {
                if (display is IMediaItemListDisplay)
                    ((IMediaItemListDisplay)display).ImageSize = size;
            }
        }
    }

    /// <summary>
    /// Create a new article from the selected (checked) image objects
    /// </summary>
    protected void createArticleFromSelected()
    {
    }
    /// <summary>
    /// override an caused the setting of the image sizes which are defined by the xml configuration of the media
    /// cache
    /// </summary>
    public override void updateActionState()
    {
        base.updateActionState();
        IBizObj bobj = m_procState.get("cache") as IBizObj;
        if (bobj != null)
        {
            // The SetImageSize action must already exist, because setupActions registers it.
            // Otherwise the indexer throws.
            IAction actItem = ((Dictionary<string, IAction>)Actions)["SetImageSize"];
            // Only the first scaling's adjustments are offered. If that path is missing, cacheAdj
            // is null and the foreach throws.
            IBizObjList cacheAdj = bobj.get("scalings.[0].adjustments") as IBizObjList;
            // create the parameters
            List<IActionParameter> paramList = new List<IActionParameter>();
            foreach (IBizObj bAdj in cacheAdj)
            {
                // Only adjustments marked goodForGeneralPreview become size options, listed by
                // name in configuration order.
                if ((bool)bAdj.get("goodForGeneralPreview"))
                    paramList.Add(new GenericActionParam(bAdj.get("name").ToString()));
            }
            ((GenericAction)actItem).ValidParameterOptions = paramList;
        }
    }

    /// <summary>
    /// Hook method for setting up the actions defined by the process.
    /// </summary>
    /// <remarks>This method should be overridden and should populate the Actions collection with IAction types.
    /// The passed in ActionTable parameter is a strongly typed Dictionary<string, IAction>.</remarks>
    protected override void setupActions()
    {
        base.setupActions();

        // setup the standard GenericAction actions
        Actions.addAction(new GenericAction("AddToSelected", 
            true, (CurrentEditPrivilege > Swaf.Security.Privileges.None), 
            this, new Swaf.Gui.ActionParamTrigger(this.addToSelected)));

        // Move, like AddToSelected, is enabled only for users with more than no access to media
        // cache management.
        Actions.addAction(new GenericAction("Move",
            true, (CurrentEditPrivilege > Swaf.Security.Privileges.None),
            this, new Swaf.Gui.ActionParamTrigger(this.moveSelectedToDir)));

        // Changing the preview size needs no privilege, because it affects only the display.
        Actions.addAction(new GenericAction("SetImageSize",
            true, true,
            this, new Swaf.Gui.ActionParamTrigger(this.setImageSize)));
    }
    #endregion
}//end MediaDirectoryItemsBizProc
}
#pragma warning restore
