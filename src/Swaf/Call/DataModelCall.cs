/*
 * A call that reads a named value from the application or session data store. The configured class
 * name picks the store and the method name is the key. Call arguments become the lookup's extra
 * argument, either as a name-to-value map built from paramNames or passed through unchanged.
 */
using System;
using System.Xml;
using System.Collections;

using Swaf.Config;
using Swaf.Container;

namespace Swaf.Call {
    public class DataModelCall : BaseCall {
        #region construct
        /// <summary>
        /// paramNames is comma-separated with spaces trimmed, so "a, b" gives [a, b]. An empty
        /// attribute gives an empty array, and a missing attribute leaves m_paramNames null.
        /// </summary>
        public DataModelCall(string id, XmlElement initInfo) : base(id, initInfo) {
            if (initInfo.HasAttribute("paramNames")) {
                string pnames = initInfo.GetAttribute("paramNames");
                if (pnames.Length > 0) {
                    m_paramNames = pnames.Split(new char[] {','});
                    for (int i = 0; i < m_paramNames.Length; i++)
                        m_paramNames[i] = m_paramNames[i].Trim();
                } else
                    m_paramNames = new string[0];
            }
        }
        #endregion construct

        #region calling
        public override object call(params object[] p) {
            object retVal = null;
            object[] calcParams = calcCallParams(p);
            object innerData = null;
            object[] tryPs = null;
            object passP = null;
            // A three-argument call whose first argument is an application treats the third
            // argument as the payload; a name-address object or null is passed as-is.
            if (calcParams != null && calcParams.Length == 3 && calcParams[0] is IApplication) {
                if (calcParams[2] is INameAddressSupport || calcParams[2] == null)
                    innerData = calcParams[2];
                else if (calcParams[2] is object []) {
                    tryPs = (object[])calcParams[2];
                }
                else
                    tryPs = calcParams; // a single plain argument pairs with paramNames like several
            } else {
                tryPs = calcParams;
            }
            // Names pair with values by position, and names beyond the last value are left out;
            // names [a, b] with values [1] give a map holding only a = 1.
            if (m_paramNames != null && tryPs != null) {
                int i = 0;
                IMap pVals = new FlexiMap();
                foreach (string pName in m_paramNames) {
                    if (tryPs.Length > i)
                        ((IDictionary)pVals)[pName] = tryPs[i++];
                }
                passP = pVals;
            } else if (tryPs != null) {
                passP = tryPs;
            } else {
                passP = innerData;
            }
            if (String.Compare(m_className, "application", true) == 0)
                retVal = ((INameAddressSupport)Application.currentApp.appData).get(m_methodName, passP);
            else if (String.Compare(m_className, "session", true) == 0) {
                IApplication app = Application.currentApp;
                if (p != null && p.Length > 0 && p[0] is IApplication)
                    app = (IApplication)p[0];
                retVal = ((INameAddressSupport)app.sessionData).get(m_methodName, passP);
            } else
                throw new CallException(String.Format("Unknown Namespace root: {0}", m_className));
            return retVal;
        }
        #endregion calling
        protected string[] m_paramNames;
    }

}
