/*
 * Base class for a GUI business process. It loads a list of business objects and one current
 * object, either through named business rules or from state that a parent process holds, and shows
 * them in list, detail and pager displays. CurrentBizObj and SourceBizObjs load their data on
 * first access and keep it in m_currentBizObj and m_bizobjs until clearRetrievedData drops it. The
 * selection is stored as "id", "prevId" and "pid" entries on the ActiveBizProc. When the selected
 * id changes, clearDependentChildBizProcs makes the child processes reload their data. Subclasses
 * supply the rule names and CurrentEditPrivilege, and initialize must run before any action is
 * used.
 */
using System; 
using System.Collections.Generic; 

using Swaf; 
using Swaf.BGuid; 
using Swaf.Logging; 
using Swaf.BizObj; 
using Swaf.BizRule; 
using Swaf.Container; 

using Swaf.Security; 

namespace Swaf.Gui
{
  /// <summary>
  /// Subclasses set the rule-name fields in setupRuleNames. Leaving a rule name unset turns the
  /// matching fetch or write step off rather than raising an error: for example, deleteBizObj then
  /// does nothing and updateBizObj(IBizObj) returns null.
  /// </summary>
  public abstract class BaseBusinessProcess : IBusinessProcess, IBusinessProcessInternal {

    /// <summary>
    /// Filled by setupActions. updateActionState looks actions up by name, so every name it uses
    /// must already be registered here.
    /// </summary>
    protected Actions m_actions = new Actions(); 
    /// <summary>
    /// The active process. It holds the key/value entries this class reads and writes ("id",
    /// "prevId", "pid", "lastPid", "mlpid", "masterList") and gives access to displays, offline
    /// state and BPC.
    /// </summary>
    protected ActiveBizProc m_procState; 

    /// <summary>
    /// Cached data. Null means not loaded yet, and the property getters then fetch it again.
    /// </summary>
    protected IBizObj m_currentBizObj;
    protected IBizObjList m_bizobjs; 
    protected IBizObj m_filterSortCriteria; 

    /// <summary>
    /// These two flags say whether the cached list and the current object came from a real
    /// retrieval. updateActionState only touches the move actions after the list has been
    /// retrieved.
    /// </summary>
    protected bool m_retrievedBizObjList; 
    protected bool m_retrievedCurrentBizObj; 
    /// <summary>
    /// Set to true by validateBizObj whenever a validation finds errors.
    /// </summary>
    protected bool m_hadValidationErrors; 
    protected bool m_beenInitialized; 

    /// <summary>
    /// Business-rule names, set by the subclass in setupRuleNames.
    /// </summary>
    protected string m_getBizObjDetailsRule; 
    protected string m_getBizObjListRule;
    protected string m_getMasterBizObjListRule;
    protected string m_deleteBizObjRule; 
    protected string m_updateBizObjRule; 
    protected string m_bizObjListCheckedChangedRule; 

    /// <summary>
    /// A value of zero means undecided. The MasterDataOption getter settles it on first read and
    /// keeps any nonzero result.
    /// </summary>
    protected MasterDataOption m_masterDataOption; 

    /// <summary>
    /// A static count of showData calls per process id, shared by all instances.
    /// resetShowDataCounts must create the dictionary before incrementCount is first called.
    /// </summary>
    public static Dictionary<String, Int32> ShowDataCounts; 

    public BaseBusinessProcess(ActiveBizProc procState) {
      m_procState = procState;
    }
    /// <summary>
    /// The order matters. Actions must exist before updateActionState indexes them. Rule names must
    /// be set before it too, because it reads MasterDataOption, which caches its choice based on
    /// m_getMasterBizObjListRule.
    /// </summary>
    public virtual void initialize() { 

      setupActions(); 
      setupRuleNames(); 
      updateActionState(); 

      m_beenInitialized = true; 
    }
    protected abstract void setupRuleNames(); 
    #region IBusinessProcessInternal Members 
    public string Id { 
      get { 
        return State.Id; 
      }
    }
    /// <summary>
    /// An add in progress takes precedence, so displays show the new unsaved object. Otherwise the
    /// current object is loaded lazily. If loading yields null, the next access tries again.
    /// </summary>
    public virtual IBizObj CurrentBizObj {
      get {
        if (State.InProgressAddBizObj != null) { 
          return State.InProgressAddBizObj; 
        }
        if (m_currentBizObj == null) {
          getCurrentBizObj(); 
        }
        return m_currentBizObj; 
      }
    }
    /// <summary>
    /// Loaded lazily by getBizObjList. A null result is not cached, so every access while it stays
    /// null starts another fetch.
    /// </summary>
    public IBizObjList SourceBizObjs {
      get {
        if (m_bizobjs == null) {
          getBizObjList(); 
        }
        return m_bizobjs; 
      }
    }    
    /// <summary>
    /// Checked in this order: a master-list rule name, then an IBizObjList stored under
    /// "masterList" by a parent, otherwise none.
    /// </summary>
    public MasterDataOption MasterDataOption { 
      get { 
        if (m_masterDataOption == 0) { 
          if (!Cmn.IsEmpty(m_getMasterBizObjListRule)) {
            m_masterDataOption = MasterDataOption.listFromRule; 
          }else if (m_procState.get("masterList") is IBizObjList) { 
            m_masterDataOption = MasterDataOption.listFromParentBizProc; 
          }else{ 
            m_masterDataOption = MasterDataOption.none; 
          }
        }
        return m_masterDataOption; 
      }
    }
    /// <summary>
    /// Wraps the loaded base list and a master list in a MasterBaseBizObjList and replaces
    /// m_bizobjs with it. This happens only when a base list exists and the master option is not
    /// none. If the rule returns something other than a list, the master list passed on is null.
    /// The field linking the two lists comes from the state entry "baseListFieldNameforMaster", and
    /// blank base objects are made through createNewBizObj.
    /// </summary>
    protected virtual void setupMasterBizObjList() { 
      IBizObjList ml = null;
      IBizObjList bl = m_bizobjs; 
      if (bl != null && MasterDataOption != MasterDataOption.none){
        // The MasterDataOption property was read just above, so the field is already resolved
        // here.
        if (m_masterDataOption == MasterDataOption.listFromRule){ 
          Object mlpid = m_procState.get("mlpid"); 

          IResults results = App.ruleMgr.execute(m_getMasterBizObjListRule,
              getMasterBizObjListBizRuleParams(mlpid)); 
          if (results.CallResults is IBizObjList) { 
            ml = results.CallResults as IBizObjList; 
          }
        }else{ 
          ml = m_procState.get("masterList") as IBizObjList; 

        }
        prepareForMasterList(ref ml, ref bl);
        IBizObjList mbl = 
          new MasterBaseBizObjList(MasterDataDisplayOption, 
              ml, bl, (string)State.State.get("baseListFieldNameforMaster"), 
              new CreateBlankBase(createNewBizObj)); 
        m_bizobjs = mbl; 
      }
    }
    /// <summary>
    /// Defaults to blended. A string in state is parsed with Enum.Parse, which throws for an
    /// unknown name, and the enum value is written back so later reads skip the parsing.
    /// </summary>
    protected virtual MasterBaseBizObjListDisplayOption 
      MasterDataDisplayOption { 
      get { 
        MasterBaseBizObjListDisplayOption rval = 
          MasterBaseBizObjListDisplayOption.blended; 
        Object dispOpt = State.State.get("masterDataDisplay"); 
        if (dispOpt is String) { 
          State.State.put("masterDataDisplay", 
              rval = (MasterBaseBizObjListDisplayOption) 
              Enum.Parse(typeof(MasterBaseBizObjListDisplayOption), 
                (string)dispOpt)); 
        }else if (dispOpt is MasterBaseBizObjListDisplayOption) { 
          rval = (MasterBaseBizObjListDisplayOption)dispOpt; 
        }
        return rval; 
      } 
      set { 
        State.State.put("masterDataDisplay", value); 
      }
    }
    /// <summary>
    /// Hook that runs before wrapping. The ref parameters let a subclass replace either list. The
    /// default does nothing.
    /// </summary>
    protected virtual void prepareForMasterList(ref IBizObjList masterList,
        ref IBizObjList baseList) { 
      
    }
    /// <summary>
    /// By default the master-list rule receives only the stored "mlpid" value.
    /// </summary>
    protected virtual object[] getMasterBizObjListBizRuleParams(object mlpid) {
      object[] rval = new object[]{mlpid}; 
      return rval; 
    }

