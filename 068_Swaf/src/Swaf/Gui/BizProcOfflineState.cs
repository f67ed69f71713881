/*
 * Holds the offline state of one business process: a map of state values and a set of parent
 * process links, both read from an XML description by processOfflineState. The State and
 * ParentBizProcs properties create empty containers on first read, so callers get no null even
 * when processOfflineState was never called or found nothing.
 */
using System.Collections.Generic;
using Swaf.Container;
using Swaf.BizObj;
using System.Xml;

namespace Swaf.Gui
{
    public class BizProcOfflineState
    {
        public BizProcOfflineState(string id)
        {
            Id = id;
        }

        public void processOfflineState(XmlElement offlineStateInfo)
        {
            // Every attribute of the first State child becomes one string entry in a new map,
            // replacing any earlier map.
            XmlElement stateElement = offlineStateInfo.SelectSingleNode("State") as XmlElement;
            if (stateElement != null)
            {
                m_state = new FlexiMap();
                foreach (XmlAttribute att in stateElement.Attributes)
                {
                    m_state.put(att.Name, att.Value);
                }
            }

            XmlNodeList parentBizProcs = offlineStateInfo.SelectNodes("ParentBizProc");
            // The dictionary is replaced only when at least one ParentBizProc element exists, so
            // an earlier set survives a description without any.
            if (parentBizProcs.Count > 0)
                m_parentBizProcInfos = new Dictionary<string, ParentBizProcInfo> ();

            int i = 0;
            foreach (XmlElement parentBizProcInfo in parentBizProcs)
            {
                bool fullDependency = false;
                bool cacheValue = true; // By default we do not throw away the cached value of the parent...
                if (parentBizProcInfo.HasAttribute("fullDependency"))
                {
                    // bool.Parse accepts only true or false text, ignoring case and surrounding
                    // whitespace, and throws on anything else.
                    fullDependency = bool.Parse(parentBizProcInfo.GetAttribute("fullDependency"));
                }
                if (parentBizProcInfo.HasAttribute("cacheValue"))
                {
                    cacheValue = bool.Parse(parentBizProcInfo.GetAttribute("cacheValue"));
                }

                // Entries without a dataId get keys gen0, gen1 and so on, counting only those
                // unnamed entries.
                ParentBizProcInfo parInfo = new ParentBizProcInfo((parentBizProcInfo.HasAttribute("dataId") 
                                                                             ? parentBizProcInfo.GetAttribute("dataId") : "gen" + i++), // If not specified, generate one
                                    parentBizProcInfo.HasAttribute("id") ? parentBizProcInfo.GetAttribute("id") : null,
                                    parentBizProcInfo.HasAttribute("fieldName") ? parentBizProcInfo.GetAttribute("fieldName") : null,
                                    fullDependency, cacheValue);
                // Add throws on a duplicate DataId, including an explicit dataId equal to a
                // generated one.
                m_parentBizProcInfos.Add(parInfo.DataId, parInfo);
            }
        }


        public INameAddressSupport State
        {
            get
            {
                if (m_state == null) 
                    m_state = new FlexiMap();

                return m_state; 
            }
        }

        public Dictionary<string, ParentBizProcInfo> ParentBizProcs
        {
            get 
            {
                if (m_parentBizProcInfos == null)
                    m_parentBizProcInfos = new Dictionary<string, ParentBizProcInfo>();
                return m_parentBizProcInfos; 
            }
        }
       
        protected Dictionary<string, ChildWidgetInfo> m_childWidgets = null;
        protected Dictionary<string, ParentBizProcInfo> m_parentBizProcInfos = null;
        protected INameAddressSupport m_state = null;
        public string Id;
        public string FactoryName;
        public bool IsSetToProcessLast = false;
        public IBizObj InProgressAddBizObj = null;
    }
}
