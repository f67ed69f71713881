/*
 * Serves business objects and lists from one XML document held in memory. The constructor loads
 * the document once. getList wraps the document element and a query in a ListState and hands it to
 * an XmlBusinessObjectList, and getCursor builds on getList. getObject wraps either the root
 * element or the single node the query selects. getList and getObject both take the object
 * definition from the current application's BizObjManager, and Clear replaces the shared document.
 */
namespace Swaf.BizObj.xml{
    using System;
    using System.Xml;
    using Swaf;
    
    
    /// <summary>
    /// Multple bizobject source's containment modle is not compatible with
    /// this source.  It doesn't have a concept of a single list/object by itself.
    ///
    /// </summary>
    [Serializable]
    public class XmlBizSource : IBizObjSource {
        /// <summary>
        /// The single document that every list, cursor and object from this source reads; Clear
        /// swaps it for an empty one.
        /// </summary>
        protected XmlDocument m_doc ;
        
        /// <summary>
        /// The text is parsed as XML first. If that fails it is treated as a path or URI and loaded
        /// from there. A second failure leaves the constructor.
        /// </summary>
        public XmlBizSource(string info) {
            try {
                // The document is created before LoadXml so that the fallback Load below reuses
                // the same instance when the text is not well-formed XML.
                m_doc = new XmlDocument();
                m_doc.LoadXml(info);
            } catch ( System.Xml.XmlException ) {
                try {
                    m_doc.Load(info);
                } catch ( System.Xml.XmlException xe) {
                    xe.ToString();
                    throw;
                }
            }
        }
        #region IBizObjSource Implementation
        
        public virtual IBizObjList getList(String objType, String info)  {
            // Lists need the concrete BizObjManager for getBizObjDefinition; any other manager
            // type raises an exception instead of returning a list.
            if ( Application.currentApp.bizObjMgr is BizObjManager ) {
                BizObjManager bizObjMgr = (BizObjManager) Application.currentApp.bizObjMgr;
                ListState queryPath = null ;
                
                
                // A null query becomes "*" and is passed with the third ListState argument set to
                // true.
                if ( info == null ) {
                    info = "*" ;
                    queryPath = new ListState(m_doc.DocumentElement,info,true) ;
                }
                else {
                    queryPath = new ListState(m_doc.DocumentElement, info);
                }
                
                return new XmlBusinessObjectList(bizObjMgr.getBizObjDefinition(objType),
                        queryPath,this);
            } else throw new Exception("Bad configuration.  Cannot mix different implementations of BizObj together");
        }
        
        public virtual IBizObjCursor getCursor(string objType, string info) {
            IBizObjList l = getList(objType, info);
            if ( l != null ) return l.createCursor();
            return null ;
        }
        
        public virtual IBizObj getObject(String objType, String info) {
            IBizObj retval = null;
            
            // Null or empty info wraps the root element itself. Otherwise the node found by
            // SelectSingleNode is cast to XmlElement, so a match that is not an element makes the
            // cast throw.
            if ( info == null || info.Length == 0 ) {
                retval = new XmlBusinessObject(((BizObjManager) Application.currentApp.bizObjMgr).getBizObjDefinition(objType), m_doc.DocumentElement);
            }
            else {
                retval = new XmlBusinessObject(((BizObjManager) Application.currentApp.bizObjMgr).getBizObjDefinition(objType), (XmlElement) m_doc.DocumentElement.SelectSingleNode(info) );
            }
            return retval ;
        }
        
        public virtual IBizObj getObject(string objType, string fieldList, object matchValue) {
            return getObject(objType,fieldList,matchValue,false);
        }
        
        public virtual IBizObj getObject(string objType, string fieldList, object matchValue, bool findNearestMatch) {
            return null;
        }
        
        public void Clear() {
            m_doc = new XmlDataDocument();
        }
        
        public void RemoveList(string name) {
        }
        
        public void AddList(IBizObjList thisList) {
        }
        
        #endregion
        
    }
}
