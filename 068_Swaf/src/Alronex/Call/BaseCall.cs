/*
 * Holds what every call type shares: an id, a target class and method name, default parameters,
 * the parameter-handling option, the call distance and a multi-call flag. A call can be built from
 * a string id, from a business object with id, name, methodName and an optional callDistance
 * field, from an XML element, or from a class name, a method name and parameters. Subclasses
 * supply call. The XML form resolves names through the application's resource manager, parses the
 * optional attributes and reads default parameters from the first child element. calcCallParams
 * then picks either those defaults or the parameters passed at call time.
 */
using System.Xml;
using System;
using Alronex.Logging;
using Alronex.Security;
using Alronex.Container;
using Alronex;
namespace Alronex.Call
{
	public abstract class BaseCall : ICall
	{
        protected string			m_id;
        /// <summary>
        /// Stays at this value unless the XML constructor finds a paramHandling attribute.
        /// </summary>
        protected CallParamOption	m_paramHandling = CallParamOption.PASSED_OR_DEFAULT;
        protected CallDistanceType m_callDistance;
		protected string m_className;
		protected string m_methodName;
		protected object[] m_baseParams;
		protected bool m_worksWithMultiCall;

		public BaseCall(string id)
		{
			m_id = id;
		}

		public BaseCall(Alronex.BizObj.IBizObj workerInfo)
		{
			m_id = workerInfo["id"].ToString();
			m_className = (string)workerInfo["name"];
			m_methodName = (string)workerInfo["methodName"];
			m_baseParams = new object[0];
			// callDistance is read only when the business object's type defines that field; a null
			// or empty value leaves the enum at its default.
			if (workerInfo.type.Fields.Contains("callDistance"))
			{
				string dist = (string)workerInfo["callDistance"];
				if (dist != null && !dist.Equals(string.Empty))
					m_callDistance = (CallDistanceType)System.Enum.Parse(typeof(CallDistanceType), dist, true);
			}
		}

   		public BaseCall(string id, XmlElement info) : this(id)
		{
			m_className = Alronex.Application.globalApp.resMgr.resolve(info.GetAttribute("name"));
			m_methodName = Alronex.Application.globalApp.resMgr.resolve(info.GetAttribute("method"));
			// A null or empty resolved method name falls back to the call id.
			if (m_methodName == null || m_methodName.Length == 0)
				m_methodName = m_id;
			try
			{
				if (info.HasAttribute("paramHandling"))
					m_paramHandling = (CallParamOption)System.Enum.Parse(typeof(CallParamOption),
						info.GetAttribute("paramHandling"), true);
			}
			catch(Exception ex)
			{
				// An unparseable value such as paramHandling="sometimes" is rethrown as a
				// CallException that carries the bad text and the original exception.
				throw new CallException(string.Format("Unknown paramHandling Option: {0}", info.GetAttribute("paramHandling")), ex);
			}
			try
			{
				if (info.HasAttribute("multiCallSupport"))
					m_worksWithMultiCall = System.Boolean.Parse(info.GetAttribute("multiCallSupport"));
			}
			catch(Exception ex)
			{
				throw new CallException(string.Format("Unknown multiCallSupport Option: {0}", info.GetAttribute("multiCallSupport")), ex);
			}
			// GetAttribute returns an empty string for a missing attribute, so an absent
			// callDistance keeps the default, while an unknown name throws from Enum.Parse.
			string dist = info.GetAttribute("callDistance");
			if (dist.Length != 0)
				m_callDistance = (CallDistanceType)System.Enum.Parse(typeof(CallDistanceType), dist, true);

			// Only the first child element is used for defaults; it may be the Params element
			// itself or an element that contains one.
			foreach(XmlNode child in info.ChildNodes)
				if (child is XmlElement)
				{
					setupDefaultParams((XmlElement)child);
					break;
				}
		}

		public BaseCall(string className, string methodName, params object[] p) 
		{
			m_className = className;
			m_methodName = methodName;
			m_baseParams = p;		
		}

        public string Id
        {
            get
            {
                return m_id;
            }
        }
		public bool WorksWithMultiCall
		{
			get
			{
				return m_worksWithMultiCall;
			}
		}
		public CallParamOption ParamHandling
		{
			get
			{
				return this.m_paramHandling;
			}
			set
			{
				this.m_paramHandling = value;
			}
		}
        public string Method
        {
            get
            {
                return this.m_methodName;
            }
        }

        #region ICall Members
		protected virtual object[] calcCallParams(object[] p)
		{
			// Example: with PASSED_OR_DEFAULT, call() with no arguments gets the defaults and
			// call(5) gets {5}; with DEFAULT_ONLY the passed values are ignored.
			if (m_paramHandling == CallParamOption.DEFAULT_ONLY || p == null || p.Length == 0)
				return m_baseParams;

			return p;
		}
		public object[] CallParams
		{
			get
			{
				return m_baseParams;
			}
			set
			{
				m_baseParams = value;
			}
		}
		public virtual Alronex.Call.CallDistanceType CallDistance
		{
			get
			{
				return this.m_callDistance;
			}
		}

		public abstract object call(params object[] p);
		#endregion

		protected void setupDefaultParams(XmlElement paramDef)
		{
			XmlNode rootNode;

			if (paramDef.Name == "Params")
				rootNode = paramDef;
			else
				rootNode = paramDef.SelectSingleNode("Params");

			if (rootNode != null)
			{
				XmlNodeList list = rootNode.SelectNodes("Param");
				// The array is sized to the number of Param elements and replaces any earlier
				// defaults; with no Params node, m_baseParams keeps its old value, which is null
				// after the XML constructor.
				m_baseParams = new object[list.Count];
				for (int cnt = 0; cnt < m_baseParams.Length; cnt++)
				{
					XmlElement param = (XmlElement)list[cnt];
					string typestr = param.GetAttribute("type");
					object p = null;
					Type t = null;
					// A missing or empty type attribute means object.
					if (typestr == null || typestr.Equals(""))
						t = typeof(object);
					else
						t = Type.GetType(typestr);

					// Type.GetType returns null for a name it cannot resolve, and the error
					// reports the Param's XML.
					if (t == null)
						throw new BaseException(string.Format("Unable to create param type {0} from param definition {1}", typestr, param.OuterXml));
					string fact = param.GetAttribute("factoryMethod");

					// A NULL child element marks an explicit null argument, and no value is
					// created for it.
					if (param.SelectSingleNode("NULL") != null)
						m_baseParams[cnt] = null;
					else
					{
						string val = param.InnerXml;

						// The raw inner XML, the type string and the optional factoryMethod go to
						// DotNetClassInfo, which builds the value.
						Alronex.DotNetClassInfo paramInfo = new Alronex.DotNetClassInfo(typestr, null, true, fact, null);
                        p = paramInfo.create(val);
						m_baseParams[cnt] = p;
					}
				}
			}
		}

		public string className
		{
			get
			{
				return m_className;
			}
		}
	}
}
