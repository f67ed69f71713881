/*
 * Wraps a business process for a GUI page, linking its saved offline state to the page's widgets
 * and to parent processes through the coordinator. The widget queries scan the coordinator's page
 * widget states and keep those whose type matches and whose parent ids include this process's
 * offline id. Each kept state is resolved to its live widget. The name-address members act as a
 * data source: a lookup checks the offline state bag, then a named parent process's cached or
 * current business object, then the host environment. The business process itself is created
 * lazily by nickname from the "BizProcs" factory on first access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;

namespace Swaf.Gui {
	public class ActiveBizProc : INameAddressSupport, IEnumerable {
	
		protected IBizProcCoordinator m_bpc;
		protected BizProcOfflineState m_offlineState;

		protected bool m_createdFromPage = false;
		public bool CreatedFromPage {
			get { return m_createdFromPage; }
			set { m_createdFromPage = value; }
		}

		public BizProcOfflineState OfflineState {
			get { return m_offlineState; }
		}

		public bool ForceShowBizObj = false;
	
		/// <summary>
		/// Announces the new instance to the coordinator's host view, when one exists, before any
		/// business process has been created.
		/// </summary>
		public ActiveBizProc(IBizProcCoordinator bpc, BizProcOfflineState offlineState) {
			m_bpc = bpc;
			m_offlineState = offlineState;
			if (bpc.HostView != null)
				bpc.HostView.BizProcCreated (this);
		}

		public IBizProcCoordinator BPC {
			get { return m_bpc; }
		}

		protected IBusinessProcess m_bizProc;
		/// <summary>
		/// Lets internal code supply the process directly, so the BizProc getter never calls the
		/// factory.
		/// </summary>
		internal void setBizProc (IBusinessProcess bizproc) {
			m_bizProc = bizproc;
		}
		public IBusinessProcess BizProc {
			get {
				if (m_bizProc == null) {
					// The factory receives this instance as its only constructor argument.
					// initialize runs just for IBusinessProcessInternal processes, and only once,
					// because later calls find the field already set.
					m_bizProc = (Application.globalApp.factories["BizProcs"].createFromNickName (OfflineState.FactoryName, new object[] {this})) as IBusinessProcess;
					if (m_bizProc is IBusinessProcessInternal)
						((IBusinessProcessInternal) m_bizProc).initialize ();
				}
				return m_bizProc;
			}
		}

		/// <summary>
		/// Returns null rather than an empty list when no pager widget matches.
		/// </summary>
		public List<IPaginationDisplay> getPagerDisplays () {
			List<IPaginationDisplay> displays = null;
			List<string> widgetIds = OfflineWidgetKeys;
			WidgetOfflineState wos = null;
			foreach (string id in widgetIds) {
				if (m_bpc.PageState.WidgetStates.TryGetValue (id, out wos)) {
					foreach (string parentId in wos.ParentBizProcIds) {
						// The widget is added once for each of its parent ids that equals this
						// process's id.
						if (wos.BizProcWidgetType == BizProcWidgetType.pager && OfflineState.Id.CompareTo(parentId) == 0) {
							ActiveWidget aw = m_bpc.getActiveWidget (wos.Id);
							if (aw != null) {
								if (displays == null)
									displays = new List<IPaginationDisplay>();
								displays.Add (aw.Widget as IPaginationDisplay);
							}							
						}
					}
				}
			}
			return displays;
		}

		public List<IBizObjListDisplay> getListDisplays() {
			List<IBizObjListDisplay> displays = new List<IBizObjListDisplay>();
			List<string> widgetIds = OfflineWidgetKeys;
			WidgetOfflineState wos = null;
			foreach (string id in widgetIds) {
				if (m_bpc.PageState.WidgetStates.TryGetValue(id, out wos)) {
					foreach (string parentId in wos.ParentBizProcIds) {
						if (wos.BizProcWidgetType == BizProcWidgetType.list && OfflineState.Id.CompareTo (parentId) == 0) {
							ActiveWidget aw = m_bpc.getActiveWidget (wos.Id);
							if (aw != null)
								displays.Add (aw.Widget as IBizObjListDisplay);
						}
					}
				}
			}
			return displays;
		}

		public List<IBizObjDisplay> getDetailsDisplays() {
			List<IBizObjDisplay> displays = new List<IBizObjDisplay>();
			List<string> widgetIds = OfflineWidgetKeys;
			WidgetOfflineState wos = null;
			foreach (string id in widgetIds) {
				if (m_bpc.PageState.WidgetStates.TryGetValue(id, out wos)) {
					foreach (string parentId in wos.ParentBizProcIds) {
						if (wos.BizProcWidgetType == BizProcWidgetType.disp && OfflineState.Id.CompareTo(parentId) == 0) {
							ActiveWidget aw = m_bpc.getActiveWidget (wos.Id);
							if (aw != null)
								displays.Add (aw.Widget as IBizObjDisplay);
						}
					}
				}
			}
			return displays;
		}

		public List<IActionTrigger> getActionTriggers () {
			List<IActionTrigger> triggers = new List<IActionTrigger>();
			// Iterates the states directly and tests membership with Contains, so each matching
			// widget is added at most once.
			foreach (WidgetOfflineState wos in m_bpc.PageState.WidgetStates.Values) {
				if (wos.BizProcWidgetType == BizProcWidgetType.button &&
					wos.ParentBizProcIds.Contains(this.OfflineState.Id)) {
					ActiveWidget aw = m_bpc.getActiveWidget (wos.Id);
					// The as cast gives null for a widget that does not implement IActionTrigger,
					// and that null is still added.
					if (aw != null)
						triggers.Add (aw.Widget as IActionTrigger);
				}
			}
			return triggers;
		}
		
		public List<object> getChildControls (BizProcWidgetType t) {
			List<object> controls = new List<object>();
			foreach (WidgetOfflineState wos in m_bpc.PageState.WidgetStates.Values) {
				if (wos.BizProcWidgetType == t &&
					wos.ParentBizProcIds.Contains(this.OfflineState.Id)) {
					ActiveWidget aw = m_bpc.getActiveWidget (wos.Id);
					if (aw != null)
						controls.Add (aw.Widget);
				}
			}
			return controls;
		}
		
		/// <summary>
		/// Copies the keys into a new list sized to the dictionary count, so callers get a snapshot
		/// of the keys.
		/// </summary>
		public List<string> OfflineWidgetKeys {
			get {
				List<string> keys = new List<string>(m_bpc.PageState.WidgetStates.Count);
				foreach (string key in m_bpc.PageState.WidgetStates.Keys) keys.Add (key);
				return keys;
			}
		}

		public List<IBizObjDisplay> getFilterSortDisplays () {
			return null;
		}

		/// <summary>
		/// Uses only the first entry of the parent list. Returns null when the name has no parent
		/// entry or the coordinator finds no such process.
		/// </summary>
		public ActiveBizProc getParentBizProc (string name) {
			ActiveBizProc abp = null;
			List<ParentBizProcInfo> lpbpi = null;

			if (OfflineState.ParentBizProcs.TryGetValue (name, out lpbpi))
				abp = BPC.getActiveBizProc (lpbpi[0].ParentId);
			return abp;
		}

		public IBizObj InProgressAddBizObj {
			get { return OfflineState.InProgressAddBizObj; }
			set { OfflineState.InProgressAddBizObj = value; }
		}

		#region INameAdressSupport Members

		public object this[string name] {
			get { return get (name); }
			set { put (name, value); }
		}

		public object this[string name, object oneArg] {
			get { return get (name, oneArg); }
		}

		public object get(string name) {
			return get (name, (object) true);
		}
	
		/// <summary>
		/// A bool oneArg decides whether a parent's cached field value may be used; any other
		/// argument leaves caching on.
		/// </summary>
		public object get (string name, object oneArg) {
			try {
				bool useCache = true;
				if (oneArg is bool) useCache = (bool) oneArg;
				// The "itsMe" flag stays in the state bag for the whole lookup. The finally block
				// clears it on every exit, including the early _bizProcId return and exceptions.
				OfflineState.State.put ("itsMe", true);
				if (name.CompareTo ("_bizProcId") == 0)
					return OfflineState.Id;
				object val = OfflineState.State.get (name);
				if (val == null) {
					// Reading BizProc forces lazy creation of the business process.
					string id = BizProc.Id;
					List<ParentBizProcInfo> lpbpi = null;
					if (OfflineState.ParentBizProcs.TryGetValue (name, out lpbpi)) {
						// The cache is used only when the caller allows it, the parent entry
						// allows it, and a value has already been stored.
						if (useCache && lpbpi[0].UseCache && lpbpi [0].ParentSelectedBizObjFieldValueCache != null)
							val = lpbpi [0].ParentSelectedBizObjFieldValueCache;
						else {
							ActiveBizProc abp = m_bpc.getActiveBizProc (lpbpi[0].ParentId);
							if (abp != null && abp.BizProc.CurrentBizObj != null) {
								// An empty field name yields the parent's whole current object and
								// "_list" yields its source objects. Any other name reads that
								// field from the current object.
								if (Cmn.IsEmpty (lpbpi[0].ParentSelectedBizObjFieldName)) 
									val = abp.BizProc.CurrentBizObj;
								else if (lpbpi[0].ParentSelectedBizObjFieldName.CompareTo ("_list") == 0)
									val = abp.BizProc.SourceBizObjs;
								else
									val = ((INameAddressSupport) abp.BizProc.CurrentBizObj).get (lpbpi[0].ParentSelectedBizObjFieldName);
								// A value is cached only when the parent process exists and has a
								// current object.
								lpbpi[0].ParentSelectedBizObjFieldValueCache = val;
							}
						}
					}
				}
				if (val == null) {
					// Dots are removed before the host is asked, so "order.total" is requested as
					// "ordertotal" but stored under "order.total". Only non-null host values are
					// stored.
					string dataName = name;
					if (!(name.IndexOf ('.') == -1))
						dataName = dataName.Replace (".","");
					
					val = m_bpc.getDataValueFromHostEnvironment (dataName, this);
					if (val != null)
						OfflineState.State.put (name, val);
				}
				return val;
			} finally { OfflineState.State.put ("itsMe", null); }
		}

		/// <summary>
		/// Extra arguments are ignored; this overload always allows the cache.
		/// </summary>
		public object get (string name, params object[] p) {
			return this.get(name, (object) true);
		}

		/// <summary>
		/// A name matching a parent entry's DataId writes that entry's cached value instead of the
		/// state bag, stopping at the first match.
		/// </summary>
		public void put (string name, object newValue) {
			foreach (List<ParentBizProcInfo> lpbpi in OfflineState.ParentBizProcs.Values) 
				if (string.Compare(lpbpi[0].DataId, name) == 0) {
					lpbpi[0].ParentSelectedBizObjFieldValueCache  = newValue;
					return;
				}
			OfflineState.State.put (name, newValue);			
		}

		/// <summary>
		/// extraInfo reaches the state bag only when no parent entry's DataId matches.
		/// </summary>
		public void put (string name, object newValue, object extraInfo) {
			foreach (List<ParentBizProcInfo> lpbpi in OfflineState.ParentBizProcs.Values) 
				if (string.Compare(lpbpi[0].DataId, name) == 0) {
					lpbpi[0].ParentSelectedBizObjFieldValueCache  = newValue;
					return;
				}
			OfflineState.State.put (name, newValue, extraInfo);
		}

		public bool isGetOnly {
			get { return false; }
		}

		#endregion

		#region INameAddressSupport Members


		public  XmlSerializationSupport SerializationSupport {
			get { return XmlSerializationSupport.None; }
		}

		public string Xml {
			get { throw new Exception("The method or operation is not implemented."); }
		}

		public string getXml(string options) {
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion

		#region INameAddressSupport Members


		/// <summary>
		/// Falls back to a full get, which may create the process, query a parent or the host, and
		/// store the result.
		/// </summary>
		public bool containsField(string nameAddress) {
			bool containsThis = OfflineState.State.containsField (nameAddress);
			if (!containsThis && get (nameAddress) != null)
				containsThis = true;
			return containsThis;
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Enumeration covers only the offline state bag, not parent or host values.
		/// </summary>
		public IEnumerator GetEnumerator() {
			return OfflineState.State.GetEnumerator();
		}

		#endregion
	}

}
