/*
 * Invokes a web service method through a DynamicWebServiceCall that is built once per class and
 * method name and then kept in a static map shared by every WebServiceCall in the process. Both
 * constructors go through ProcessCall, which looks up or creates that shared object, and call
 * removes framework arguments before forwarding the rest to it. The other two types support SOAP
 * message access: a client protocol subclass that holds raw request and response bytes, and an
 * attribute that attaches SoapMessageAccessClientExtension to a method.
 */
using System;
using System.CodeDom;
using System.Xml;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using System.Collections;

using Swaf.Container;
using Swaf.BizRule;

namespace Swaf.Call
{
	public class WebServiceCall : BaseCall
	{

		// static so that all instances on same BIN directory share invocation
		static private IMap m_map = new FlexiMap();
		/// <summary>
		/// Passed as the expiry argument each time a newly built call object is put into the shared
		/// map.
		/// </summary>
		static private string m_timeOut = "expire in 1 day";

		protected DynamicWebServiceCall m_call;


		// declarative creation
		public WebServiceCall(string name, XmlElement initInfo) : base(name, initInfo)
		{
			XmlElement constructorParams = (XmlElement)initInfo.SelectSingleNode("ConstructorParams");
			try 
			{
				this.ProcessCall(m_className, m_methodName, constructorParams);
			}
			catch (Exception e) 
			{
				// Any failure while building the call object is rethrown as a CallException that
				// names the class.
				throw new CallException(
					string.Format("Unable to create instance of class: {0}", m_className),
					e);
			}
		}


		// programmatic creation
		public WebServiceCall(object onThis, string method, params object[] p) : 
			base("", method, p)
		{
			// The class name comes from the runtime type of the target object, and because no
			// constructor parameters are given, ProcessCall uses the two-argument
			// DynamicWebServiceCall constructor.
			m_className = onThis.GetType().FullName;
			this.ProcessCall(m_className, method, null);
		}



		public override object call(params object[] p)
		{
			// in this call, both the application and any RuleContext should be
			// stripped out of all calls as these are Swaf specific parms and confuse
			// a WS callee.
			return m_call.call(this.calcCallParams(this.MassageParams(p)));
		}



		private void ProcessCall(string className, string methodName, XmlElement constructorParams)
		{
			// The key leaves out constructor parameters, so a later instance with the same class
			// and method reuses the object built from the first instance's Param nodes.
			string key = className + ":" + methodName;
			m_call = m_map.get(key) as DynamicWebServiceCall;
			if (m_call == null)
			{
				if (constructorParams != null)
				{
					m_call = new DynamicWebServiceCall(
						m_className,
						m_methodName,
						constructorParams.SelectNodes("Param"));
				}
				else
				{
					m_call = new DynamicWebServiceCall(className, methodName);
				}

				m_map.put(key, m_call, m_timeOut);
			}
		}


		/// <summary>
		/// Keeps every argument that is neither an IApplication nor an IRuleContext, in its
		/// original order; for example (app, context, 5, "x") becomes (5, "x"), and input holding
		/// only framework objects gives an empty array.
		/// </summary>
		private object[] MassageParams(params object[] p)
		{
			ArrayList call = new ArrayList();

			for (int i = 0; i < p.Length; i++)
			{
				if (!(p[i] is IApplication) && !(p[i] is IRuleContext))
				{
					call.Add(p[i]);
				}
			}

			object[] result = new object[call.Count];
			for (int i = 0; i < call.Count; i++)
			{
				result[i] = call[i];
			}

			return (result);
		}

	}


	public class SoapHttpClientProtocolEx : SoapHttpClientProtocol
	{

		/// <summary>
		/// Plain storage for the raw SOAP bytes; the properties hand back and accept the same array
		/// without copying it.
		/// </summary>
		private byte[] m_SoapRequestMsg;
		private byte[] m_SoapResponseMsg;
		
		//constructor 
		public SoapHttpClientProtocolEx() 
		{
		}

		//property to get SoapRequest
		
		public byte[] SoapRequest
		{
			get
			{
				return(m_SoapRequestMsg);
			}
			set
			{
				 m_SoapRequestMsg = value;
			} 

		}
		
		//property to get SoapResponse
		public byte[] SoapResponse
		{
			get
			{
				return(m_SoapResponseMsg);
			}
			set
			{
				m_SoapResponseMsg = value;
			} 

		}

	}

	[AttributeUsage(AttributeTargets.Method) ]
	public class SoapMessageAccessClientExtensionAttribute : System.Web.Services.Protocols.SoapExtensionAttribute 
	{

		private int priority;
		public override Type ExtensionType 
		{
			get { return typeof(SoapMessageAccessClientExtension); }
		}

		public override int Priority 
		{
			// Stored as given, and zero until set.
			get { return this.priority; }
			set { this.priority = value; }
		}

	}

}
