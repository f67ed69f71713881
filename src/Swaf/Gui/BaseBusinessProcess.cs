using System;
using System.Diagnostics;
using System.Collections.Generic;

using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.BizRule;
using Swaf.Security;
using Swaf.Container;
using Swaf.Logging;

using Guid = Swaf.BGuid.Guid;

namespace Swaf.Gui
{
    public abstract class BaseBusinessProcess : IBusinessProcess, IBusinessProcessInternal
    {
        //
        // the state of the BusinessProcess
        //
        protected ActiveBizProc m_procState;

        //
        // For SwaPs our active state is a single BizObj
        //

        // the currentBizObj
        protected IBizObj m_currentBizObj = null;

        // The filter/sort criteria
        protected IBizObj m_filterSortCriteria = null;

        //  This BizObj list is the BizObjList that will be displayed and operated on
        protected IBizObjList m_bizobjs;

        protected string m_getBizObjDetailsRule;

        protected string m_getBizObjListRule;
        
        protected string m_getMasterBizObjListRule;

        protected string m_deleteBizObjRule;

        protected string m_updateBizObjRule;

        protected string m_bizObjListCheckedChangedRule;

        protected string m_bulkUpdateBizObjsRule;

        protected Actions m_actions = new Actions();

        protected bool m_retrievedBizObjList = false;
        protected bool m_retrievedCurrentBizObj = false;
        protected bool m_hadValidationErrors = false;
        protected bool m_beenInitialized = false;
        protected Dictionary<BizProcWidgetType, bool> m_childVisibility = null;
        abstract public Privileges CurrentEditPrivilege {get;}
        protected abstract void setupRuleNames();
        protected MasterDataOption m_masterDataOption = MasterDataOption.unknown;
        //
        // constructor and initialization method
        //
        public BaseBusinessProcess(ActiveBizProc procState)
        {
            //
            // Tell the BizProc what it's ActiveBizProc is
            //
            procState.setBizProc(this);
            m_procState = procState;
        }

        //
        // Initialize the BizProc
        // 
        public virtual void initialize()
        {
            // The actions must exist before updateActionState looks them up by name. Rule names
            // are needed before any data is fetched.
            setupActions();
            setupRuleNames();
            updateActionState();
            m_beenInitialized = true;

        }
        protected void setChildTypeVisibility(BizProcWidgetType childType, bool visible)
        {
            // Only hidden types are stored. Making a type visible removes its entry, because a
            // missing entry means visible.
            if (!visible)
            {
                if (m_childVisibility == null)
                    m_childVisibility = new Dictionary<BizProcWidgetType, bool>();
                m_childVisibility[childType] = visible;
            }
            else
            {
                if (m_childVisibility != null)
                    if (m_childVisibility.ContainsKey(childType))
                        m_childVisibility.Remove(childType);
            }
            // Look up the active widgets that are children of this bizproc
            List<String> widgetIds = m_procState.OfflineWidgetKeys;
            WidgetOfflineState widgetOffline = null;
            
            foreach (String widgetId in widgetIds)
            {
                if (m_procState.BPC.PageState.WidgetStates.TryGetValue(widgetId, out widgetOffline))
                {
                    foreach (String bizProcId in widgetOffline.ParentBizProcIds)
                    {
                        if (widgetOffline.BizProcWidgetType == BizProcWidgetType.other && State.Id.CompareTo(bizProcId) == 0)
                        {
                            ActiveWidget widget = m_procState.BPC.getActiveWidget(widgetOffline.Id);
                        }
                    }
                }
            }
        }
        public string Id
        {
            get
            {
                return State.Id;
            }
        }

        /// <summary>
        /// Identifies this process, across requests, as the starter of asynchronous rule calls.
        /// </summary>
        protected Guid UsageId
        {
            get
            {
                Guid id = State.State.get("usageId") as Guid;
                if (id == null)
                    State.State.put("usageId", id = new Guid());
                return id;
            }
        }

        public virtual IBizObj CurrentBizObj
        {
            get
            {
                // If there is an InprogressadditionInProcess then we should
                // return it!
                if (State.InProgressAddBizObj != null)
                    return State.InProgressAddBizObj;
                // need to see if we have never retrieved the currentBizObj
                // if we haven't retrieve it.
                // this allows us to only do this work once!
                if (!m_retrievedCurrentBizObj)
                    getCurrentBizObj();
                return m_currentBizObj;
            }
        }

        public IBizObjList SourceBizObjs
        {
            get
            {
                // Loads the list on first access only. If the load leaves it null, every later
                // access tries again.
                if (m_bizobjs == null)
                    getBizObjList();
                return m_bizobjs;

            }
        }

        public MasterDataOption MasterDataOption
        {
            get
            {
                // Resolved once and cached. A master rule name wins over a "masterList" value
                // passed in the process state; with neither, the option is none.
                if (m_masterDataOption == MasterDataOption.unknown)
                {
                    if (!Cmn.IsEmpty(m_getMasterBizObjListRule))
                        m_masterDataOption = MasterDataOption.listFromRule;
                    else if (m_procState.get("masterList") is IBizObjList)
                        m_masterDataOption = MasterDataOption.listFromParentBizProc;
                    else
                        m_masterDataOption = MasterDataOption.none;
                }
                return m_masterDataOption;
            }
        }
        

        //
        // The following function allows some bizprocs to say that a certain 
        // widgettype is not visible because of the current BizObj. Example, if
        // the current Vendor has no address associated with it then this function
        // shoudl return false
        //
        public virtual bool IsChildTypeVisible(BizProcWidgetType childType)
        {
            bool val = true;
            // We default the value if it is not in the dictionary
            if (m_childVisibility != null && m_childVisibility.ContainsKey(childType))
                val = m_childVisibility[childType];
            return val;
        }


        protected virtual void setupMasterBizObjList()
        {
            IBizObjList masterList = null;
            IBizObjList baseList = m_bizobjs;
            // Wraps the base list in a MasterBaseBizObjList only when a base list exists and a
            // master source is configured. Otherwise m_bizobjs is left as it is.
            if (baseList != null && MasterDataOption != MasterDataOption.none)
            {
                if (m_masterDataOption == MasterDataOption.listFromRule)
                {
                    object mlpid = m_procState.get("mlpid");
                    IResults rc = App.ruleMgr.execute(m_getMasterBizObjListRule, getMasterBizObjListBizRuleParams(mlpid));
                    if (rc.CallResults is IBizObjList)
                        masterList = rc.CallResults as IBizObjList;
                }
                else
                    masterList = m_procState.get("masterList") as IBizObjList;
                // Both master sources are expected to yield a list. The assert checks this only in
                // debug builds.
                Debug.Assert(masterList != null);
                prepareForMasterList(ref masterList, ref baseList);
                // Replaces m_bizobjs with the merged list. Blank base entries are produced through
                // createNewBizObj.
                m_bizobjs = new MasterBaseBizObjList(MasterDataDisplayOption, masterList, baseList,
                                    (string)State.State.get("baseListFieldNameforMaster"),
                                    new CreateBlankBase(createNewBizObj));
            }
        }

