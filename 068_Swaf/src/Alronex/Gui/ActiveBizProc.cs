/*
 * Binds a business process's offline state to the page coordinator that hosts it. The process
 * object is created lazily from a factory nickname. The pager, list, detail and action widgets
 * tied to it are found by scanning the page's widget states for its id. Named values are looked up
 * in its own state first, then in its parent processes, then in the host environment, and what is
 * found is cached. put sends a name that matches a parent's data id to that parent's cached value,
 * and any other name into the state.
 */
#region Namespaces

using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using Alronex;
using Alronex.BizObj;
using Alronex.Container;
using Alronex.Logging;
using Alronex.Config;

#endregion

namespace Alronex.Gui
{
  public class ActiveBizProc : INameAddressSupport, IEnumerable
  {
    /// <summary>
    /// Stays null until BizProc is first read.
    /// </summary>
    protected IBusinessProcess m_bizProc;
    protected bool m_createdFromPage;
    protected BizProcOfflineState m_offlineState;

    protected IBizProcCoordinator m_bpc;

    public bool ForceShowBizObj;

    public bool CreatedFromPage
    {
      get { return m_createdFromPage; }
      set { m_createdFromPage = value; }
    }

    public BizProcOfflineState OfflineState
    {
      get { return m_offlineState; }
    }

    /// <summary>
    /// The host view is told about this wrapper before any business process object exists, because
    /// BizProc creates that object only on first access.
    /// </summary>
    public ActiveBizProc(IBizProcCoordinator bpc, BizProcOfflineState offlineState)
    {
      m_bpc = bpc;
      m_offlineState = offlineState;
      // notify the host view that this business process was created
      if (bpc.HostView != null)
      {
        bpc.HostView.BizProcCreated(this);
      }
    }

    public IBizProcCoordinator BPC
    {
      get { return m_bpc; }
    }

    public IBusinessProcess BizProc
    {
      get
      {
        if (m_bizProc == null)
        {
          // The factory receives this wrapper as an argument. If the created object is not an
          // IBusinessProcess the field stays null, and the next read tries to create it again.
          m_bizProc = Application.globalApp.factories["BizProcs"].createFromNickName(OfflineState.FactoryName, this) as IBusinessProcess;
          // initialize runs once per created object, because the result is cached in m_bizProc.
          if (m_bizProc is IBusinessProcessInternal)
          {
            ((IBusinessProcessInternal)m_bizProc).initialize();
          }
        }

        return m_bizProc;
      }
    }



    //---------PAGER INTERFACE---------------------

    public List<IPaginationDisplay> getPagerDisplays()
    {
      // Returns null when no pager matches, whereas the other display getters return an empty
      // list.
      List<IPaginationDisplay> result = null;

      List<string> widgetKeys = this.OfflineWidgetKeys;
      WidgetOfflineState offlineInfo = null;
      ActiveWidget aw;
      foreach (string key in widgetKeys)
      {
        if (m_bpc.PageState.WidgetStates.TryGetValue(key, out offlineInfo))
        {
          // A widget is added once for each of its parent ids that equals this process's id, so an
          // id listed twice adds the widget twice.
          foreach (string bpid in offlineInfo.ParentBizProcIds)
          {
            if (offlineInfo.BizProcWidgetType == BizProcWidgetType.PagingWidget && this.OfflineState.Id.CompareTo(bpid) == 0)
            {
              aw = m_bpc.getActiveWidget(offlineInfo.Id);
              if (aw != null)
              {
                if (result == null)
                {
                  result = new List<IPaginationDisplay>();
                }
                // The as cast adds null for a widget that does not implement IPaginationDisplay.
                result.Add(aw.Widget as IPaginationDisplay);
              }
            }
          }
        }
      }

      return result;
    }


