using System;
using System.Xml;
using Swaf;


namespace Swaf.Call
{
	/// <summary>Simple option based invocation.</summary>
	public class OptionCall : ICall
	{
        protected string m_id;
        protected ICall m_internalCall = null;
        protected string m_evaluationVal = null;
        protected XmlElement m_firstCallDef = null;
        protected XmlElement m_secondCallDef = null;

        /// <summary>ctor</summary>
        public OptionCall(string id, XmlElement initInfo) {
            m_id = id;
            // A missing attribute reads as an empty string here; the check below rejects that case
            // after the children are scanned.
            m_evaluationVal = initInfo.GetAttribute("value");            

            bool resolveImmediate = false;
            if (initInfo.HasAttribute("resolveImmediately"))
				resolveImmediate = (String.Compare(initInfo.GetAttribute("resolveImmediately"), "true", true) == 0);

            bool firstCallFound = false;
            // Only the first two child elements count; text, comments and any later elements are
            // ignored.
            foreach(XmlNode node in initInfo.ChildNodes) {
                if (node is XmlElement) {
                    if (firstCallFound) {
                        m_secondCallDef = node as XmlElement;
                        break;
                    }
                    else {
                        m_firstCallDef = node as XmlElement;
                        firstCallFound = true;
                    }
                }
            }
            if (!initInfo.HasAttribute("value")) {
                throw new CallException(String.Format("Invalid configuration for Option configuration on rule {0}, you must provide a value to decide which child call to use",
                    id));
            }
            // A single child also fails, since both options must exist before one can be chosen.
            if (m_secondCallDef == null) {
                throw new CallException(String.Format("Invalid configuration for Option configuration on rule {0}.  Two child call elements must be configured",
                    id));
            }

            // Forces the choice at construction so configuration errors surface then instead of on
            // first use.
            if (resolveImmediate) // get internal call immediately (as opposed to later)
                { object o = InternalCall; }  
        }

        protected ICall InternalCall {
            get {
                // The choice is made once and cached; later changes to the resolved value do not
                // switch calls.
                if (m_internalCall == null) {
                    // since this is a config time entity, we need to use global, not current app for this context
                    string evalVal = Swaf.Application.globalApp.resMgr.resolve(m_evaluationVal);
                    IClassFactory factory = Swaf.Application.currentApp.factories["CallTypes"];
                    // Any non-empty resolved value picks the first call; an empty result picks the
                    // second.
                    XmlElement firstOrSecondElement = evalVal != "" ? m_firstCallDef : m_secondCallDef;
                    m_internalCall = factory.createFromNickName(firstOrSecondElement.Name, new object[] { m_id, firstOrSecondElement }) as ICall;
                }
                return m_internalCall;
            }
        }

        #region ICall Members

        public string Id {
            get {
                return InternalCall.Id;
            }
        }

        /// <summary>Returns the way the options's chosen call is going to interpret a request for optional handling of params, usually 
        /// done by way of the '$params' keyword.</summary>
        public CallParamOption ParamHandling {
            get {
                return InternalCall.ParamHandling;
            }
            set {
                InternalCall.ParamHandling = value;
            }
        }

        /// <summary>Tell whether the chosen method call works with multi calls.</summary>
        public bool WorksWithMultiCall {
            get {
                return InternalCall.WorksWithMultiCall;
            }
        }

        /// <summary>Set or get the <see cref="CallParamOption"/> calcs for <see cref="ICall.call"/>.</summary>
        public object[] CallParams {
            get {
                return InternalCall.CallParams; 
            }
            set {
                InternalCall.CallParams = value; 
            }
        }

        /// <summary>Tell whether the chosen method call is instance or static.</summary>
        public CallDistanceType CallDistance {
            get {
                return InternalCall.CallDistance;
            }
        }

        /// <summary>Tell the method name of the chosen method call.</summary>
        public string Method{
            get {
                return InternalCall.Method;
            }
        }

        /// <summary>Dynamically invoke the method of choice based on an evaluation call.  Possible errors
        /// during the internal call's invocation can be found by examining <see cref="ICallResults"/>
        /// </summary>
        /// <param name="p">The parameters ccoresponding to the internal call's signature.  If <see cref="CallParams"/> do not 
        /// correspond to the passed positional array, you will get invocation errors</param>
        /// <returns>The internal call's retrun value if the call and invocation succeed</returns>
        public object call(params object[] p) {
            return InternalCall.call(p);
        }

        #endregion
    }
}