        protected virtual MasterBaseBizObjListDisplayOption MasterDataDisplayOption
        {
            get
            {
                MasterBaseBizObjListDisplayOption val = MasterBaseBizObjListDisplayOption.blended;
                object rawVal = State.State.get("masterDataDisplay");
                // A string value, such as one read from configuration, is parsed once and written
                // back as the enum. An unknown name makes Enum.Parse throw. With no value the
                // option is blended.
                if (rawVal is string)
                    State.State.put("masterDataDisplay", val = (MasterBaseBizObjListDisplayOption)Enum.Parse(typeof(MasterBaseBizObjListDisplayOption), (string)rawVal));
                else if (rawVal is MasterBaseBizObjListDisplayOption)
                    val = (MasterBaseBizObjListDisplayOption)rawVal;
                return val;
            }
            set
            {
                State.State.put("masterDataDisplay", value);
            }
        }

        //
        // this is a hook function for BPs that need some additional info inserted
        // into the BizProcState just before it's put into place
        //
        protected virtual void prepareForMasterList(ref IBizObjList masterList, ref IBizObjList baseList)
        {
        }

        protected virtual object[] getMasterBizObjListBizRuleParams(object mlpid)
        {
            object[] parms = { mlpid };
            return parms;
        }

        /// <summary>
        /// The page size is the sum of MaxElements across all list displays, ignoring values that
        /// are not numbers and values of zero or less. For example, "10", "5" and "x" give 15. If
        /// no display has a valid size the result is 0.
        /// </summary>
        protected int calculatePagingSize(List<IBizObjListDisplay> listDisplays)
        {
            int pagingSize = 0;
            foreach (IBizObjListDisplay bizObjListDisplay in listDisplays)
            {
                int val = -1;
                if (Int32.TryParse(bizObjListDisplay.MaxElements, out val) && val > 0)
                {
                    pagingSize += val;
                }
            }
            return pagingSize;
        }

        //
        // Display the data in the current bizobj in all the controls
        // that are rendering this bussinesprocess
        //
        virtual public void showData(ForceLevel level)
        {
            // If it is ItsMe then skip!
            // Originally I did this because when widgets are chaining together it may cause
            // a infinite loop. For example this can happen if a MasterList chains to a pagerdisplay, which chains to the list
            if (State.State.get("itsMe") is bool && (bool)State.State.get("itsMe"))
                return;
            // Forcing retrieval resets the flags so that the current object is fetched again. The
            // list itself is not nulled here.
            if (level == ForceLevel.mustShowForceDataRetrieval)
            {
                this.m_retrievedBizObjList = false;
                this.m_retrievedCurrentBizObj = false;
            }
            string bizProcId = m_procState.BizProc.Id;
            incrementCount(bizProcId);
            //
            // see if we have any list displays
            // and also do the getting of the current entity when necessary
            if ((level != ForceLevel.showIfHasData && level != ForceLevel.mustShowGetDetailsDataIfNeeded) || (level == ForceLevel.showIfHasData && m_bizobjs != null))
            {
                List<IBizObjListDisplay> listDisplays = m_procState.getListDisplays();
                if (listDisplays != null && SourceBizObjs != null)
                {
                    IBizObjCursor curs = SourceBizObjs.createCursor();
                    // first we should see if there are any pager widgets and do some measurements to see
                    // if we have everything we need to do the paging stuff
                    List<IPaginationDisplay> pagerDisplays = m_procState.getPagerDisplays();
                    if (pagerDisplays != null)
                    {
                        // calculate paging size
                        int pagingSize = calculatePagingSize(listDisplays);
                        // determine the lastPid
                        Object pid = m_procState.get("pid");
                        Object lastPid = m_procState.get("lastPid");
                        // This is a reference comparison of the boxed parent ids. When the parent
                        // id changes, the page goes back to 0, unless there was no previous id,
                        // which is the first load; that keeps a page restored from state.
                        if (pid != lastPid)
                        {
                            // if we've never seen the pid. Lets not reset current page to 0
                            // This is most likely the initial load
                            if (lastPid != null)
                                this.CurrentPage = 0;
                            // store new pid value
                            m_procState.put("lastPid", pid);
                        }
                        // setup the paging stuff first then move to the appropriate page (CurrentPage)
                        foreach (IPaginationDisplay pagerDisp in pagerDisplays)
                            pagerDisp.setupPagination(SourceBizObjs.numElements, pagingSize, CurrentPage);
                        // move the cursor ahead to the appropriate first element of the current showing page
                        if (curs.numElements > 0)
                            curs.moveTo(CurrentPage * pagingSize);
                    }

                    foreach (IBizObjListDisplay listDisp in listDisplays)
                    {
                        listDisp.EditPrivilege = CanEdit ? CurrentEditPrivilege : Privileges.ReadOnly;
                        IBizObjList l = SourceBizObjs;
                        if (l is MasterBaseBizObjList)
                        {
                            MasterBaseBizObjList masterList = (MasterBaseBizObjList)l;
                            // A merged list marks its base entries as selected in the display.
                            listDisp.setSelectedBizObjs(masterList.BaseList);
                        }
                        showBizObjListInDisplay(listDisp, curs);
                    }
                }
            }
            // Details are shown for all must-show levels. For useExistingOfflineState they are
            // shown only when there is already a current object or an add in progress.
            if (level == ForceLevel.mustShowForceDataRetrieval || level == ForceLevel.mustShowGetDetailsDataIfNeeded || level == ForceLevel.mustShowGetAllDataIfNeeded || (level == ForceLevel.showIfHasData && (m_currentBizObj != null || State.InProgressAddBizObj != null)))
            {
                List<IBizObjDisplay> detailsDisplays = m_procState.getDetailsDisplays();
                if (detailsDisplays != null && detailsDisplays.Count > 0)
                {
                    IBizObj bizObj = CurrentBizObj;
                    // With no current object, the details display a fresh blank object rather than
                    // nothing.
                    if (bizObj == null)
                        bizObj = createNewBizObj();
                    foreach (IBizObjDisplay detDisp in detailsDisplays)
                        showBizObjInDisplay(detDisp, bizObj);
                }
            }
            basicLog("showData");
            updateActionState();
            setupActionTriggerState();
            m_procState.getActionTriggers();

        }

        protected virtual void showBizObjListInDisplay(IBizObjListDisplay listDisp, IBizObjCursor cur)
        {
            if (listDisp.DrivenByBizProc)
                listDisp.SelectedBizObjKeyValue = CurrentBizObjKeyValue;
            listDisp.showBizObjs(this, cur, false);
        }

        protected virtual void showBizObjInDisplay(IBizObjDisplay disp, IBizObj obj)
        {
            // Determine the editable state of this widget
            disp.EditPrivilege = CanEdit ? CurrentEditPrivilege : Privileges.ReadOnly;
            // Finally display the bizobj
            disp.displayBizObj(obj);
        }

        protected virtual object CurrentBizObjKeyValue
        {
            get
            {
                // The key comes from the loaded object if there is one, otherwise from the "id"
                // state, and last of all from the first list element.
                object bizObjId = (m_currentBizObj == null) ? m_procState.get("id") : m_currentBizObj.KeyValue;
                if (bizObjId == null)
                    bizObjId = getCurrentBizObjId();
                return bizObjId;
            }
        }
        public Actions Actions
        {
            get
            {
                return m_actions;
            }
        }

        public bool RetrievedBizObjList
        {
            get
            {
                return m_retrievedBizObjList;
            }
        }

        public bool RetrievedCurrentBizObj
        {
            get
            {
                return m_retrievedCurrentBizObj;
            }
        }

