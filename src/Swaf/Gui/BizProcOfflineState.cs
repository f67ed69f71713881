/*
 * Keeps a business process's offline state: a map of named state values and parent process entries
 * grouped by their DataId. processOfflineState fills both from an XML element. Attributes of a
 * State child become map entries, each ParentBizProc child becomes a ParentBizProcInfo, and a
 * FilterSortOptions child is turned into a business object stored in the map under "fsCritera".
 * The State and ParentBizProcs properties create their collections on first read, so callers never
 * get null.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.Gui
{
	[Serializable]
	public class BizProcOfflineState
	{
		public string Id;
		public string FactoryName;
		public bool IsSetToProcessLast = false;
		public IBizObj InProgressAddBizObj = null;
		
		public BizProcOfflineState ( string id )
		{
			Id = id;
		}

		public void processOfflineState ( XmlElement offlineStateInfo )
		{
			XmlElement state = offlineStateInfo.SelectSingleNode ("State") as XmlElement;
			if ( state != null )
			{
				// A fresh map replaces any earlier one, so values put before this call are
				// dropped.
				m_state = new FlexiMap ();
				foreach ( XmlAttribute att2 in state.Attributes )
					m_state.put ( att2.Name, att2.Value );
			}

			XmlNodeList list = offlineStateInfo.SelectNodes ( "ParentBizProc" );
			// The dictionary is replaced only when at least one ParentBizProc element exists;
			// otherwise earlier entries survive.
			if ( list.Count > 0 )
				m_parentBizProcInfos = new Dictionary<string,List<ParentBizProcInfo>> ();

			int count = 0;
			foreach ( XmlElement elem in list )
			{
				// Postfix increment gives the first element "gen0", the second "gen1", and so on.
				addParentBizProcInfo ( new ParentBizProcInfo ( elem, "gen" + count++ ) );
			}
			
			XmlElement e  = offlineStateInfo.SelectSingleNode ( "FilterSortOptions" ) as XmlElement;
			if ( e != null )
			{
				// The element's own XML is parsed as a source, and the first item of its
				// FilterSortOptions list is taken.
				IBizObj search = Application.currentApp.bizObjMgr.createSource ( SourceType.BasicSource, e.OuterXml ).getList ( 
					"FilterSortOptions",  null )[0];
            
				// Goes through State so the map exists even when no State element was present.
				State.put("fsCritera", search);
			}
		}

		public void addParentBizProcInfo ( ParentBizProcInfo pinfo )
		{
			if ( m_parentBizProcInfos == null )
				m_parentBizProcInfos = new Dictionary<string,List<ParentBizProcInfo>> ();

			// Entries sharing a DataId collect in one list in the order they were added.
			if ( ! m_parentBizProcInfos.ContainsKey ( pinfo.DataId ) )
				m_parentBizProcInfos[pinfo.DataId] = new List<ParentBizProcInfo> ();

			m_parentBizProcInfos[pinfo.DataId].Add ( pinfo );
		}
		
		public IMap State 
		{
			get
			{
				if ( m_state == null )
					m_state = new FlexiMap ();

				return m_state;
			}
		}

		public Dictionary<string,List<ParentBizProcInfo>> ParentBizProcs
		{
			get
			{
				if ( m_parentBizProcInfos == null )
					m_parentBizProcInfos = new Dictionary<string,List<ParentBizProcInfo>> ();

				return m_parentBizProcInfos;
			}
		}

		protected IMap m_state;
		protected Dictionary<string,List<ParentBizProcInfo>> m_parentBizProcInfos;

	}
}