    /// <summary>
    /// Adds up MaxElements across all list displays and skips values that are not numbers or are
    /// not positive. For example, "10", "abc" and "5" give 15; if no value is usable the result is
    /// 0.
    /// </summary>
    protected Int32 calculatePagingSize(List<IBizObjListDisplay> listDisplays) { 
      Int32 pagingSize = 0; 

      Int32 pSize ; 
      foreach (IBizObjListDisplay dis in listDisplays) { 
        pSize = -1; 
        if (Int32.TryParse(dis.MaxElements, out pSize) && pSize > 0) { 
          pagingSize += pSize; 
        }
      }

      return pagingSize; 
    }

    /// <summary>
    /// When the state flag "itsMe" is true, nothing is shown. ultraLevel resets the retrieved flags
    /// but keeps the cached objects.
    /// </summary>
    public virtual void showData(ForceLevel level) {
      if (State.State.get("itsMe") is bool && 
          (bool)State.State.get("itsMe")) { 
        return; 
      }

      if (level == ForceLevel.ultraLevel) { 
        m_retrievedBizObjList = false; 
        m_retrievedCurrentBizObj = false; 
      }

      String bizProcPid1 = m_procState.BizProc.Id; 
      incrementCount(bizProcPid1); 

      updateActionState();
      // Lists are refreshed for every level except noForce and topLevel. Under noForce they are
      // refreshed only when a list is already loaded, so that level never starts a list fetch.
      if ((level != ForceLevel.noForce && 
            level != ForceLevel.topLevel) || 
          (level == ForceLevel.noForce && m_bizobjs != null)) {

        List<IBizObjListDisplay> lists = m_procState.getListDisplays();
        if (lists != null && SourceBizObjs != null){
          IBizObjCursor cursor = SourceBizObjs.createCursor();

          List<IPaginationDisplay> paginators = m_procState.getPagerDisplays(); 
          if (paginators != null) { 
            Int32 pagingSize = calculatePagingSize(lists); 

            Object pid = m_procState.get("pid"); 

            // A new parent id sends paging back to page 0, and lastPid records it for the next
            // call.
            if (pid != m_procState.get("lastPid")) { 
              this.CurrentPage = 0; 
              m_procState.put("lastPid", pid); 
            }
            foreach (IPaginationDisplay pag in paginators) { 
              pag.setupPagination(SourceBizObjs.numElements, pagingSize, 
                  CurrentPage); 
            }
            // Jumps the cursor to the start of the current page. For example, page 2 with a paging
            // size of 15 starts at element 30.
            if (cursor.numElements >0) { 
              cursor.moveTo(this.CurrentPage * pagingSize); 
            }
          }
          foreach (IBizObjListDisplay list in lists)
          {
            // Displays become read-only whenever CanEdit is false, even if the privilege alone
            // would allow updates.
            list.EditPrivilege = CanEdit ? CurrentEditPrivilege : Privileges.readOnly;
            IBizObjList sourceBizObjListx = SourceBizObjs;
            // For a master/base list, the elements of the base list are marked as selected in the
            // display.
            if (sourceBizObjListx is MasterBaseBizObjList) {
              MasterBaseBizObjList egg = (MasterBaseBizObjList) sourceBizObjListx; 
              list.setSelectedBizObjs(egg.BaseList);
            }
            list.SelectedBizObjKeyValue = CurrentBizObjKeyValue;
            
            list.showBizObjs(cursor);
          }
        }
        
      }
      // Details are redrawn at every force level except noForce. Under noForce they are redrawn
      // only when an object is cached or being added. At the other levels, reading CurrentBizObj
      // may start a fetch.
      if (level == ForceLevel.ultraLevel ||
          level == ForceLevel.topLevel || 
          level == ForceLevel.bottomLevel ||
          (level == ForceLevel.noForce && 
           (m_currentBizObj != null || State.InProgressAddBizObj != null)))
      {
        List<IBizObjDisplay> displays = m_procState.getDetailsDisplays();
        if (displays!= null){
          foreach ( IBizObjDisplay display in displays){
            display.EditPrivilege = CanEdit ? CurrentEditPrivilege : 
              Privileges.readOnly;
            display.displayBizObj(CurrentBizObj); 
          }
        }
      }

      basicLog("showData"); 
      m_procState.getActionTriggers(); 
      
    }
    /// <summary>
    /// Uses the key of the cached object first, then the stored "id", and finally the first list
    /// element's key through getCurrentBizObjId.
    /// </summary>
    protected virtual object CurrentBizObjKeyValue { 
      get { 
        Object cid = m_currentBizObj == null ? m_procState.get("id") : 
          m_currentBizObj.KeyValue;
        if (cid == null) { 
          cid = getCurrentBizObjId(); 
        }
        return cid;
      }
    }
    public Actions Actions {
      get {
        return m_actions; 
      }
    }
    public bool RetrievedBizObjList { 
      get { 
        return m_retrievedBizObjList; 
      }
    } 
    public bool RetrievedCurrentBizObj {
      get { 
        return m_retrievedCurrentBizObj; 
      }
    }
    /// <summary>
    /// Stored in the offline state so it survives between requests. It is 0 when absent, and a
    /// stored value must be an Int32 for the cast to work.
    /// </summary>
    public Int32 CurrentPage { 
      get { 
        Int32 rval = 0; 
        if (State.State.containsField("CurrentPage")) {
          rval = (Int32)State.State.get("CurrentPage"); 
        }
        return rval; 
      }
      set { 
        State.State.put("CurrentPage", value); 
      }
    }
    protected BizProcOfflineState State { 
      get { 
        return m_procState.OfflineState; 
      }
    }
    #endregion 
    #region Get and Show Data Methods
    /// <summary>
    /// Returns the stored "id", or else the key of the first list element. It returns null for a
    /// missing or empty list. On an exception the failure message is posted and whatever was found
    /// before is returned.
    /// </summary>
    protected virtual object getCurrentBizObjId() { 
      object currId = null; 
      try { 
        currId = m_procState.get("id"); 
        if (currId == null && SourceBizObjs != null 
            && SourceBizObjs.numElements != 0) {
          currId = SourceBizObjs[0].KeyValue; 
        }
      }catch (Exception e) { 
        processSystemException(e); 
      }
      return currId; 
    }
    /// <summary>
    /// Hook that decides whether the details rule runs. A subclass can return null from
    /// getDetailsBizRuleParameters to skip the call.
    /// </summary>
    protected virtual bool shouldCallGetBizObjDetailsRule(object[] ruleParams) { 
      return ruleParams != null; 
    }
    /// <summary>
    /// Runs the details rule with the key and returns its result when that result is an IBizObj,
    /// otherwise null. It also returns null when no details rule is named.
    /// </summary>
    public virtual IBizObj getBizObj(object keyValue) {
      if (!Cmn.IsEmpty(m_getBizObjDetailsRule)) { 
        BizProcInfo bizProcInfo = m_procState.BizProc; 
        String bizProcPid = bizProcInfo.Id; 
        String pid = this.Id; 
        object[] parameters = getDetailsBizRuleParameters(keyValue); 
        IResults results = App.ruleMgr.execute(m_getBizObjDetailsRule, 
            parameters); 
        Exception ex = results.ExceptionInfo; 
        IBizObj bizobj = results.CallResults as IBizObj; 
        return bizobj; 
      }
      return null; 
    }
    /// <summary>
    /// Tries four sources in turn. First, a completely dependent parent whose DataId is "current"
    /// (in any case) supplies the object from state. Next comes the details rule, then a key search
    /// in the list, and finally the first list element. A found object's key then becomes "id".
    /// </summary>
    protected virtual void getCurrentBizObj() {
      try { 
        ParentBizProcInfo ppinfo = getCompletlyDependentParent(); 
        IBizObj cbizObj; 
        if (ppinfo != null && ppinfo.DataId.ToLower() == "current") { 
          cbizObj = m_procState.get(ppinfo.DataId) as IBizObj; 
          if ((m_currentBizObj = cbizObj) != null) { 
            m_retrievedCurrentBizObj = true; 
            return; 
          }
        }
        object currId = getCurrentBizObjId(); 

        // A null check rather than an emptiness check. An empty rule name enters this branch,
        // getBizObj returns null, and the first-element fallback below applies.
        if (m_getBizObjDetailsRule != null) { 
          object[] ruleParams = getDetailsBizRuleParameters(currId); 
          if (shouldCallGetBizObjDetailsRule(ruleParams)) { 
            m_currentBizObj = getBizObj(currId); 
          }
          // Marked as retrieved even when the rule produced no object.
          m_retrievedCurrentBizObj = true; 
        }else if (currId != null && SourceBizObjs != null) { 
          if (SourceBizObjs is MasterBaseBizObjList) {
            m_currentBizObj = 
              ((MasterBaseBizObjList)SourceBizObjs).search(
                  SourceBizObjs.objectType.KeyFieldNames, currId, false, true); 
          }else { 
            m_currentBizObj = 
              SourceBizObjs.search(SourceBizObjs.objectType.KeyFieldNames, currId); 
          }
          if (m_currentBizObj != null) { 
            m_retrievedCurrentBizObj = true; 
          }
        }
        // Uses the field, so no list fetch starts here. With an empty or unloaded list the current
        // object stays null.
        if (m_currentBizObj == null && m_bizobjs != null && 
            m_bizobjs.numElements != 0) { 
          m_currentBizObj = m_bizobjs[0]; 
          m_retrievedCurrentBizObj = true; 
        }
        // "prevId" is only overwritten when an id existed, so it keeps the last real selection.
        if (m_currentBizObj != null) { 
          if (m_procState.get("id") != null) { 
            m_procState.put("prevId", m_procState.get("id")); 
          }
          m_procState.put("id", m_currentBizObj.KeyValue); 
        } 

        // Children are cleared only when the id actually changed. For example, a move from 5 to 7
        // clears them, while reloading 7 keeps their data.
        if (m_retrievedCurrentBizObj && 
            m_currentBizObj != null && 
            m_procState.get("id") != null && 
            !m_procState.get("id").Equals( 
              m_procState.get("prevId"))) { 
          clearDependentChildBizProcs(); 
        }
      }catch (Exception e) { 
        processSystemException(e); 
      }
    } 
    /// <summary>
    /// For every dependent child, drops the cached parent field value on each link to this process.
    /// Links whose DataId is exactly "pid" (case-sensitive) also reset the child's "id". It then
    /// clears each child's data and repeats the same steps for that child's own children.
    /// </summary>
    protected internal virtual void clearDependentChildBizProcs() {
      basicLog("clearDependentchildBizProcs"); 
      
      List<ActiveBizProc> children = m_procState.BPC.getDependentBizProcs(Id);
      if (children != null) { 
        foreach (ActiveBizProc child in children) { 
          foreach (ParentBizProcInfo ppinfo in 
              child.OfflineState.ParentBizProcs.Values){ 
            if (ppinfo.ParentId == Id) { 
              App.Log.println(LoggingLevels.MethodTrace, 
                  "Clearing BizProc cache info. BizProc.Id='{0}' "+
                  "BizProc.ParentId='{1}' PrevCachedValue='{2}'", child.BizProc.Id, 
                  ppinfo.ParentId, ppinfo.ParentSelectedBizObjFieldValueCache); 

              ppinfo.ParentSelectedBizObjFieldValueCache = null; 

              if (ppinfo.ParentId == Id && 
                  String.Compare("pid", ppinfo.DataId, false) == 0) { 
                child.put("id", null); 
              }

            }
          }
          if (child.BizProc is BaseBusinessProcess) { 
            ((BaseBusinessProcess)child.BizProc).clearRetrievedData(); 
            ((BaseBusinessProcess)child.BizProc).clearDependentChildBizProcs(); 
          }
        }
      }
    }
    /// <summary>
    /// Only the caches and flags are dropped. "id" stays, so the next load selects the same object
    /// again.
    /// </summary>
    public virtual void clearRetrievedData() {
      m_retrievedBizObjList = false; 
      m_retrievedCurrentBizObj = false; 
      m_bizobjs = null; 
      m_currentBizObj = null; 
    }
    /// <summary>
    /// Replaces the exception with the generic "SystemFailure" message. No detail from the
    /// exception reaches the messenger.
    /// </summary>
    protected virtual void processSystemException(Exception e) { 
      displayMessage("SystemFailure"); 
    }
    /// <summary>
    /// Looks first at the field, then at the state key "fsCritera", and finally at the "options" of
    /// a "filterSort" parent. The parent is first made to pull its display edits with
    /// updateBizObj(true). A value taken from the parent is not cached, so every read repeats that
    /// refresh.
    /// </summary>
    public virtual Swaf.BizObj.IBizObj FilterSortCriteria { 
      get { 
        if (m_filterSortCriteria != null) {
          return m_filterSortCriteria; 
        }
        if ((m_filterSortCriteria = m_procState.OfflineState.State.get("fsCritera") as
              Swaf.BizObj.IBizObj) != null) { 
          return m_filterSortCriteria; 
        }
        ActiveBizProc ppinfo = m_procState.getParentBizProc("filterSort");
        Swaf.BizObj.IBizObj fsCriteria = null;
        if (ppinfo != null) { 
          ppinfo.BizProc.updateBizObj(true);
          Swaf.BizObj.IBizObj cri = ppinfo.BizProc.CurrentBizObj;
          if (cri != null) { 
            fsCriteria = cri.get("options") as Swaf.BizObj.IBizObj; 
          }
        }
        return fsCriteria;
      }
      set {
        m_filterSortCriteria = value;
        m_procState.OfflineState.State.put("fsCritera", value);
      }
    }
    /// <summary>
    /// A completely dependent parent supplies the list straight from state under its DataId, and
    /// the retrieved flag is then not set. With a list rule, a comma-separated "pid" is split, and
    /// each id is tried in order until one returns a non-empty list. For example, "4,9" tries 4
    /// first and then 9.
    /// </summary>
    protected virtual void getBizObjList() {
      try { 
        ParentBizProcInfo ppinfo = getCompletlyDependentParent(); 
        if (ppinfo != null) { 
          IBizObjList bizObjs = m_procState.get(ppinfo.DataId) as IBizObjList; 
          m_bizobjs = bizObjs; 
        }else if (m_getBizObjListRule != null) { 
          object[] parentIds = null;
          object pid = m_procState.get("pid"); 
          if (pid is String){
            String spid = (String) pid; 
            if (spid.IndexOf(',') != -1) {
              parentIds = spid.Split(','); 
            }
          }
          if (parentIds == null) { 
            parentIds = new object[] {pid}; 
          }
          IBizObj filterSort = FilterSortCriteria; 
          foreach (object parentId in parentIds) { 
            if (shouldCallGetBizObjListRule(parentId)) { 
              IResults results = App.ruleMgr.execute(m_getBizObjListRule, 
                  getBizObjListRuleParameters(parentId, filterSort)); 
              Exception ex = results.ExceptionInfo; 
              IBizObjList bizobjs = results.CallResults as IBizObjList; 
              // Each rule call overwrites the previous result. If every id gives an empty list,
              // the last result stays.
              m_bizobjs  = bizobjs; 
            }
            if (m_bizobjs != null && m_bizobjs.numElements > 0) { 
              break; 
            }
          }
          m_retrievedBizObjList = true; 
        }
        setupMasterBizObjList(); 
      }catch (Exception e) { 
        processSystemException(e); 
      }
    }
    /// <summary>
    /// A non-null parent id always allows the call. A null id allows it only when one of this
    /// process's widgets is a list widget that names this process's own id among its parent ids.
    /// </summary>
    protected virtual bool shouldCallGetBizObjListRule(object parentBizObjId) {
      bool shouldCall = true; 
      if (parentBizObjId == null) { 
        shouldCall = false; 
        foreach (String widgKey in m_procState.OfflineWidgetKeys) {
          WidgetOfflineState widgState = null; 
          if(m_procState.BPC.PageState.WidgetStates.TryGetValue(widgKey, out widgState)){ 
            foreach (String parentId in widgState.ParentBizProcIds) {
              if (widgState.BizProcWidgetType == BizProcWidgetType.list && 
                  String.Compare(m_procState.OfflineState.Id,parentId)== 0) { 
                return true; 
              }
            }
          }
        }
      }
      return shouldCall; 
    }
    #endregion 

