/*
 * Wraps a DynamicCall so that a configured call can run a method either on a class named by the
 * inherited m_className or on an existing object. The call method passes the caller's arguments
 * through the inherited calcCallParams and then hands them to the wrapped DynamicCall.
 */
using System;
using System.Xml;

using Swaf.Container;
using Swaf.BizObj;

namespace Swaf.Call
{
	public class ObjectCall : BaseCall
	{
		protected DynamicCall m_call;

		public ObjectCall(string id, XmlElement initInfo) : base(id, initInfo)
		{
			XmlElement constructorParamNode =
				(XmlElement)initInfo.SelectSingleNode("ConstructorParams");

			// When a ConstructorParams element is present, its Param children go to the
			// DynamicCall with the class and method. Without it, a construction failure is
			// rethrown as a CallException that names the class.
			if(constructorParamNode != null)
			{
				m_call = new DynamicCall(m_className, m_methodName, constructorParamNode.SelectNodes("Param"));
			}
			else
			{
				try
				{
					m_call = new DynamicCall(m_className, m_methodName);
				}
				catch(Exception cte)
				{
					throw new CallException(string.Format("Unable to create instance of class: {0}", m_className),
						cte);
				}
			}
		}

		public ObjectCall(object onThis, string id, XmlElement initInfo) : base(id, initInfo)
		{
			// The class name comes from the object's runtime type, so the error message below
			// names the real class.
			m_className = onThis.GetType().FullName;
			try
			{
				m_call = new DynamicCall(onThis, m_methodName);
			}
			catch(Exception cte)
			{
				throw new CallException(string.Format("Unable to create instance of class: {0}", m_className),
					cte);
			}
		}

        public ObjectCall(IBizObj callDef) : this((string)callDef.get("Id"),
            (string)callDef.get("name"), (string)callDef.get("methodName"))
        {
        }

        /// <summary>
        /// Create an instance of this call over an existing object using specified method.
        /// </summary>
        public ObjectCall(object onThis, string method, params object[] p) : base("", method, p)
        {
            m_className = onThis.GetType().FullName;
            m_call = new DynamicCall(onThis, method);
        }

        public ObjectCall(string id, string className, string methodName, params object[] p)
            : base(id, methodName, p)
        {
            m_className = className;
            m_call = new DynamicCall(className, methodName);
        }

		public override object call(params object[] p)
		{
			return m_call.call(calcCallParams(p));
		}

		public DynamicCall CallObject
		{
			get {return m_call;}
			set {m_call = value;}
		}
	}
}