    public List<IBizObjListDisplay> getListDisplays()
    {
      // Collects the list widgets whose parent ids include this process. A missing active widget
      // is skipped, and a widget that is not an IBizObjListDisplay is added as null.
      List<IBizObjListDisplay> result = new List<IBizObjListDisplay>();

      List<string> widgetKeys = this.OfflineWidgetKeys;
      WidgetOfflineState offlineInfo = null;
      ActiveWidget aw;
      foreach (string key in widgetKeys)
      {
        if (m_bpc.PageState.WidgetStates.TryGetValue(key, out offlineInfo))
        {
          foreach (string bpid in offlineInfo.ParentBizProcIds)
          {
            if (offlineInfo.BizProcWidgetType == BizProcWidgetType.ListWidget && this.OfflineState.Id.CompareTo(bpid) == 0)
            {
              aw = m_bpc.getActiveWidget(offlineInfo.Id);
              if (aw != null)
              {
                result.Add(aw.Widget as IBizObjListDisplay);
              }
            }
          }
        }
      }

      return result;
    }

    public List<IBizObjDisplay> getDetailsDisplays()
    {

      List<IBizObjDisplay> result = new List<IBizObjDisplay>();

      List<string> widgetKeys = this.OfflineWidgetKeys;
      WidgetOfflineState offlineInfo = null;
      ActiveWidget aw;
      foreach (string key in widgetKeys)
      {
        if (m_bpc.PageState.WidgetStates.TryGetValue(key, out offlineInfo))
        {
          foreach (string bpid in offlineInfo.ParentBizProcIds)
          {
            if (offlineInfo.BizProcWidgetType == BizProcWidgetType.InspectorWidget && this.OfflineState.Id.CompareTo(bpid) == 0)
            {
              aw = m_bpc.getActiveWidget(offlineInfo.Id);
              if (aw != null)
              {
                result.Add(aw.Widget as IBizObjDisplay);
              }
            }
          }
        }
      }

      return result;

    }

    public List<IActionTrigger> getActionTriggers()
    {
      List<IActionTrigger> result = new List<IActionTrigger>();

      ActiveWidget aw;
      foreach (WidgetOfflineState offlineInfo in m_bpc.PageState.WidgetStates.Values)
      {
        // Iterates the state values directly and tests the parent ids with Contains, so each
        // matching widget is added at most once.
        if (offlineInfo.BizProcWidgetType == BizProcWidgetType.ActionWidget && offlineInfo.ParentBizProcIds.Contains(this.OfflineState.Id))
        {
          aw = m_bpc.getActiveWidget(offlineInfo.Id);
          if (aw != null)
          {
            result.Add(aw.Widget as IActionTrigger);
          }
        }
      }

      return result;
    }

    public List<string> OfflineWidgetKeys
    {
      get
      {
        // Copies the keys into a new list, so the display getters loop over a snapshot rather than
        // over the live key collection.
        List<string> result = new List<string>(m_bpc.PageState.WidgetStates.Count);
        foreach (string key in m_bpc.PageState.WidgetStates.Keys)
        {
          result.Add(key);
        }

        return result;
      }
    }

    public List<IBizObjDisplay> getFilterSortDisplays()
    {
      // Always returns null.
      return null;
    }

    //---------INameAddressSupport IMPLEMENTATION---------------------

    public ActiveBizProc getParentBizProc(string name)
    {
      ActiveBizProc parentBp = null;

      ParentBizProcInfo info = null;
      // The name is a key of ParentBizProcs. The result is null when there is no such key or the
      // coordinator has no active process for the parent id.
      if (OfflineState.ParentBizProcs.TryGetValue(name, out info))
      {
        parentBp = this.BPC.getActiveBizProc(info.ParentId);
      }

      return parentBp;
    }

    public object get(string name)
    {
      return get( name, true);
    }