    #region Action Related Methods 
    /// <summary>
    /// With a completely dependent parent, the shared list is edited in place. Checked elements are
    /// appended, and for each unchecked element the first entry with an equal key is removed, which
    /// requires the keys to implement IComparable. Otherwise the checked-changed rule runs, and any
    /// exception it reports is rethrown.
    /// </summary>
    public virtual void bizObjCheckedChanged(IBizObjList uncheckedElements, 
        IBizObjList checkedElements) { 
      ParentBizProcInfo ppinfo = getCompletlyDependentParent(); 
      if (ppinfo != null) { 
        IBizObjList list = m_procState.get(ppinfo.DataId) as IBizObjList; 
        if (list != null) { 
          if (checkedElements != null) {
            foreach (IBizObj elem in checkedElements) { 
              list.Add(elem); 
            }
          }
          if (uncheckedElements != null) { 
            foreach (IBizObj elem in uncheckedElements) { 
              for (Int32 i = 0; i < list.numElements; i++) { 
                if (((IComparable)list[i].KeyValue).CompareTo(elem.KeyValue)==0)
                { 
                  list.removeAt(i); 
                  break; 
                }
              }
            }
          }
        }
      }
      else if (m_bizObjListCheckedChangedRule != null) { 
        Object pid = m_procState.get("pid"); 
        IResults results = App.ruleMgr.execute(m_bizObjListCheckedChangedRule, 
            getBizObjCheckedChangedBizRuleParameters(pid, uncheckedElements, 
              checkedElements)); 
        if (results.ExceptionInfo != null) {
          throw results.ExceptionInfo; 
        }
      }
    }
    protected virtual object[] getBizObjCheckedChangedBizRuleParameters(
        object parentBizObjId, IBizObjList uncheckedElements, 
        IBizObjList checkedElements) {
      return new object[] { parentBizObjId, uncheckedElements, checkedElements }; 
    }
    protected virtual object[] getDetailsBizRuleParameters(object keyValue) { 
      return new object[] { keyValue }; 
    }
    /// <summary>
    /// The filter/sort object is appended only when present, so the rule receives one or two
    /// arguments.
    /// </summary>
    protected virtual object[] getBizObjListRuleParameters(object parentId, 
        IBizObj filterSort) { 
      return (filterSort == null) ? 
        new object[]{parentId} : new object[]{parentId,filterSort}; 
    }
    protected virtual object[] getDeleteRuleParameters(object bizObjKey) {
      return new object[] { bizObjKey }; 
    }
    protected virtual object[] getUpdateBizRuleParameters(IBizObj bizObj) {
      return new object[] { bizObj }; 
    }
    /// <summary>
    /// Edit mode is in effect when the state holds a string under "EditModeSessionKey". That string
    /// is then used as a session-data key.
    /// </summary>
    protected virtual bool UsingEditModeForEdits { 
      get { 
        return State.State.get("EditModeSessionKey") is string; 
      }
    }    
    /// <summary>
    /// Requires at least readUpdate privilege. In edit mode, the session entry named by
    /// "EditModeSessionKey" must also be true.
    /// </summary>
    public virtual bool CanEdit { 
      get { 
        bool rval = CurrentEditPrivilege >= Privileges.readUpdate ; 
        if (rval == true &&UsingEditModeForEdits) {
          rval = Cmn.IsTrue(App.sessionData[State.State.get("EditModeSessionKey")]);
        }
        return rval; 
      }
    }
    protected abstract Privileges CurrentEditPrivilege { get; } 
    /// <summary>
    /// SwitchEdit depends only on the privilege, not on CanEdit, so a user with rights can still
    /// enter edit mode. While an add is in progress, Delete and Add are not applicable and
    /// CancelEdits is enabled. Each edit action needs its own minimum privilege and is otherwise
    /// disabled.
    /// </summary>
    public virtual void updateActionState() {
      Privileges cep = CurrentEditPrivilege; 

      Actions["SwitchEdit"].Availability = CurrentEditPrivilege >= Privileges.readUpdate ?
        ActionAvailability.enabled : ActionAvailability.notApplicable; 
      Actions["MasterDataOption"].Availability = MasterDataOption > MasterDataOption.none ?
        ActionAvailability.enabled : ActionAvailability.notApplicable; 

      if (CanEdit) {
        bool addInProgress = State.InProgressAddBizObj != null; 
        Actions["DeleteBizObj"].Availability = addInProgress || cep == Privileges.noAccess ?
          ActionAvailability.notApplicable : 
          (cep >= Privileges.notificationUpdate) ? 
          ActionAvailability.enabled : ActionAvailability.disabled; 
        Actions["AddBizObj"].Availability = 
          addInProgress || cep == Privileges.noAccess ?
          ActionAvailability.notApplicable : 
          (cep >= Privileges.readUpdateInsert) ? 
          ActionAvailability.enabled : ActionAvailability.disabled; 
        Actions["CancelEdits"].Availability = addInProgress ? 
          ActionAvailability.enabled : ActionAvailability.notApplicable; 
        Actions["UpdateBizObj"].Availability = 
          (cep == Privileges.noAccess) ? 
          ActionAvailability.notApplicable : 
          (cep >= Privileges.readUpdate) ? 
          ActionAvailability.enabled : ActionAvailability.disabled; 
      }else { 
        Actions["DeleteBizObj"].Availability = ActionAvailability.notApplicable; 
        Actions["AddBizObj"].Availability = ActionAvailability.notApplicable; 
        Actions["UpdateBizObj"].Availability = ActionAvailability.notApplicable; 
        Actions["CancelEdits"].Availability = ActionAvailability.notApplicable; 
      }
      // Move actions are changed only after a list retrieval. They need more than one element to
      // be enabled.
      if (m_retrievedBizObjList) { 
        bool moveActionsAvailable = m_bizobjs != null && m_bizobjs.numElements > 1; 
        Actions["MoveToFirst"].Availability = moveActionsAvailable ?
          ActionAvailability.enabled : ActionAvailability.notApplicable; 
        Actions["MoveToLast"].Availability = moveActionsAvailable ?
          ActionAvailability.enabled : ActionAvailability.notApplicable; 
        Actions["MoveNext"].Availability = moveActionsAvailable ?
          ActionAvailability.enabled : ActionAvailability.notApplicable; 
        Actions["MovePrev"].Availability = moveActionsAvailable ?
          ActionAvailability.enabled : ActionAvailability.notApplicable; 
      }
    }