        public int CurrentPage
        {
            get
            {
                int currentPage = 0;
                // The page can be stored as an int or as a string. An unparsable value gives page
                // 0.
                object rawVal = m_procState.get("CurrentPage");
                if (rawVal is int)
                    currentPage = (int)rawVal;
                else if (rawVal is string)
                    Int32.TryParse((string)rawVal, out currentPage);
                return currentPage;
            }
            set
            {
                State.State.put("CurrentPage", value);
            }
        }
        protected BizProcOfflineState State
        {
            get
            {
                return m_procState.OfflineState;
            }
        }

        //
        // return all the retrieved data from events
        //
        virtual protected object getCurrentBizObjId()
        {
            object parm = null;
            try
            {
                parm = m_procState.get("id");
                int numElements = -1;
                // When no id is set, the first list element's key is used. This can trigger a list
                // load.
                if (parm == null && CanDefaultToFirstInList && SourceBizObjs != null && (numElements = SourceBizObjs.numElements) != 0)
                {
                    parm = SourceBizObjs[0].KeyValue;
                }
            }
            catch (Exception e)
            {
                processSystemException(e);
            }
            return parm;
        }

        virtual protected bool shouldCallGetBizObjDetailsRule(object[] ruleParams)
        {
            return ruleParams != null;
        }
        public virtual IBizObj getBizObj(object keyValue)
        {
            if (!Cmn.IsEmpty(m_getBizObjDetailsRule))
            {
                // Package up the parameters
                string parentId = m_procState.BizProc.Id;
                string id = Id;
                object[] ruleParams = getDetailsBizRuleParameters(keyValue);

                IResults rc = App.ruleMgr.execute(m_getBizObjDetailsRule, ruleParams);

                return rc.CallResults as IBizObj;
            }
            return null;
        }
        protected virtual void getCurrentBizObj()
        {
            try
            {
                // Check to see if the current biz object is explicitly set
                ParentBizProcInfo info = getCompletlyDependentParent();
                // A fully dependent parent whose DataId is "current" supplies the current object
                // directly. In that case no rule is called and no list search is done.
                if (info != null && info.DataId.ToLower() == "current" && (m_currentBizObj = m_procState.get(info.DataId) as IBizObj) != null)
                {
                    m_retrievedCurrentBizObj = true;
                    return;
                }
                // Check to see if the ID if set, provide it to the details if available
                object parm = getCurrentBizObjId();
                if (m_getBizObjDetailsRule != null)
                {
                    object[] ruleParams = getDetailsBizRuleParameters(parm);
                    // A subclass can veto the details rule by returning false. The default only
                    // skips it when the parameter array is null. The retrieved flag is still set,
                    // so the rule is not retried on the next read.
                    if (shouldCallGetBizObjDetailsRule(ruleParams))
                        m_currentBizObj = getBizObj(parm);
                    m_retrievedCurrentBizObj = true;
                }
                // if we didnt get the current biz obj then try to see if we
                // can find it in the source list
                if (m_currentBizObj == null && parm != null && SourceBizObjs != null)
                {
                    if (SourceBizObjs is MasterBaseBizObjList)
                        m_currentBizObj = ((MasterBaseBizObjList)SourceBizObjs).search(SourceBizObjs.objectType.KeyFieldNames,
                            parm, false, true);
                    else
                        m_currentBizObj = SourceBizObjs.search(SourceBizObjs.objectType.KeyFieldNames, parm);
                    if (m_currentBizObj != null)
                    {
                        m_retrievedCurrentBizObj = true;
                    }
                    
                }
                // Last resort: the first list element becomes current. With an empty list the
                // current object stays null.
                if (m_currentBizObj == null && CanDefaultToFirstInList && m_bizobjs != null && m_bizobjs.numElements != 0)
                {
                    m_currentBizObj = m_bizobjs[0];
                    m_retrievedCurrentBizObj = true;
                }
                if (m_currentBizObj != null)
                {
                    // prevId keeps the id from before this call. The comparison below relies on it
                    // being written before "id" is overwritten.
                    if (m_procState.get("id") != null)
                        m_procState.put("prevId", m_procState.get("id"));
                    m_procState.put("id", m_currentBizObj.KeyValue);
                }
                // Dependent children are cleared only when the id actually changed from prevId.
                // This avoids a cascade of forced refreshes when the same object is loaded again.
                if (m_retrievedCurrentBizObj && m_currentBizObj != null && m_procState.get("id") != null &&
                    !m_procState.get("id").Equals(m_procState.get("prevId")))
                    clearDependentChildBizProcs();
                if (m_currentBizObj != null)
                {
                    updateActionState();
                    setupActionTriggerState();
                }
            }
            catch (Exception e)
            {
                processSystemException(e);
            }
        }

        /// <summary>
        /// Clears cached data in every dependent process and forces each one to show its data
        /// again. The call recurses, so grandchildren are cleared too.
        /// </summary>
        protected internal virtual void clearDependentChildBizProcs()
        {
            basicLog("clearDependentchildBizProcs");
            List<ActiveBizProc> dependents = m_procState.BPC.getDependentBizProcs(Id);
            if (dependents != null)
            {
                foreach (ActiveBizProc proc in dependents)
                {
                    String procId = proc.BizProc.Id;
                    // Rebuild the ParentSelectedBizObjFieldValueCache, and clear any explicit pids that match this bizobj, because we don't want them to override
                    // what we are pointing to now
                    foreach (List<ParentBizProcInfo> parents in proc.OfflineState.ParentBizProcs.Values)
                    {
                        // Clears the cached parent field value for children of this process. A
                        // child whose parent entry's DataId is "pid" also has its "id" removed, so
                        // an explicit old selection does not override the new parent object.
                        if (parents[0].ParentId == Id)
                        {
                            App.Log.println(LoggingLevels.Medium, "Clearing BizProc cache info. BizProc.Id='{0}' BizProc.ParentId='{1}' PrevCachedValue='{2}'", proc.BizProc.Id, parents[0].ParentId, parents[0].ParentSelectedBizObjFieldValueCache);
                            parents[0].ParentSelectedBizObjFieldValueCache = null;
                            if (parents[0].ParentId == Id && "pid".CompareTo(parents[0].DataId) == 0)
                                proc.put("id", null);
                        }
                    }
                    if (proc.BizProc is BaseBusinessProcess)
                    {
                        ((BaseBusinessProcess)(proc.BizProc)).clearRetrievedData();
                        // recursive deep call for multi-level parent dependencies
                        ((BaseBusinessProcess)(proc.BizProc)).clearDependentChildBizProcs();
                    }
                    proc.BizProc.showData(ForceLevel.mustShowForceDataRetrieval);
                }
            }
        }



        public virtual void clearRetrievedData()
        {
            clearRetrievedData(true);
        }

        /// <summary>
        /// Drops the fetched list, and the current object too when includingCurrentSelected is set.
        /// </summary>
        public virtual void clearRetrievedData(bool includingCurrentSelected)
        {
            m_retrievedBizObjList = false;
            m_bizobjs = null;
            if (includingCurrentSelected)
            {
                m_retrievedCurrentBizObj = false;
                m_currentBizObj = null;
            }
        }

        /// <summary>
        /// The current object is the first of the list when no id selects one.
        /// </summary>
        protected virtual bool CanDefaultToFirstInList
        {
            get
            {
                return true;
            }
        }

        protected virtual void processSystemException(Exception e)
        {
            displayMessage("Error-SystemFailure");
        }
        