    /// <summary>
    /// Lookup order: the reserved "_bizProcId", then this process's state, then a parent process,
    /// then the host environment. A non-bool oneArg leaves useChildCache true.
    /// </summary>
    public object get(string name, object oneArg)
    {
      try
      {
        bool useChildCache = true;
        if (oneArg is bool)
        {
          useChildCache = (bool)oneArg;
        }


        // "itsMe" is true in the state for the whole lookup, including the host-environment call
        // that receives this wrapper. The finally block puts null back even when the lookup
        // throws.
        OfflineState.State.put("itsMe", true);
        // This name always answers with the process id and never reaches the state.
        if (name.CompareTo("_bizProcId") == 0)
        {
          return OfflineState.Id;
        }

        object result = OfflineState.State.get(name);

        if (result == null)
        {
          //Check if its a simple bp parent store value that needs to be referred from host environment
          ParentBizProcInfo parentBP = null;
          if (OfflineState.ParentBizProcs.TryGetValue(name, out parentBP))
          {
            // The cached parent value is used only when the caller allows it, the parent enables
            // caching and a value is cached. Otherwise the value is read from the parent's current
            // object and written back to the cache, even when UseCache is false.
            if (useChildCache && parentBP.UseCache && parentBP.ParentSelectedBizObjFieldValueCache != null)
            {
              result = parentBP.ParentSelectedBizObjFieldValueCache;
            }
            else
            {
              ActiveBizProc parentAbp = m_bpc.getActiveBizProc(parentBP.ParentId);
              if (parentAbp != null && parentAbp.BizProc.CurrentBizObj != null)
              {
                // An empty field name yields the parent's whole current object. "_list" yields its
                // source objects. Any other name yields that field of the current object.
                if (Cmn.IsEmpty(parentBP.ParentSelectedBizObjFieldName))
                {
                  result = parentAbp.BizProc.CurrentBizObj;
                }
                else if (parentBP.ParentSelectedBizObjFieldName.CompareTo("_list") == 0)
                {
                  result = parentAbp.BizProc.SourceBizObjs;
                }
                else
                {
                  result = parentAbp.BizProc.CurrentBizObj.get(parentBP.ParentSelectedBizObjFieldName);
                }
                parentBP.ParentSelectedBizObjFieldValueCache = result;
              }
            }
          }
        }

        if (result == null)
        {
          //Remove '.'s
          string simpleName = name;
          // Dots are removed only for the host query, so "a.b.c" is asked for as "abc".
          if (name.IndexOf('.') != -1)
          {
            simpleName = simpleName.Replace(".", "");
          }
          result = m_bpc.getDataValueFromHostEnvironment(simpleName, this);
          if (result != null)
          {
            // The value is stored under the original dotted name, so the next get finds it in the
            // state and does not ask the host again.
            OfflineState.State.put(name, result);
          }

        }
        return result;
      }
      finally
      {

        OfflineState.State.put("itsMe", null);
      }

    }

    public object get(string name, params object[] p)
    {
      // The extra arguments are ignored; this behaves like get(name).
      return get(name, true);
    }

    public void put(string name, object newValue)
    {

      //First check if the name is actually a Bizproc data id. Bizproc data id can be set
      // This is used to manage controlled inter-bizproc communication.
      foreach (ParentBizProcInfo info in OfflineState.ParentBizProcs.Values)
      {
        // The first parent whose DataId equals the name takes the value as its cached field value,
        // and the state is left unchanged.
        if (string.Compare(info.DataId, name) == 0)
        {
          info.ParentSelectedBizObjFieldValueCache = newValue;
          return;
        }
      }

      OfflineState.State.put(name, newValue);
    }

    public void put(string name, object newValue, object extraInfo)
    {
      //First check if the name is actually a Bizproc data id. Bizproc data id can be set
      // This is used to manage controlled inter-bizproc communication.
      foreach (ParentBizProcInfo info in OfflineState.ParentBizProcs.Values)
      {
        if (string.Compare(info.DataId, name) == 0)
        {
          info.ParentSelectedBizObjFieldValueCache = newValue;
          return;
        }
      }

    	// extraInfo reaches only the state's put. A data-id match drops it.
    	OfflineState.State.put(name, newValue, extraInfo);
    }

    public bool isGetOnly
    {
      get { return false; }
    }

    public XmlSerializationSupport SerializationSupport
    {
      get { return XmlSerializationSupport.None; }
    }

    public string Xml
    {
      get
      {
        // Both XML members always throw.
        throw new Exception("The method or operation is not implemented.");
      }
    }

    public string getXml(string options)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    public bool containsField(string nameAddress)
    {
      bool result = OfflineState.State.containsField(nameAddress);
      if (!result)
      {
        // Falls back to a full get, which can query parent processes and the host environment and
        // cache what they return.
        if (get(nameAddress) != null)
        {
          result = true;
        }
      }
      return result;
    }

    public IEnumerator GetEnumerator()
    {
      // Enumerates the entries of the offline state itself, not the values reachable through
      // parent processes or the host.
      return ((IEnumerable)OfflineState.State).GetEnumerator();
    }
  }
}