    /// <summary>
    /// Dependent children are cleared on every selection, even if the same object is selected
    /// again.
    /// </summary>
    public virtual IBizObj selectBizObj(object keyValue, object source) {
      IBizObj res = setupSelectedBizObj(keyValue, source); 
      clearDependentChildBizProcs(); 
      return res; 
    }
    /// <summary>
    /// A single-field key is converted from its string form, so "42" becomes 42 for an integer key.
    /// A composite key is passed on unchanged, and an empty keyValue selects nothing. If
    /// getCurrentBizObj comes back with a different object, for example its first-element fallback,
    /// the list is searched for the requested key. Composite keys are compared as strings.
    /// </summary>
    protected virtual IBizObj setupSelectedBizObj(object keyValue, object source) {
      bool cproduct = false; 
      object kv = null; 
      IBizObjDefinition objDef = App.bizObjMgr.getDefinition(BizObjTypeName); 
      if (!Cmn.IsEmpty(keyValue)) { 
        if (cproduct = objDef.KeyFields.Count > 1) {
          kv = keyValue; 
        }else{ 
          kv = objDef.convertValueToKeyType(keyValue.ToString());
        }
      }
      m_procState.put("prevId", m_procState.get("id")); 
      m_procState.put("id", kv); 

      getCurrentBizObj(); 
      if (kv != null) {
        if (m_currentBizObj == null || 
            (!cproduct && !m_currentBizObj.KeyValue.Equals(kv)) || 
            (cproduct && 
             kv.ToString().CompareTo(m_currentBizObj.KeyValue.ToString()) != 0)) { 
          if (SourceBizObjs != null) { 
            m_currentBizObj = SourceBizObjs.search(
                SourceBizObjs.objectType.KeyFieldNames, kv, false);
          }
        }
      }   
      m_retrievedCurrentBizObj = true; 

      return m_currentBizObj; 
    }
    /// <summary>
    /// Returns the first parent marked as a complete dependency, in the order of the Values
    /// collection, or null.
    /// </summary>
    protected virtual ParentBizProcInfo getCompletlyDependentParent() { 
      foreach (ParentBizProcInfo ppinfo in 
          m_procState.OfflineState.ParentBizProcs.Values){ 
        if (ppinfo.CompleteParentDependency) { 
          return ppinfo; 
        }
      }
      return null; 
    }
    protected virtual bool IsFullyDependentForList { 
      get{ 
        return getCompletlyDependentParent() != null; 
      }
    }
    public virtual IBizObj createNewBizObj() {
      // BizObjTypeName is null when no list could be loaded, and no object is then created.
      return BizObjTypeName == null ? null : 
        App.bizObjMgr.create(BizObjTypeName); 
    }
    /// <summary>
    /// Reading SourceBizObjs here may start a list fetch. The result is null when no list can be
    /// loaded.
    /// </summary>
    protected virtual String BizObjTypeName { 
      get { 
        IBizObjList sbobjs = SourceBizObjs; 
        return sbobjs == null ? null : sbobjs.objectType.Name; 
      }
    }
    /// <summary>
    /// Leaves this process's own data alone and only forces dependent children to reload.
    /// </summary>
    public void switchEditMode() {
      clearDependentChildBizProcs(); 
    }
    public void refreshListControls() {
      List<IBizObjListDisplay> displays = m_procState.getListDisplays();
      if (displays != null){
        foreach(IBizObjListDisplay display in displays){
          display.refresh();
        }
      }
    }
    public void refreshData() { 
      clearDependentChildBizProcs(); 
    }
    /// <summary>
    /// Under a completely dependent parent, the new object goes straight into the shared list.
    /// Otherwise it becomes the in-progress add that CurrentBizObj returns and that
    /// updateActionState treats as add mode.
    /// </summary>
    public virtual void addNewBizObj() {
      basicLog("addNewBizObj");
      IBizObj bizObj = createNewBizObj();

      ParentBizProcInfo completlyDependentParent = getCompletlyDependentParent();
      if (completlyDependentParent != null){
        SourceBizObjs.Add(bizObj);
      }else{
        State.InProgressAddBizObj = bizObj;
      }
      clearDependentChildBizProcs(); 
    }
    /// <summary>
    /// Writes a method-trace line with the current key, or an empty string when no object is
    /// cached.
    /// </summary>
    protected virtual void basicLog(String methodName) { 
      String curid = ""; 
      if (m_currentBizObj != null && m_currentBizObj.KeyValue != null) { 
        curid = m_currentBizObj.KeyValue.ToString(); 
      }
      App.Log.println(LoggingLevels.MethodTrace, 
          "BizProc.{2}. BizProc.Id='{0}' CurrentBizObj.id='{1}'", 
          Id, curid, methodName); 
    }