        // The filter sort criteria
        public virtual IBizObj FilterSortCriteria
        {
            get
            {
                // Lookup order: cached field, then offline state, then the current object of a
                // "filterSort" parent. The parent is refreshed first with updateBizObj(true), and
                // its "options" field supplies the criteria. The parent value is not cached here.
                if (m_filterSortCriteria != null)
                    return m_filterSortCriteria;
                else if ((m_filterSortCriteria = m_procState.OfflineState.State.get("fsCritera") as IBizObj) != null)
                    return m_filterSortCriteria;
                else
                {
                    // OK finally check the parent bizproc
                    ActiveBizProc parentBizProc = m_procState.getParentBizProc("filterSort");
                    IBizObj retVal = null;
                    if (parentBizProc != null)
                    {
                        parentBizProc.BizProc.updateBizObj(true);
                        IBizObj bo = parentBizProc.BizProc.CurrentBizObj;
                        if (bo != null)
                            retVal = ((INameAddressSupport)bo).get("options") as IBizObj;
                    }
                    return retVal;
                }
            }
            set
            {
                m_filterSortCriteria = value;
                m_procState.OfflineState.State.put("fsCritera", value);
            }
        }

        protected virtual object[] calculateParentBizObjIds()
        {
            object[] pids = null;
            object pid = m_procState.get("pid");

            // A comma-separated pid string gives several parent ids to try in turn. Any other
            // value, including null, becomes a single-element array.
            if (pid is string)
            {
                String pidStr = (String)pid;
                if (pidStr.IndexOf(',') != -1)
                    pids = pidStr.Split(new char[] { ',' });
            }

            if (pids == null)
                pids = new object[] { pid };
            return pids;
        }
        
        //
        // Modify this to take a bizobject id to get other stuff besides the 
        // current parent stuff
        virtual protected void getBizObjList()
        {
            try
            {
                // A fully dependent child takes its list straight from the process state under the
                // parent's DataId. No list rule is called.
                ParentBizProcInfo info = getCompletlyDependentParent();
                if (info != null)
                {
                    m_bizobjs = m_procState.get(info.DataId) as IBizObjList;
                }
                else if (m_getBizObjListRule != null)
                {
                    object[] parentBizObjIds = calculateParentBizObjIds();
                    IBizObj fsc = FilterSortCriteria;
                    foreach (object parentId in parentBizObjIds)
                    {

                        if (shouldCallGetBizObjListRule(parentId))
                        {
                            IResults rc = App.ruleMgr.execute(m_getBizObjListRule, getBizObjListRuleParameters(parentId, fsc, false));

                            m_bizobjs = getListFromBizRuleResults(rc);
                        }
                        // We wish to stop at the first parentBizObj id that results in 
                        // a non 0 BizObjList
                        if (m_bizobjs != null && m_bizobjs.numElements > 0)
                        {
                            break;
                        }
                    }
                    m_retrievedBizObjList = true;
                }
                // The master merge runs after every load, including the dependent-parent path.
                setupMasterBizObjList();
            }
            catch (Exception e)
            {
                processSystemException(e);
            }
        }

        protected virtual IBizObjList getListFromBizRuleResults(IResults rc)
        {
            return rc.CallResults as IBizObjList;
        }

        /// <summary>
        /// Fetches the children of one parent, such as a row being expanded in a tree, with the
        /// list rule.
        /// </summary>
        public virtual IBizObjList getSourceBizObjsForParent(object parentId)
        {
            IBizObjList list = null;
            if (m_getBizObjListRule != null)
                list = getListFromBizRuleResults(App.ruleMgr.execute(m_getBizObjListRule,
                    getBizObjListRuleParameters(parentId, FilterSortCriteria, true)));
            return list;
        }

        virtual protected bool shouldCallGetBizObjListRule(object parentBizObjId)
        {
            bool shouldCallBizRule = true;
            // A null parent id normally skips the list rule. The rule still runs if one of this
            // process's widgets of type other names this process as its parent.
            if (parentBizObjId == null)
            {
                // Search the active widgets to see if there is any clue that this is 
                // a parent/child thing. basically BizProcs do not dirty children unless they want to
                // so this check is a hack because we are forced to dirty widgets
                // We only end up here when this is a child bizproc, so we want to dirty it if we are a child of the bizpro
                shouldCallBizRule = false;
                List<string> widgetIds = m_procState.OfflineWidgetKeys;
                WidgetOfflineState widgetOffline = null;

                foreach (string widgetId in widgetIds)
                {
                    if (m_procState.BPC.PageState.WidgetStates.TryGetValue(widgetId, out widgetOffline))
                    {
                        foreach (string bizProcId in widgetOffline.ParentBizProcIds)
                        {
                            if (widgetOffline.BizProcWidgetType == BizProcWidgetType.other && m_procState.OfflineState.Id.CompareTo(bizProcId) == 0)
                            {
                                // Yep dirty
                                return true;
                            }
                        }
                    }
                }
            }
            return shouldCallBizRule;
        }
        

