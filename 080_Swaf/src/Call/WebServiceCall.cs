/*
 * Wraps a named method on a class as a callable object, sharing one DynamicWebServiceCall per
 * class and method through a static cache. Construction resolves or builds that shared
 * DynamicWebServiceCall. Each call then drops application and rule-context arguments, passes the
 * rest through calcCallParams, and invokes the shared object. Instances with the same class and
 * method reuse the same target instance held by the cached DynamicWebServiceCall.
 */
namespace Swaf.Call
{
	using System;
	using System.Collections;
	using System.Xml;

	using Swaf.BizRule;
	using Swaf.Container;

	public class WebServiceCall : BaseCall
	{
		protected DynamicWebServiceCall m_call;

		/// <summary>
		/// The optional ConstructorParams child supplies Param nodes for the target's constructor.
		/// Any failure while resolving or building the cached call is rethrown as a CallException
		/// naming the class.
		/// </summary>
		public WebServiceCall(string name, XmlElement initInfo) : base(name,initInfo)
		{
			XmlElement cp = (XmlElement)initInfo.SelectSingleNode("ConstructorParams") ;
			try
			{
				ProcessCall(m_className, m_methodName, cp);
			}
			catch (Exception e)
			{
				throw new CallException(String.Format("Unable to create instance of class: {0}", m_className), e);
			}
		}

		/// <summary>
		/// The class name comes from the runtime type of onThis, and no constructor parameters are
		/// passed.
		/// </summary>
		public WebServiceCall(object onThis,string method,params object[] p) : base("",method,p){
			System.Diagnostics.Debug.Assert(onThis != null) ;
			m_className = onThis.GetType().FullName ;
			ProcessCall(m_className,method,null) ;
		}

		public override object call(params object[] p)
		{
			System.Diagnostics.Debug.Assert(m_call != null, "m_call should never be null");

            // Stripping runs before calcCallParams, so that step only sees the arguments meant for
            // the target method.
            return m_call.call(calcCallParams(MassageParams(p)));
		}
		private void ProcessCall(string className, string methodName, XmlElement constructorParams)
		{
			// For class "A.B" and method "run" the key is "A.B:run". A cache hit skips
			// construction, so the first caller's constructor parameters decide the shared
			// instance.
			string key = className + ":" + methodName ;
			m_call = m_map.get(key) as DynamicWebServiceCall ;
			if(m_call == null){
				if(constructorParams != null)
					m_call = new DynamicWebServiceCall(m_className, m_methodName, constructorParams.SelectNodes("Param"));
				else {
					m_call = new DynamicWebServiceCall(className, methodName);
				}
				m_map.put(key,m_call,m_timeOut);	
			}
		}
		/// <summary>
		/// Order is kept. For example, (app, 5, "x"), where app is an IApplication, becomes (5,
		/// "x").
		/// </summary>
		private object[] MassageParams(params object[] p)
		{
			ArrayList real = new ArrayList();
			for (int i = 0; i < p.Length; i++)
			{
				if (p[i] is IApplication || p[i] is IRuleContext)
				{
					continue;
				}
				else
				{
					real.Add(p[i]);
				}
			}
			object[] converted = new object[real.Count];
			for (int i = 0; i < real.Count; i++)
			{
				converted[i] = real[i];
			}
			return converted;
		}

		// This member caches a DynamicWebServiceCall for each classname/method for a day.
		// This reduces the number of classes in our App Domain considerably.
		private static IMap m_map = new FlexiMap();
		private static String m_timeOut = "expire in 1 day";
	}
}