    /// <summary>
    /// Each parent has its action state recomputed and is redrawn at ultraLevel, which resets its
    /// retrieved flags first. Every listed parent id must resolve to an active process.
    /// </summary>
    protected virtual void forceParentBizProcUpdates() {
      Swaf.Gui.ActiveBizProc parentBizProc;

      basicLog("forceParentBizProcUpdates"); 
      foreach(ParentBizProcInfo ppinfo in 
          m_procState.OfflineState.ParentBizProcs.Values){
        parentBizProc = m_procState.BPC.getActiveBizProc(ppinfo.ParentId);	

        if (parentBizProc.BizProc is BaseBusinessProcess) { 
          ((BaseBusinessProcess)parentBizProc.BizProc).updateActionState(); 
        }
        parentBizProc.BizProc.showData(ForceLevel.ultraLevel);     
      }
    }
    /// <summary>
    /// Redraws every process on the page at ultraLevel.
    /// </summary>
    protected virtual void forceAllBizProcUpdates() {
      basicLog("forceAllBizProcUpdates"); 
      foreach(BizProcOfflineState bpstate in m_procState.BPC.PageState.BizProcStates.Values){
        ActiveBizProc bizProc = m_procState.BPC.getActiveBizProc(bpstate.Id);	
        bizProc.BizProc.showData(ForceLevel.ultraLevel);     
      }
    }
    /// <summary>
    /// True when any parent link uses the special id "_all".
    /// </summary>
    protected bool isAllTypeChild(BizProcOfflineState bizProcState) {
      foreach (ParentBizProcInfo ppinfo in bizProcState.ParentBizProcs.Values){
        if (ppinfo.ParentId == "_all") {
          return true; 
        }
      }
      return false; 
    }
    public virtual void updateBizObj() {
      updateBizObj(false); 
    }
    /// <summary>
    /// Completely dependent children are saved first, through their own full update. Edits are then
    /// pulled from the detail displays into CurrentBizObj, and the object is validated and, unless
    /// refreshOnly, saved. A rule failure returns early, leaving the caches and any in-progress add
    /// in place. Afterwards the lists push their edits, the list is loaded again and a newly added
    /// object is selected by its key.
    /// </summary>
    public virtual void updateBizObj(bool refreshOnly) {
      basicLog("updateBizObj"); 
      List<ActiveBizProc> dependentChildren = 
        m_procState.BPC.getDependentBizProcs(State.Id);
      if (dependentChildren != null){
        foreach (ActiveBizProc abizProc in dependentChildren) {
          foreach (ParentBizProcInfo ppinfo in 
              abizProc.OfflineState.ParentBizProcs.Values){
            if (ppinfo.ParentId == Id && ppinfo.CompleteParentDependency) { 
              ppinfo.ParentSelectedBizObjFieldValueCache = null; 
              abizProc.BizProc.updateBizObj(); 
            }
          }
        }
      }

      List<IBizObjDisplay> displays = m_procState.getDetailsDisplays();
      if (displays != null && displays.Count != 0){
        foreach (IBizObjDisplay bizObjDisplay in displays)
        {
          bizObjDisplay.EditPrivilege = CanEdit ? CurrentEditPrivilege : 
            Privileges.readOnly;
          bizObjDisplay.updateBizObj(CurrentBizObj);
        }
      }
      object newObjKey = null; 

      IBizObj currentBizObj = CurrentBizObj; 
      if (currentBizObj != null) {
        if (validateBizObj(currentBizObj)) { 
          // The key is captured before saving only for a new object, so it can be selected again
          // after the list reloads. Existing objects keep their stored "id" instead.
          newObjKey = currentBizObj.isNew ? currentBizObj.KeyValue :null; 

          if (!refreshOnly) {
            IResults upResults = updateBizObj(currentBizObj);
            if (upResults != null && upResults.ExceptionInfo != null) {
              return;
            }
          }
        }
      }
      if (!refreshOnly) {
        // With the caches cleared, SourceBizObjs below fetches the list anew before the list
        // displays push their edits.
        clearRetrievedData(); 
      }
      if (SourceBizObjs != null){
        IBizObjCursor so_cursor = SourceBizObjs.createCursor();

        List<IBizObjListDisplay> lists = m_procState.getListDisplays();
        if (lists != null && lists.Count != 0){
          foreach (IBizObjListDisplay list in lists)
          {
            list.showBizObjs(so_cursor);
            list.updateBizObjs();
          }
        }
      }

      if (!refreshOnly) {
        State.InProgressAddBizObj = null; 
        getBizObjList(); 
        if (newObjKey != null && m_bizobjs != null) {
          selectBizObj(newObjKey, null); 
        }
      }
    }
    /// <summary>
    /// Each validation error is posted under "Error-InvalidParameter". The result is false whenever
    /// any error exists.
    /// </summary>
    protected virtual bool validateBizObj(IBizObj obj) { 
      List<ValidationError> verrs = obj.validate(); 
      if (verrs != null && verrs.Count != 0) { 
        m_hadValidationErrors = true; 
        foreach (ValidationError verr in verrs) { 
          m_procState.BPC.Messenger.add("Error-InvalidParameter", verr); 
        }
        return false; 
      }
      return true; 
    }
    /// <summary>
    /// Returns null when the object is invalid or no update rule is named. Callers treat null as no
    /// failure. A successful call replaces the current object with the one the rule returned.
    /// Children are cleared whether or not the rule failed.
    /// </summary>
    public virtual IResults updateBizObj(IBizObj obj) {
      IResults results = null; 
      if (validateBizObj(obj) && !Cmn.IsEmpty(m_updateBizObjRule)) { 
        results = App.ruleMgr.execute(m_updateBizObjRule, 
            getUpdateBizRuleParameters(obj));               
        if (results.CallResults != null && results.ExceptionInfo == null && 
            results.CallResults is IBizObj) { 
          m_currentBizObj = (IBizObj)results.CallResults; 
        }
        if (results.ExceptionInfo != null) { 
          displayMessageFromBizRuleException("Error-BizRuleSystemError", results.ExceptionInfo); 
        }
        clearDependentChildBizProcs(); 
      }
      return results; 
    }
    /// <summary>
    /// Deletes the object stored under "id", then drops this process's caches and its children's
    /// data regardless of whether the delete worked.
    /// </summary>
    public virtual void deleteBizObj() {
      object key = m_procState.get("id");
      deleteBizObj(key); 
      clearRetrievedData(); 
      clearDependentChildBizProcs(); 
    }
    /// <summary>
    /// When the rule reports an exception, the message is shown and "id" keeps its value.
    /// </summary>
    public virtual void deleteBizObj(object key) {
      if (!Cmn.IsEmpty(m_deleteBizObjRule)) { 
        IResults results = App.ruleMgr.execute(m_deleteBizObjRule, 
            getDeleteRuleParameters(key));               

        if (results.ExceptionInfo != null) { 
          displayMessageFromBizRuleException("Error-BizRuleSystemError", results.ExceptionInfo); 
          return; 
        }
        // The stored id is cleared once the rule has succeeded.
        m_procState.put("id", null); 
      }
    }
    /// <summary>
    /// Converts through the value's string form. For example, a stored "7" becomes 7 for an integer
    /// key, so key comparisons in moveNext and movePrev match.
    /// </summary>
    protected virtual object convertValueToKeyType(object val){
      if (SourceBizObjs != null && val != null){
        return SourceBizObjs.objectType.convertValueToKeyType(val.ToString());
      }
      return val;
    }
    public void moveToLast() {
    }
    public void moveToFirst() {
    }
    /// <summary>
    /// Finds the current key and selects the next element, going back to the first after the last.
    /// With three elements, index 2 moves to index 0. With no stored id, the search starts from the
    /// first element, so the move selects the second. An unmatched key changes nothing.
    /// </summary>
    public virtual void moveNext() {
      if (SourceBizObjs == null) { 
        return; 
      }
      Object currKey = m_procState.get("id");
      if (currKey == null && SourceBizObjs != null && 
          SourceBizObjs.numElements != 0) {
        currKey = SourceBizObjs[0].KeyValue; 
      }
      currKey = convertValueToKeyType(currKey);
      for(Int32 i = 0; i < SourceBizObjs.numElements; i++){
        IComparable key = SourceBizObjs[i].KeyValue as IComparable;
        if (key!= null && key.CompareTo(currKey) == 0) {
          i = (i == SourceBizObjs.numElements - 1) ? 0 : i + 1; 
          m_procState.put("id", SourceBizObjs[i].KeyValue);
          getCurrentBizObj(); 
          clearDependentChildBizProcs(); 
          break;
        }
      }
    }
    /// <summary>
    /// The mirror of moveNext, going from the first element around to the last. Keys are matched
    /// with Equals rather than CompareTo.
    /// </summary>
    public virtual void movePrev() {
      if (SourceBizObjs == null) { 
        return; 
      }
      Object currKey = m_procState.get("id");
      if (currKey == null && SourceBizObjs != null && 
          SourceBizObjs.numElements != 0) {
        currKey = SourceBizObjs[0].KeyValue; 
      }
      currKey = convertValueToKeyType(currKey);
      for(Int32 i = SourceBizObjs.numElements - 1; i >= 0; i--){
        if (SourceBizObjs[i].KeyValue.Equals(currKey)) {
          i = (i == 0) ? SourceBizObjs.numElements - 1 : i - 1; 
          m_procState.put("id", SourceBizObjs[i].KeyValue);
          getCurrentBizObj(); 
          clearDependentChildBizProcs(); 
          break;
        }
      }
    }
    /// <summary>
    /// Drops the in-progress add and reloads the stored selection. CurrentBizObj then returns that
    /// selection again.
    /// </summary>
    public virtual void cancelEdits() { 
      State.InProgressAddBizObj = null;
      getCurrentBizObj(); 
      clearDependentChildBizProcs(); 
    }
    /// <summary>
    /// Switches between blended and masterOnly. Any value other than blended switches to blended.
    /// The choice is written both to the live list and to state, so setupMasterBizObjList applies
    /// it again after the next fetch.
    /// </summary>
    public virtual void changeMasterDataOption() {
      IBizObjList sbobjs = SourceBizObjs; 
      if (sbobjs != null && sbobjs is MasterBaseBizObjList) { 
        MasterBaseBizObjList mbobjs = (MasterBaseBizObjList)sbobjs; 
        MasterBaseBizObjListDisplayOption msDisp; 
        if (MasterDataDisplayOption == 
            MasterBaseBizObjListDisplayOption.blended) { 
          mbobjs.MasterVisibility = 
            msDisp = MasterBaseBizObjListDisplayOption.masterOnly; 

          this.MasterDataDisplayOption = 
            MasterBaseBizObjListDisplayOption.masterOnly; 
        }else { 
          mbobjs.MasterVisibility = 
            msDisp = MasterBaseBizObjListDisplayOption.blended; 
          this.MasterDataDisplayOption = 
            MasterBaseBizObjListDisplayOption.blended; 
        }
      }
    }

