using System;
using System.Xml;
using Swaf.BizObj;
using Swaf.Container;
using System.Security.Permissions;

namespace Swaf.Call
{
    public abstract class BaseCall : ICall
    {
        protected string m_id, m_className, m_methodName;
        protected object[] m_baseParams;
        /// <summary>
        /// Parameters given at the call site replace the configured defaults unless handling is
        /// specifiedOnly. See calcCallParams.
        /// </summary>
        protected CallParamOption m_paramHandling = CallParamOption.overridable;
        protected CallDistanceType m_callDistance = CallDistanceType.unknown;
        protected bool m_worksWithMultiCall = false;

        public BaseCall(string id)
        {
            m_id = id;
            // The id doubles as the method name until configuration or the caller supplies one.
            m_methodName = m_id;
        }

        public BaseCall(IBizObj workerInfo)
        {
            // The "id" field must exist and be non-null, otherwise ToString throws.
            m_id = ((INameAddressSupport)workerInfo).get("id").ToString();
            m_className = (string)((INameAddressSupport)workerInfo).get("name");
            m_methodName = (string)((INameAddressSupport)workerInfo).get("methodName");
            m_baseParams = new object[0];

            // callDistance is read only when the business object type declares the field, and an
            // empty value keeps the default of unknown.
            if (workerInfo.type.Fields.Contains("callDistance"))
            {
                string cd = (string)((INameAddressSupport)workerInfo).get("callDistance");
                if (cd != null && !cd.Equals(string.Empty))
                {
                    // Matching is case-insensitive. An unknown name throws ArgumentException
                    // unwrapped, unlike the XML constructor's other options.
                    m_callDistance = (CallDistanceType)Enum.Parse(typeof(CallDistanceType), cd, true);
                }
            }
        }

        public BaseCall(string id, XmlElement info)
            : this(id)
        {
            m_className = Application.globalApp.resMgr.resolve(info.GetAttribute("name"));
            m_methodName = Application.globalApp.resMgr.resolve(info.GetAttribute("method"));
            // A missing "method" attribute falls back to the call id.
            if (m_methodName == null || m_methodName.Length == 0)
                m_methodName = m_id;

            try
            {
                //default = overridable
                //overridable, all or nothing
                if (info.HasAttribute("paramHandling"))
                    m_paramHandling = (CallParamOption)Enum.Parse(typeof(CallParamOption), info.GetAttribute("paramHandling"), true);
            }
            catch (Exception ex)
            {
                throw new CallException(string.Format("Unknown paramHandling Option: {0}", info.GetAttribute("paramHandling")), ex);
            }

            try
            {
                //default = false
                if (info.HasAttribute("multiCallSupport"))
                    m_worksWithMultiCall = bool.Parse(info.GetAttribute("multiCallSupport"));
            }
            catch (Exception ex)
            {
                throw new CallException(string.Format("Unknown multiCallSupport Option: {0}", info.GetAttribute("multiCallSupport")), ex);
            }

            //give driver a chance to pick up the call distance and do it's magic.
            string callDistance = info.GetAttribute("callDistance");
            // GetAttribute returns "" for an absent attribute, so Length is safe here. An invalid
            // name throws ArgumentException unwrapped.
            if (callDistance.Length != 0)
                m_callDistance = (CallDistanceType)Enum.Parse(typeof(CallDistanceType), callDistance, true);

            //dynamic call parameters
            foreach (XmlNode node in info.ChildNodes)
            {
                // Only the first child element is examined for parameters. Later elements are
                // ignored.
                if (node is XmlElement)
                {
                    setupDefaultParams((XmlElement)node);
                    break;
                }
            }
        }

        /// <summary>
        /// This constructor leaves m_id null.
        /// </summary>
        public BaseCall(string className, string methodName, params object[] p)
        {
            m_className = className;
            m_methodName = methodName;
            m_baseParams = p;
        }

        // Used to set up any default parameters that should be passed to the call when it is made
        // paramDef should look like:
        // <Params>  // or <Call>   // may or may not have this node
        //    <Param type="System.String">HelloWorld</Param>
        //    <Param type="System.Int32">77</Param>
        // ... etc
        // </Params> // or </Call>  // may or may not have this node
        // IMPORTANT NOTE: Only text for this element is taken from it, if other stuff is contained in
        //  this param node, it will not be added to the parameters list.
        protected void setupDefaultParams(XmlElement paramDef)
        {
            // Either the element itself is <Params>, or its direct <Params> child is used. Without
            // one, m_baseParams keeps its previous value, which is null for the XML constructor.
            XmlNode paramsNode = paramDef.Name == "Params" ?
                paramDef :
                paramDef.SelectSingleNode("Params");
                
            if (paramsNode != null)
            {
                XmlNodeList paramsList = paramsNode.SelectNodes("Param");
                m_baseParams = new object[paramsList.Count];
                for (int c = 0; c < m_baseParams.Length; c++)
                {
                    XmlElement paramDef2 = (XmlElement)paramsList[c];

                    string typeName = paramDef2.GetAttribute("type");
                    object param = null;

                    Type typeObj = null;
                    // An absent type is checked against typeof(object), but the original, possibly
                    // empty name is still what gets passed to DotNetClassInfo below.
                    if (typeName == null || typeName.Equals(""))
                        typeObj = typeof(object);
                    else
                        typeObj = Type.GetType(typeName);

                    // Type.GetType only resolves names in mscorlib or the calling assembly unless
                    // they are assembly-qualified.
                    if (typeObj == null)
                        throw new BaseException(string.Format("Unable to create param type {0} from param definition {1}", typeName, paramDef2.OuterXml));

                    string factoryMethod = paramDef2.GetAttribute("factoryMethod");

                    // A <NULL/> child marks an explicit null argument, regardless of the declared
                    // type.
                    if (paramDef2.SelectSingleNode("NULL") != null)
                        m_baseParams[c] = null;
                    else
                    {
                        // InnerXml is used, so escaped characters stay escaped in the string
                        // passed to the factory method.
                        string sParam = paramDef2.InnerXml;

                        //use factory methods to get the type from a string.
                        DotNetClassInfo dncInfo = new DotNetClassInfo(typeName, null, true, factoryMethod, null, false);

                        param = dncInfo.create(new object[] { sParam });

                        m_baseParams[c] = param;
                    }
                }
            }
        }

        public string className
        {
            get { return m_className; }
        }

        public string Id
        {
            get { return m_id; }
        }

        public bool WorksWithMultiCall
        {
            get { return m_worksWithMultiCall; }
        }

        public CallParamOption ParamHandling
        {
            get { return m_paramHandling; }
            set { m_paramHandling = value; }
        }

        public string Method
        {
            get { return m_methodName; }
        }

        /// <summary>
        /// Example: with overridable handling, call(5) uses {5}, but call() still uses the defaults. With
        /// specifiedOnly handling, the defaults are always used and the arguments are ignored.
        /// </summary>
        protected virtual object[] calcCallParams(object[] p)
        {
            if (this.m_paramHandling != CallParamOption.specifiedOnly && p != null && p.Length != 0)
                return p;

            return this.m_baseParams;
        }

        public object[] CallParams
        {
            get { return m_baseParams; }
            set { m_baseParams = value; }
        }
        #region ICall Members

        public abstract object call(params object[] p);
        public virtual CallDistanceType CallDistance { get { return m_callDistance; } }

        #endregion
    }
}
