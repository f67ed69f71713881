/*
 * Builds a list of MapPoint objects for a map display from the process's parent processes. Parents
 * linked as dataSource supply the items, and each carries a Meta string holding a field name and
 * an optional page size. The field name decides, through the filter-sort criteria, whether that
 * source is shown, and selectBizObj matches the same name to route a selection back to its source.
 * Parents linked as mapPin supply the lists used for map icons. getBizObjList must run before
 * addToList, since it creates the list that addToList fills.
 */
using System;
using System.Collections.Generic;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;

namespace GoogleMap.Gui
{
    public class GoogleMapBizProc : BaseBusinessProcess
    {
        public GoogleMapBizProc(ActiveBizProc procState) : base(procState) { }

        protected override void setupRuleNames()
        {
        }

        public override Privileges CurrentEditPrivilege
        {
            get 
            {
                return Privileges.ReadOnly | Privileges.Edit;
            }
        }

        /// <summary>
        /// add the google map items to a display as necessary (not for every display we need to do this)
        /// </summary>
        /// <param name="disp">the display to refresh</param>
        /// <param name="cur">Biz object in the current list that the display needs to display</param>
        protected override void showBizObjListInDisplay(IBizObjListDisplay disp, IBizObjCursor cur)
        {
            // Only map displays get icons; each mapPin parent's source list is passed in parent
            // order, one array slot per parent.
            if (disp is IMapDisplay)
            {
                if (State.ParentBizProcs.ContainsKey("mapPin")) // mapPin is the default parent relationship name (see MapDisplayProc.xml)
                {
                    List<ParentBizProcInfo> dsNames = State.ParentBizProcs["mapPin"];
                    IBizObjList[] mapItems = new IBizObjList[dsNames.Count];
                    for(int i=0; i<mapItems.Length; i++)
                        mapItems[i] = m_procState.BPC.getActiveBizProc(dsNames[i].ParentId).BizProc.SourceBizObjs;
                    ((IMapDisplay)disp).setupMapIcons(mapItems);
                }
            }
            base.showBizObjListInDisplay(disp, cur);
        }

        public override IBizObj selectBizObj(object keyValue, object source)
        {
            // The key is expected as "source,id"; for "stores,42" the parent whose first Meta part
            // equals "stores" is told to select id "42". The map itself selects nothing and
            // returns null.
            string[] parts = keyValue.ToString().Split(',');
            string dsName = parts[0];   // not good practice -- could have commas in the name
            string id = parts[1];
            if (State.ParentBizProcs.ContainsKey("dataSource")) // default parent name (see MapDisplayProc.xml)
            {
                List<ParentBizProcInfo> dsNames = State.ParentBizProcs["dataSource"];
                foreach (ParentBizProcInfo dataSource in dsNames)
                {
                    string[] meta = dataSource.Meta.Split(',');
                    if (meta[0].CompareTo(dsName) == 0)
                    {
                        m_procState.BPC.getActiveBizProc(dataSource.ParentId).BizProc.selectBizObj(id, null);
                        // Only the first matching source receives the selection.
                        break;
                    }
                }
            }
            return null;
        }

        protected override void getBizObjList()
        {
            if (State.ParentBizProcs.ContainsKey("dataSource"))
            {
                List<ParentBizProcInfo> dsNames = State.ParentBizProcs["dataSource"];
                this.m_bizobjs = App.bizObjMgr.createList("MapPoint");
                foreach (ParentBizProcInfo dataSource in dsNames)
                {
                    bool skipDataSource = false;
                    // With no page size, or one that fails to parse (TryParse then yields 0), the
                    // whole source list is used.
                    int pageSize = -1;
                    string filterField = null;
                    if (!Cmn.IsEmpty(dataSource.Meta))
                    {
                        string[] meta = dataSource.Meta.Split(',');
                        filterField = meta[0];
                        if(meta.Length > 1)
                            int.TryParse(meta[1], out pageSize);
                    }
                    // When criteria exist, a source is shown only if the filter option for its
                    // field is true; without criteria every source is shown.
                    if (m_filterSortCriteria != null)
                        skipDataSource = !Cmn.IsTrue(m_filterSortCriteria["filterOptions.(field:" + filterField + ").value"]);
                    if (!skipDataSource)
                    {
                        ActiveBizProc bizProc = m_procState.BPC.getActiveBizProc(dataSource.ParentId);
                        IBizObjList bizItems = bizProc.BizProc.SourceBizObjs;
                        // A parent with no source list contributes only its current object.
                        if (bizItems != null)
                        {
                            int start = 0;
                            int end = bizItems.numElements;

                            if (pageSize > 0)
                            {
                                // Only the current page is used, for example page 2 of size 10
                                // gives items 20 to 29. The end is capped at the list size.
                                int page = ((BaseBusinessProcess)bizProc.BizProc).CurrentPage;
                                start = page * pageSize;
                                // With 25 items, page 2 and size 10 give items 20 to 24.
                                end = Math.Min(start + pageSize, bizItems.numElements);
                            }
                            for (int i = start; i < end; i++)
                                addMapItemsFromBizObj(bizItems[i], dataSource, filterField);
                        }
                        else
                            addMapItemsFromBizObj(bizProc.BizProc.CurrentBizObj, dataSource, filterField);
                    }
                }
                // Set only when dataSource parents exist; otherwise no list is built here.
                m_retrievedBizObjList = true;
            }
        }

        /// <summary>
        /// When the parent link names a field, the item's value in that field becomes the map
        /// location, one point per element if it is a list, with the item kept as parent. Otherwise
        /// the item itself is the location and has no parent.
        /// </summary>
        protected void addMapItemsFromBizObj(IBizObj item, ParentBizProcInfo pinfo, string filterField)
        {
            if (item != null)
            {
                IBizObj newObj = null;
                if(!Cmn.IsEmpty(pinfo.ParentSelectedBizObjFieldName))
                {
                    object tmp = item[pinfo.ParentSelectedBizObjFieldName];
                    if(tmp is IBizObjList)
                    {
                        foreach(IBizObj addr in (IBizObjList)tmp)
                            newObj = addToList(addr, item);
                    }
                    else if (tmp is IBizObj)
                        newObj = addToList((IBizObj)tmp, item);
                }
                else
                    newObj = addToList(item, null);

                if(newObj != null)
                    newObj.put("meta", filterField);
            }
        }

        protected IBizObj addToList(IBizObj addr, IBizObj parent)
        {
            // insertNew adds to the list created by getBizObjList.
            IBizObj mapLoc = m_bizobjs.insertNew();
            mapLoc.put("parent", parent);
            mapLoc.put("location", addr);
            return mapLoc;
        }
    }
}