    #endregion Action Triggers     
    #region Setup Actions Method
    /// <summary>
    /// Registers each action under a name with a delegate to its handler. updateActionState sets
    /// availability by these same names, so a renamed action must be renamed there too.
    /// </summary>
    protected virtual void setupActions() { 
      Actions.addAction(new GenericAction("SwitchEdit", true, 
            new ActionTrigger(switchEditMode), this)); 

      Actions.addAction(new GenericAction("RefreshData", true, 
            new ActionTrigger(refreshData), this)); 

      Actions.addAction(new GenericAction("AddBizObj", false, 
            new ActionTrigger(addNewBizObj), this)); 

      Actions.addAction(new GenericAction("UpdateBizObj", false, 
            new ActionTrigger(updateBizObj), this)); 

      Actions.addAction(new GenericAction("DeleteBizObj", false, 
            new ActionTrigger(deleteBizObj), this)); 

      Actions.addAction(new GenericAction("MoveToFirst", true, 
            new ActionTrigger(moveToLast), this)); 

      Actions.addAction(new GenericAction("MoveToLast", true, 
            new ActionTrigger(moveToLast), this)); 

      Actions.addAction(new GenericAction("MoveNext", true, 
            new ActionTrigger(moveNext), this)); 

      Actions.addAction(new GenericAction("MovePrev", true, 
            new ActionTrigger(movePrev), this)); 

      Actions.addAction(new GenericAction("MasterDataOption", false, 
            new ActionTrigger(changeMasterDataOption), this)); 

      Actions.addAction(new GenericAction("CancelEdits", false, 
            new ActionTrigger(cancelEdits), this)); 
      // CancelEdits starts not applicable and becomes enabled only while an add is in progress.
      Actions["CancelEdits"].Availability = ActionAvailability.notApplicable; 
    }
    #endregion 
    #region Helper Methods 
    protected IApplication App { 
      get { 
        return Application.currentApp; 
      }
    }
    protected ISecurityPrincipal CurrentPrincipal { 
      get { 
        return App.securityMgr.currentPrincipal; 
      }
    }
    /// <summary>
    /// Null when the principal's additional info is not an IBizObj. The company-id properties below
    /// read fields from this object.
    /// </summary>
    protected IBizObj CurrentUser { 
      get{ 
        return CurrentPrincipal.additionalInfo as IBizObj; 
      }
    }
    protected Swaf.BGuid.Guid CurrentCompanyId {
      get { 
        return (Swaf.BGuid.Guid)CurrentUser.get("companyId"); 
      }
    }
    protected Swaf.BGuid.Guid ActiveCompanyId {
      get { 
        return (Swaf.BGuid.Guid)CurrentUser.get("activeCompanyId"); 
      }
    }
    /// <summary>
    /// Runs the "getCachedCompanyInfo" rule on every access.
    /// </summary>
    protected IBizObj ActiveCompany {
      get { 
        return App.ruleMgr.execute("getCachedCompanyInfo", 
            ActiveCompanyId).CallResults as IBizObj; 
      }
    }
    protected void displayMessage(String msgId){ 
      m_procState.BPC.Messenger.add(msgId, null); 
    }
    protected void displayMessage(String msgId, INameAddressSupport replacements){ 
      m_procState.BPC.Messenger.add(msgId, replacements); 
    }

