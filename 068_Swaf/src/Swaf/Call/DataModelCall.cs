/*
 * Looks up a configured entry in the application's or the session's data map. The constructor
 * reads optional parameter names, and call turns its arguments into one lookup value (a
 * name-to-value map, a raw array or a single INameAddressSupport) and passes it with m_methodName
 * to appData.get or sessionData.get, chosen by m_className.
 */
using System;
using System.Xml;
using Swaf;
using Swaf.Container;

namespace Swaf.Call
{
	/// <summary>Dynamically invoke a call to the application's DataModel (application or session data) that does not require the full
	/// Swaf infrastructure around DAR - doesn't require rules, connectivity, caching etc.</summary>
	public class DataModelCall:BaseCall
	{
		protected string [] m_paramNames = null;

        /// <summary>ctor</summary>
        public DataModelCall(string id, XmlElement initInfo):base(id, initInfo) {
			// Without the paramNames attribute m_paramNames stays null and arguments pass through
			// unnamed; an empty attribute gives an empty array, so call builds an empty map
			// instead.
			if (initInfo.HasAttribute("paramNames")) {
				string paramNames = initInfo.GetAttribute("paramNames");
				if (paramNames.Length > 0) {
					// For example "id, name" splits into "id" and " name", and the trim turns them
					// into "id" and "name".
					m_paramNames = paramNames.Split(','); 
					for(int i = 0; i < m_paramNames.Length; i++) {
						m_paramNames[i] = m_paramNames[i].Trim();
					}
				}
				else {
					m_paramNames = new string[] {};
				}

			}				
        }

		override public object call(params object [] p) {
			object retVal = null;
			object [] callVals = calcCallParams(p);
			object realCallVal = null;
			object [] parms = null;
			object v = null;

			// The third of three values led by an IApplication is taken as the real argument; if
			// it is neither null, an INameAddressSupport nor an object array, v ends up null.
			if (callVals != null && callVals.Length == 3 && callVals[0] is IApplication) {
				if (callVals[2] is INameAddressSupport || callVals[2] == null)
					realCallVal = callVals[2];
				else if (callVals[2] is object[])
					parms = (object[])callVals[2];
			}
            else {
				parms = callVals;
			}
						
			if (m_paramNames != null && parms != null) {
				int index = 0;
				IMap argMap = new FlexiMap();
				// Names pair with arguments by position and stop at the shorter list: names "a"
				// and "b" with arguments [1] give a map holding only a = 1.
				foreach(string paramName in m_paramNames) {
					if (parms.Length > index) {
                        argMap[paramName] = parms[index++];
					}
				}
				v = argMap;
			}
			else if (parms != null) {
				v = parms;
			}
			else {
				v = realCallVal;
			}

            if (String.Compare(m_className, "application", true) == 0) {
                retVal = Swaf.Application.currentApp.appData.get(m_methodName, v);
            }
            else if (String.Compare(m_className, "session", true) == 0) {
                IApplication app = Swaf.Application.currentApp;
                // The session store comes from the IApplication passed as the raw first argument
                // when there is one, otherwise from the current application.
                if (p != null && p.Length > 0 && p[0] is IApplication) 
                    app = (IApplication)p[0];
                retVal = app.sessionData.get(m_methodName, v);
            }
            else {
                throw new CallException(String.Format("Unknown Namespace root: {0}", m_className));
            }
			return retVal;
		}
	}
}