        public virtual void bizObjCheckedChanged(IBizObjList uncheckedElements, IBizObjList checkedElements)
        {
            ParentBizProcInfo info = getCompletlyDependentParent();
            // A fully dependent child edits the shared list in the state directly: it adds checked
            // items and removes unchecked ones by key. This needs keys that implement IComparable.
            // Otherwise the checked-changed rule is called, and its exception is rethrown.
            if (info != null)
            {
                IBizObjList l = m_procState.get(info.DataId) as IBizObjList;
                if (l != null)
                {
                    if (checkedElements != null)
                    {
                        foreach (IBizObj obj in checkedElements)
                            l.Add(obj);
                    }
                    if (uncheckedElements != null)
                    {
                        foreach (IBizObj obj in uncheckedElements)
                        {
                            for (int i = 0; i < l.numElements; i++)
                                if (((IComparable)l[i].KeyValue).CompareTo(obj.KeyValue) == 0)
                                {
                                    l.removeAt(i);
                                    break;
                                }
                        }
                    }
                }
            }
            else if (m_bizObjListCheckedChangedRule != null)
            {
                object parentIdRawVal = m_procState.get("pid");

                IResults rc = App.ruleMgr.execute(m_bizObjListCheckedChangedRule,
                    getBizObjCheckedChangedBizRuleParameters(parentIdRawVal, uncheckedElements,
                        checkedElements));

                if (rc.ExceptionInfo != null)
                {
                    throw rc.ExceptionInfo;
                }
            }

         }
        protected virtual object[] getBizObjCheckedChangedBizRuleParameters(object parentBizObjId, IBizObjList uncheckedElements, 
            IBizObjList checkedElements)
        {
            object[] p = { parentBizObjId, uncheckedElements, checkedElements };
            return p;
        }
        virtual protected object[] getDetailsBizRuleParameters(object keyValue)
        {
            object[] o = {keyValue};
            return o;
        }
        /// <summary>
        /// fromRequestForParents is true when the list of one parent is asked for by
        /// getSourceBizObjsForParent rather than for the process's own list.
        /// </summary>
        virtual protected object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort, bool fromRequestForParents)
        {
            return getBizObjListRuleParameters(parentId, filterSort);
        }
        virtual protected object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            // The filter/sort object is appended only when present, so the list rule receives
            // either one argument or two.
            if (filterSort == null)
            {
                object[] o = { parentId };
                return o;
            }
            else
            {
                object[] o = { parentId, filterSort };
                return o;
            }
        }


        virtual protected object[] getDeleteRuleParameters(object bizObjKey)
        {
            object[] o = { bizObjKey };
            return o;
        }
        virtual protected object[] getUpdateBizRuleParameters(IBizObj bizObj)
        {
            object[] o = { bizObj };
            return o;
        }
        virtual protected object[] getBulkUpdateBizRuleParameters(IBizObjList modifiedBizObjs)
        {
            object[] o = { modifiedBizObjs };
            return o;
        }

        protected virtual bool UsingEditModeForEdits
        {
            get
            {
                return !Cmn.IsEmpty(State.State.get("EditModeSessionKey"));
            }
        }

        public virtual bool CanEdit
        {
            get
            {
                // Editing needs at least AddOnly. When an edit-mode session key is configured, the
                // session flag under that key must also be true.
                bool val = CurrentEditPrivilege >= Privileges.Edit;
                if (val && UsingEditModeForEdits)
                    val = Cmn.IsTrue(App.sessionData[State.State.get("EditModeSessionKey")]);
                return val;
            }
        }

        //
        // Default updateActionState() this is used by all business processes
        // to change the action's status of items based on things that the 
        // business process knows that would allow or disallow certain actions
        //
        public virtual void updateActionState()
        {
            Privileges pr = CurrentEditPrivilege;
            
            // these are available whenever a filter sort criteria exist
            // The criteria has a lot of other options besides sort/filterbizobjs
            ((GenericAction)Actions["ClearFilterSort"]).Availability = FilterSortCriteria != null ? 
                                ActionAvailability.enabled : ActionAvailability.none;
            
            // SwitchEdits is enabled with some kind of edit privileges (ReadWrite versus ReadOnly)
            ((GenericAction)Actions["SwitchEdit"]).Availability = (CurrentEditPrivilege >= Privileges.Edit) ?
                            ActionAvailability.enabled : ActionAvailability.none;

            ((GenericAction)Actions["MasterDataOption"]).Availability = MasterDataOption > Gui.MasterDataOption.none ?
                ActionAvailability.enabled : ActionAvailability.none;
 
            // See if we can edit it
            if (CanEdit)
            {
                // While an add is in progress, Delete and Add are hidden and CancelEdits is the
                // only way back.
                bool addInProgress = State.InProgressAddBizObj != null;
                // DeleteBizObj is not available in the middle of an add
                ((GenericAction)Actions["DeleteBizObj"]).Availability = 
                        (addInProgress || pr == Privileges.None) ?
                                ActionAvailability.none : 
                                // the difference between temporary and permenantly
                                // none is whether it disappears or just greys out
                        (pr >= Privileges.Delete ? ActionAvailability.enabled :
                                ActionAvailability.disabled);

                // AddBizObj is enabled only if we have the privilege to 
                // to Add or Update and we are NOT in the middle of adding
                ((GenericAction)Actions["AddBizObj"]).Availability =
                        (addInProgress || pr == Privileges.None) ?
                        ActionAvailability.none :
                        ((pr == Privileges.Edit || pr >= Privileges.Add) ?
                                ActionAvailability.enabled :
                                ActionAvailability.disabled);

                // cancelEdits is enabled only in the case where we are in the
                // middle of an add
                ((GenericAction)Actions["CancelEdits"]).Availability = addInProgress ?
                            ActionAvailability.enabled : ActionAvailability.none;


                // UpdateBizObj available in any case where we have some privilege
                ((GenericAction)Actions["UpdateBizObj"]).Availability = pr == Privileges.None ?
                                        ActionAvailability.none :
                                        (pr >= Privileges.Edit ?
                                        ActionAvailability.enabled :
                                        ActionAvailability.disabled);
            }
            else
            {
                ((GenericAction)Actions["DeleteBizObj"]).Availability = ActionAvailability.none;
                ((GenericAction)Actions["AddBizObj"]).Availability = ActionAvailability.none;
                ((GenericAction)Actions["UpdateBizObj"]).Availability = ActionAvailability.none;
                ((GenericAction)Actions["CancelEdits"]).Availability = ActionAvailability.none;
            }

            // Actions moveNext, MoveLast, MoveFirst depend on
            // the number of entries
            bool lengthGreaterThanOne = CanMoveNextPrev;
            ((GenericAction)Actions["MoveToFirst"]).Availability =
                    lengthGreaterThanOne ?
                            ActionAvailability.enabled :
                            ActionAvailability.none;

            ((GenericAction)Actions["MoveToLast"]).Availability =
                    lengthGreaterThanOne ?
                            ActionAvailability.enabled :
                            ActionAvailability.none;

            ((GenericAction)Actions["MoveNext"]).Availability =
                    lengthGreaterThanOne ?
                            ActionAvailability.enabled :
                            ActionAvailability.none;

            ((GenericAction)Actions["MovePrev"]).Availability =
                    lengthGreaterThanOne ?
                            ActionAvailability.enabled :
                            ActionAvailability.none;
        }

        /// <summary>
        /// Until the list is fetched moving is taken as possible; a fetched list needs more than
        /// one entry.
        /// </summary>
        protected virtual bool CanMoveNextPrev
        {
            get
            {
                return !m_retrievedBizObjList || (m_bizobjs != null && m_bizobjs.numElements > 1);
            }
        }

        protected virtual void setupActionTriggerState()
        {
            List<IActionTrigger> actionTriggers = m_procState.getActionTriggers();
            foreach (IActionTrigger actionTrigger in actionTriggers)
                actionTrigger.setupStateFromActions();
        }

        //
        // Public Actions declarations
        // These are part of the Interface contract (protocol) but not formal C# interface contract
        // So this is implement the SELECT operation
        //
        virtual public void setPid(string pid)
        {
            m_procState.put("pid", pid);
        }

        virtual public void selectBizObj(Object keyValue)
        {
            selectBizObj(keyValue, null);
        }
        virtual public IBizObj selectBizObj(Object keyValue, Object source)
        {
            IBizObj selected = setupSelectedBizObj(keyValue, source);
            clearDependentChildBizProcs();
            // Once we select a Biz Object, we should force a data refresh
            showData(ForceLevel.mustShowGetDetailsDataIfNeeded);
            return selected;
        }

        protected virtual IBizObj setupSelectedBizObj(Object keyValue, Object source)
        {
            bool hasMultipleKeys = false;
            object id = null;

            if (SourceBizObjs == null)
                return null;

            IBizObjDefinition def = App.bizObjMgr.getDefinition(BizObjTypeName);

            // A multi-field key is passed through unchanged. A single key is converted from its
            // string form to the key type, so that lookups by Equals match.
            if (!Cmn.IsEmpty(keyValue))
            {
                // hasMultipleKeys is assigned inside this condition.
                if (hasMultipleKeys = def.KeyFields.Count > 1)
                    id = keyValue;
                else
                    id = def.convertValueToKeyType(keyValue.ToString());
            }
            // prevId is saved before the new id is set, so getCurrentBizObj can tell whether the
            // selection changed.
            m_procState.put("prevId", m_procState.get("id"));
            m_procState.put("id", id);

            // Because of seeding the client gets the initial "id" we need to see if we can find the currentbizobj 
            // directly
            getCurrentBizObj();
            // find the biz object that matches the key
            if (id != null && (m_currentBizObj == null || (!hasMultipleKeys && !m_currentBizObj.KeyValue.Equals(id)) ||
                    (hasMultipleKeys && id.ToString().CompareTo(m_currentBizObj.KeyValue.ToString()) != 0)))
                if (SourceBizObjs != null)
                    m_currentBizObj = SourceBizObjs.search(SourceBizObjs.objectType.KeyFieldNames, id, false);
            m_retrievedCurrentBizObj = true;
            return m_currentBizObj;
        }

        virtual protected ParentBizProcInfo getCompletlyDependentParent()
        {
            // Only the first entry of each parent list is checked for a complete dependency.
            foreach (List<ParentBizProcInfo> items in m_procState.OfflineState.ParentBizProcs.Values)
                if (items[0].CompleteParentDependency)
                    return items[0];
            return null;
        }

        //
        // SourceList should is not completely independend?
        //
        protected virtual bool IsFullyDependentForList
        {
            get
            {
                return getCompletlyDependentParent() != null;
            }
        }

        //
        // return a new instance
        virtual public IBizObj createNewBizObj()
        {
            // With no loaded list the type is unknown and no object is created. Callers such as
            // showData and addNewBizObj can then receive null.
            return (BizObjTypeName == null) ? null : App.bizObjMgr.create(BizObjTypeName);
        }

        virtual protected String BizObjTypeName
        {
            get
            {
                return (SourceBizObjs == null) ? null : SourceBizObjs.objectType.Name;

            }
        }

        public void switchEditMode()
        {
            clearDependentChildBizProcs();
        }
        public void refreshListControls()
        {
            List<IBizObjListDisplay> listDisps = m_procState.getListDisplays();
            if (listDisps != null)
            {
                foreach (IBizObjListDisplay listDisp in listDisps)
                    listDisp.refresh();
            }
        }
        public void refreshData()
        {
            clearDependentChildBizProcs();
        }
        public virtual void addNewBizObj()
        {
            basicLog("addNewBizObj");
            IBizObj newObj = createNewBizObj();
            ParentBizProcInfo parentInfo = getCompletlyDependentParent();
            // A fully dependent child adds the new object straight into the shared list. Otherwise
            // it is held as the add in progress until it is saved or cancelled.
            if (parentInfo != null)
                SourceBizObjs.Add(newObj);
            else
                State.InProgressAddBizObj = newObj;
            clearDependentChildBizProcs();
            showData(ForceLevel.mustShowForceDataRetrieval);
        }

        protected virtual void basicLog(string methodName)
        {
            string currentBizObjId = "";
            if (m_currentBizObj != null && m_currentBizObj.KeyValue != null)
                currentBizObjId = m_currentBizObj.KeyValue.ToString();
            App.Log.println(LoggingLevels.Medium, "BizProc.{2}. BizProc.Id='{0}' CurrentBizObj.id='{1}'", Id, currentBizObjId, methodName);

        }

        protected virtual void forceParentBizProcUpdates()
        {
            basicLog("forceParentBizProcUpdates");
            foreach (List<ParentBizProcInfo> items in m_procState.OfflineState.ParentBizProcs.Values)
            {
                foreach (ParentBizProcInfo item in items)
                {
                    ActiveBizProc parentBizproc = m_procState.BPC.getActiveBizProc(item.ParentId);
                    if (parentBizproc != null)
                    {
                        if (parentBizproc.BizProc is BaseBusinessProcess)
                            ((BaseBusinessProcess)(parentBizproc.BizProc)).updateActionState();
                        parentBizproc.BizProc.showData(ForceLevel.mustShowForceDataRetrieval);
                    }
                }
            }

        }
        protected virtual void forceAllBizProcUpdates()
        {
            basicLog("forceAllBizProcUpdates");
            foreach (BizProcOfflineState bizProcState in m_procState.BPC.PageState.BizProcStates.Values)
            {
                ActiveBizProc activeBizProc = m_procState.BPC.getActiveBizProc(bizProcState.Id);
                activeBizProc.BizProc.showData(ForceLevel.mustShowForceDataRetrieval);
            }
        }

        protected bool isAllTypeChild(BizProcOfflineState bizProcState)
        {
            foreach (List<ParentBizProcInfo> items in bizProcState.ParentBizProcs.Values)
                if (items[0].ParentId == "_all")
                    return true;
            return false;
        }

        virtual public void updateBizObj()
        {
            updateBizObj(false);
        }

        virtual public void updateBizObj(bool refreshOnly)
        {
            basicLog("updateBizObj");
            // we must force all dependent widgets to re-query if they depend on our bizobject
            List<ActiveBizProc> dependents = m_procState.BPC.getDependentBizProcs(State.Id);
            if (dependents != null)
            {
                foreach (ActiveBizProc proc in dependents)
                {
                    // Each value in ParentBizProcs is a list of parent entries, and only its first
                    // entry is checked. Only children that depend fully on this process are pushed
                    // to update, each with refreshOnly set, so a child never saves on its own
                    // here.
                    foreach (List<ParentBizProcInfo> parents in proc.OfflineState.ParentBizProcs.Values)
                    {
                        if (parents[0].ParentId == Id && parents[0].CompleteParentDependency)
                        {
                            // Clearing the cached parent field value makes the child read the
                            // parent's selection again instead of reusing a stale value.
                            parents[0].ParentSelectedBizObjFieldValueCache = null;
                            proc.BizProc.updateBizObj(true);
                        }
                    }
                }
            }
            // Widget values are copied into the current object before it is validated and saved.
            // Without this step the save would write the old values.
            List<IBizObjDisplay> detailDisplays = m_procState.getDetailsDisplays();
            if (detailDisplays != null && detailDisplays.Count != 0)
            {
                foreach (IBizObjDisplay detailDisplay in detailDisplays)
                {
                    // Determine the editable state of this widget
                    detailDisplay.EditPrivilege = CanEdit ? CurrentEditPrivilege : Privileges.ReadOnly;
                    detailDisplay.updateBizObj(CurrentBizObj);
                }
            }
            object explicitBizObjId = null;
            
            IBizObj bizObj = CurrentBizObj;

            if (bizObj != null && shouldUpdateBizObj(detailDisplays) && validateBizObj(bizObj))
            {
                // retain the type of id key from the current bizObj KeyValue
                explicitBizObjId = bizObj.isNew ? bizObj.KeyValue : null;
                if (!refreshOnly)
                {
                    IResults rc = updateBizObj(bizObj, true);
                    // A failed save keeps the user's edits: nothing is cleared or fetched again.
                    if (rc != null && rc.ExceptionInfo != null)
                        return;
                }
            }

            // A real save throws away the cached list and current object so that the later
            // getBizObjList call reads them back from the rules. A refresh-only pass keeps the
            // caches.
            if (!refreshOnly)
                clearRetrievedData();
            if (SourceBizObjs != null)
            {
                IBizObjCursor cur = SourceBizObjs.createCursor();
                List<IBizObjListDisplay> listDisps = m_procState.getListDisplays();
                if (listDisps != null && listDisps.Count != 0)
                {
                    foreach (IBizObjListDisplay listDisp in listDisps)
                    {
                        listDisp.showBizObjs(this, cur, false);
                        listDisp.updateBizObjs(cur);
                    }
                }
            }

            // Now go fetch the constrained data as necessary
            if (!refreshOnly)
            {
                State.InProgressAddBizObj = null;
                getBizObjList();
                // Ok we got fresh data so highlight the bizobj that was 
                // just inserted
                if (explicitBizObjId != null && m_bizobjs != null)
                {
                    // Reselects the object that was new before the save, using the key it held
                    // then, so the freshly fetched list shows the just-inserted item as current.
                    // It only runs on a real save, after the list has been refetched.
                    selectBizObj(explicitBizObjId, this);
                }
            }
        }
        /// <summary>
        /// The current object is saved only when detail displays show it and it was changed.
        /// </summary>
        protected virtual bool shouldUpdateBizObj(List<IBizObjDisplay> detailDisplays)
        {
            return detailDisplays != null && detailDisplays.Count != 0 && CurrentBizObj.isDirty();
        }
        protected virtual bool validateBizObj(IBizObj obj)
        {
            return validateBizObj(obj, true);
        }
        protected virtual bool validateBizObj(IBizObj obj, bool addErrors)
        {
            List<ValidationError> errors = obj.validate();
            // Any validation error sets m_hadValidationErrors. That flag is never reset in this
            // class.
            if (errors != null && errors.Count != 0)
            {
                m_hadValidationErrors = true;
                if (addErrors)
                {
                    foreach (ValidationError error in errors)
                        m_procState.BPC.Messenger.add("Error-InvalidParameter", error);
                }
                return false;
            }
            return true;
        }

        virtual public IResults updateBizObj(IBizObj obj)
        {
            IResults rc = null;
            // only in the case where there is an updaterule 
            // do we care about ruleresults
            if (validateBizObj(obj))
                if (!Cmn.IsEmpty(m_updateBizObjRule))
                {
                    rc = App.ruleMgr.execute(m_updateBizObjRule, getUpdateBizRuleParameters(obj));

                    // We should always return the object from the update rule because
                    // that object is the most authoritative
                    if (rc.CallResults != null && rc.ExceptionInfo == null && rc.CallResults is IBizObj)
                        m_currentBizObj = (IBizObj)rc.CallResults;
                    clearDependentChildBizProcs();
                }
                else
                {
                    // First we update any dirty bizobjects because we have to add them
                    if (obj.isDirty())
                    {
                        // if we already have the obj here then just leave it alone!
                        // The reason we should leave it alone is that changing it
                        // may make the user's cursor strand in the list.
                        IBizObjList list = SourceBizObjs;
                        if (list != null)
                        {
                            // KLUDGE!!!!!
                            // this is the case where we may well wrongly add a new object to the master list
                            // the logic is that we keep around objects for awhile, even if we should delete or unselect them
                            // then later we find the base object in the master list, instead of adding another one, we need to
                            // find the base object in the master list and update it

                            if (list is MasterBaseBizObjList)
                                list = ((MasterBaseBizObjList)list).BaseList;

                            // The object is added only if its key is not already in the list,
                            // searching the base list of a merged list. An object already present
                            // is left in place so the list cursor is not disturbed.
                            if (list.search(SourceBizObjs.objectType.KeyFieldNames, obj.KeyValue) == null)
                            {
                                list.Add(obj);
                                list.refreshIndexesFromBizObj(obj);
                                clearDependentChildBizProcs();
                                
                            }
                        }
                    }
                }
            return rc;
        }

        /// <summary>
        /// Saves the object; with callAfterUpdate, the results of the update rule are then passed
        /// to afterUpdateBizObj.
        /// </summary>
        virtual public IResults updateBizObj(IBizObj obj, bool callAfterUpdate)
        {
            IResults rc = updateBizObj(obj);
            if (callAfterUpdate && rc != null)
                afterUpdateBizObj(rc, obj, false, true);
            return rc;
        }

        protected virtual void afterUpdateBizObj(IResults rc, IBizObj bizObj, bool refreshOnly, bool fullProcessing)
        {
            if (rc.ExceptionInfo == null)
                showUpdateSuccessfulMessage(bizObj);
            else
                showUpdateFailedMessage(bizObj, rc.ExceptionInfo);
        }

        // Hooks for the messages shown after an update; by default none is shown.
        protected virtual void showUpdateSuccessfulMessage(IBizObj bizObj)
        {
        }
        protected virtual void showUpdateFailedMessage(IBizObj bizObj, Exception e)
        {
        }

        /// <summary>
        /// Saves several changed objects at once with the bulk update rule, or one by one when
        /// there is none.
        /// </summary>
        public virtual void updateBizObjs(IBizObjList bizObjs)
        {
            if (!Cmn.IsEmpty(m_bulkUpdateBizObjsRule))
            {
                App.ruleMgr.execute(m_bulkUpdateBizObjsRule, getBulkUpdateBizRuleParameters(bizObjs));
                clearDependentChildBizProcs();
            }
            else
                foreach (IBizObj obj in bizObjs)
                    updateBizObj(obj);
        }

        virtual public void deleteBizObj()
        {
            deleteBizObj(m_procState.get("id"), true);
        }
        virtual public void deleteBizObj(Object key)
        {
            deleteBizObj(key, false);
        }
        virtual public void deleteBizObj(Object key, bool refreshDisplays)
        {
            if (!Cmn.IsEmpty(BizObjTypeName))
            {
                IBizObjDefinition def = App.bizObjMgr.getDefinition(BizObjTypeName);
                // The key is converted to the definition's key type so that the comparisons below
                // match it.
                if (def != null && key != null)
                    key = def.convertValueToKeyType(key.ToString());
            }
            if (!Cmn.IsEmpty(m_deleteBizObjRule))
            {
                IResults rc = App.ruleMgr.execute(m_deleteBizObjRule, getDeleteRuleParameters(key));
                // A failed delete is reported and keeps the id; after a rule-based delete, the id
                // is cleared so the next read picks a new current object.
                if (rc.ExceptionInfo != null)
                    displayMessageFromBizRuleException("Error-BizRuleSystemError", rc.ExceptionInfo);
                else
                    m_procState.put("id", null);
            }
            else
            {
                if (SourceBizObjs != null)
                {
                    int ttl = SourceBizObjs.numElements;
                    for (int i = 0; i < ttl; i++)
                        if (((IComparable)SourceBizObjs[i].KeyValue).CompareTo(key) == 0)
                        {
                            SourceBizObjs.RemoveAt(i);
                            break;
                        }
                }

            }
            if (refreshDisplays)
            {
                clearRetrievedData();
                clearDependentChildBizProcs();
                showData(ForceLevel.mustShowGetAllDataIfNeeded);
            }
        }
        virtual protected Object convertValueToKeyType(Object val)
        {
            return (SourceBizObjs == null || val == null) ? val : SourceBizObjs.objectType.convertValueToKeyType(val.ToString());
        }

        public void moveToLast()
        {
        }

        public void moveToFirst()
        {
        }

        /// <summary>
        /// Index of the current object in the list (the first one when no id is set), or -1.
        /// </summary>
        protected virtual int getCurrentItemIndex()
        {
            object key = m_procState.get("id");
            if (key == null && SourceBizObjs != null && SourceBizObjs.numElements != 0)
                key = SourceBizObjs[0].KeyValue;
            key = convertValueToKeyType(key);

            if (SourceBizObjs != null)
                for (int i = 0; i < SourceBizObjs.numElements; i++)
                {
                    IComparable item = SourceBizObjs[i].KeyValue as IComparable;
                    if (item != null && item.CompareTo(key) == 0)
                        return i;
                }
            return -1;
        }

        public virtual void moveNext()
        {
            if (SourceBizObjs == null)
                return;

            int i = getCurrentItemIndex();
            // Moving next wraps from the last element to the first. If the current key is
            // not found, nothing changes.
            if (i != -1)
            {
                i = i == SourceBizObjs.numElements - 1 ? 0 : i + 1;
                m_procState.put("id", SourceBizObjs[i].KeyValue);
                getCurrentBizObj();
                clearDependentChildBizProcs();
            }
        }

        public virtual void movePrev()
        {
            if (SourceBizObjs == null)
                return;

            int i = getCurrentItemIndex();
            if (i != -1)
            {
                // Moving back wraps from the first element to the last.
                i = i == 0 ? SourceBizObjs.numElements - 1 : i - 1;
                m_procState.put("id", SourceBizObjs[i].KeyValue);
                getCurrentBizObj();
                clearDependentChildBizProcs();
                // We don't want to have a force data refresh because 
                // we are just moving the pointer
            }
        }
        public virtual void cancelEdits()
        {
            // Dropping the in-progress add makes CurrentBizObj fall back to the stored object,
            // which is then reloaded.
            State.InProgressAddBizObj = null;
            getCurrentBizObj();
            clearDependentChildBizProcs();
        }

        public virtual void changeMasterDataOption()
        {
            // This turns out to be stupidly a case where the BP technically has two different properties
            // that it needs to magically turn on or off at the same time
            // The list switches the master data from shown or hidden
            // The showdata and filtering also need to happen
            IBizObjList l = SourceBizObjs;
            if (l != null && l is MasterBaseBizObjList)
            {
                MasterBaseBizObjList mbl = (MasterBaseBizObjList)l;
                // The stored display option and the list's visibility are toggled together between
                // blended and baseOnly.
                if (MasterDataDisplayOption == MasterBaseBizObjListDisplayOption.blended)
                    mbl.MasterVisibility = MasterDataDisplayOption = MasterBaseBizObjListDisplayOption.blOnly;
                else
                    mbl.MasterVisibility = MasterDataDisplayOption = MasterBaseBizObjListDisplayOption.blended;
            }
        }

        public virtual void clearFilterSortCriteria()
        {
            FilterSortCriteria = null;
        }
       
        protected virtual void setupActions()
        {
            m_actions.addAction(new GenericAction("SwitchEdit", true,
                new ActionTrigger(switchEditMode), this));
            m_actions.addAction(new GenericAction("RefreshData", true,
                new ActionTrigger(refreshData), this));
            m_actions.addAction(new GenericAction("ClearFilterSort", true,
                new ActionTrigger(clearFilterSortCriteria), this));
            m_actions.addAction(new GenericAction("AddBizObj", false,
                new ActionTrigger(addNewBizObj), this));
            m_actions.addAction(new GenericAction("UpdateBizObj", false,
                new ActionTrigger(updateBizObj), this));
            m_actions.addAction(new GenericAction("DeleteBizObj", false,
                new ActionTrigger(deleteBizObj), this));
            m_actions.addAction(new GenericAction("MoveToFirst", true,
                new ActionTrigger(moveToLast), this));
            m_actions.addAction(new GenericAction("MoveToLast", true,
                new ActionTrigger(moveToLast), this));
            m_actions.addAction(new GenericAction("MoveNext", true,
                new ActionTrigger(moveNext), this));
            m_actions.addAction(new GenericAction("MovePrev", true,
                new ActionTrigger(movePrev), this));
            m_actions.addAction(new GenericAction("MasterDataOption", false,
                new ActionTrigger(changeMasterDataOption), this));
            m_actions.addAction(new GenericAction("SelectBizObj",
                true, true, this, new ActionParamTrigger(selectBizObj)));
            m_actions.addAction(new GenericAction("CancelEdits", false,
                new ActionTrigger(cancelEdits), this));
            ((GenericAction)m_actions["CancelEdits"]).Availability = ActionAvailability.none;

        }

        //
        // this provides access to important services used
        // across all business processes
        //---------------------------------------------
        // Application
        //
        protected IApplication App
        {
            get
            {
                return Application.currentApp;
            }
        }

        //
        // datasecurity
        protected ISecurityPrincipal CurrentPrincipal
        {
            get
            {
                Debug.Assert(App.securityMgr.currentPrincipal != null);
                return App.securityMgr.currentPrincipal;
            }
        }
        protected IBizObj CurrentUser
        {
            get
            {
                Debug.Assert(App.securityMgr.currentPrincipal.additionalInfo != null);
                Debug.Assert(App.securityMgr.currentPrincipal.additionalInfo is IBizObj);
                return CurrentPrincipal.additionalInfo as IBizObj;
            }
        }

        protected Guid CurrentCompanyId
        {
            get
            {
                Debug.Assert(((INameAddressSupport)CurrentUser).get("companyId") != null);
                Debug.Assert(((INameAddressSupport)CurrentUser).get("companyId") is Guid);
                return (Guid)((INameAddressSupport)CurrentUser).get("companyId");
            }
        }
        protected Guid ActiveCompanyId
        {
            get
            {
                Debug.Assert(((INameAddressSupport)CurrentUser).get("activeCompanyId") != null);
                Debug.Assert(((INameAddressSupport)CurrentUser).get("activeCompanyId") is Guid);
                return (Guid)((INameAddressSupport)CurrentUser).get("activeCompanyId");
            }
        }
        protected IBizObj ActiveCompany
        {
            get
            {
                IResults rc = App.ruleMgr.execute("getCachedCompanyInfo", new object[] { ActiveCompanyId });
                return rc.CallResults as IBizObj;
            }

        }

        protected void displayMessage(String msgId)
        {
            m_procState.BPC.Messenger.add(msgId, null);
        }
        protected void displayMessage(string msgId, INameAddressSupport replacements)
        {
            m_procState.BPC.Messenger.add(msgId, replacements);
        }
        protected void displayMessageFromBizRuleException(string msgId, Exception e, params object[] repInfo)
        {
            FlexiMap map = new FlexiMap();
            map.put("ErrorClass", e.GetType().Name);
            map.put("ErrorMessage", e.Message);
            if (e is BaseException)
                map.put("FullErrorTrace", ((BaseException)e).FullExceptionString);
            if (repInfo != null)
            {
                // repInfo is read as name/value pairs. The inner ++i consumes the value, so an odd
                // count would read past the end of the array.
                Debug.Assert((repInfo.Length % 2) == 0);
                int j = repInfo.Length;
                for (int i = 0; i < j; i++)
                    map.put(repInfo[i].ToString(), repInfo[++i]);
            }
            m_procState.BPC.Messenger.add("Error-BizRuleSystemError", map);
        }
        public static void resetShowDataCounts()
        {
            ShowDataCounts = new Dictionary<string, int>();
        }
        /// <summary>
        /// The counts are a static per-process-id tally of showData calls, shared by all instances
        /// in the app domain.
        /// </summary>
        public static void incrementCount(string id)
        {
            if (ShowDataCounts == null)
                resetShowDataCounts();
            if (!ShowDataCounts.ContainsKey(id))
                ShowDataCounts[id] = 1;
            else
                ShowDataCounts[id] = ShowDataCounts[id] + 1;
        }

        public static Dictionary<string, int> ShowDataCounts = null;
    }
}