    /// <summary>
    /// Builds the replacement values ErrorClass, ErrorMessage and, for BaseException,
    /// FullErrorTrace. repInfo is read as name/value pairs, so ("Field", "qty") adds Field=qty. The
    /// result is posted under "Error-BizRuleSystemError".
    /// </summary>
    protected void displayMessageFromBizRuleException(String msgId, 
        Exception e, params object[] repInfo) { 
      FlexiMap replacements = new FlexiMap(); 
      replacements.put("ErrorClass", e.GetType().Name); 
      replacements.put("ErrorMessage", e.Message); 
      if (e is BaseException) { 
        replacements.put("FullErrorTrace", ((BaseException)e).FullExceptionString); 
      }
      if (repInfo != null) { 
        for (int i = 0, count = repInfo.Length; i < count;) { 
          replacements.put(repInfo[i++].ToString(), repInfo[i++]); 
        }
      }
      m_procState.BPC.Messenger.add("Error-BizRuleSystemError", replacements); 
    }
    /// <summary>
    /// Starts a fresh, empty count table. It must run before the first showData call.
    /// </summary>
    public static void resetShowDataCounts() {
      ShowDataCounts = new Dictionary<String,Int32>(); 
    }
    /// <summary>
    /// The first call for an id stores 1, and each later call adds one.
    /// </summary>
    public static void incrementCount(String id){
      if (!ShowDataCounts.ContainsKey(id)) { 
        ShowDataCounts[id] = 1; 
      }else{
        ShowDataCounts[id] = ShowDataCounts[id] + 1; 
      }
    }
    #endregion
  }
}
