/*
 * Finds a public method by name on a target object through reflection, invokes it, and reports
 * reflection failures as `Cmn.ReflectionException`. The target is either passed in or constructed
 * from a class name, optionally with constructor arguments read from XML. The `MethodInfo` is
 * looked up once, either eagerly from given parameter types or on the first `call` from the
 * runtime argument types, and it is reused for every later call.
 */
using System;
using System.Reflection;
using System.Security;
using System.Xml;

namespace Swaf
{
	
	/// <summary>
	/// Invokes a method by name on an object through reflection.
	/// </summary>
	public class DynamicCall
	{
		internal DynamicCall() 
		{
		}

		/// <summary>
		/// Once set, this is reused even if later calls pass arguments of different types.
		/// </summary>
		protected internal MethodInfo m_methodCache;
		protected internal object m_onThis;
        protected internal string m_methodName;

		public DynamicCall(string className, string methodName) 
		{
			m_methodName = methodName;
			m_onThis = Cmn.callCtor(className);
		}

		public  DynamicCall(string className, string methodName, object[] callParams) 
		{
		}


        /// <summary>
        /// Each parameter node gives a type name in its "type" attribute, treated as object when
        /// missing or empty, and the value as its inner XML. Together these choose the constructor
        /// and supply its arguments.
        /// </summary>
        public DynamicCall(string className, string methodName, XmlNodeList callParamNodes) 
        {
			m_methodName = methodName;
            Type[] paramTypes = new Type[callParamNodes.Count];
            object[] paramObjs = new object[callParamNodes.Count];

            for(int i = 0; i < paramTypes.Length; ++i)
            {
                XmlElement callParamNode = (XmlElement) callParamNodes[i];
                string xmlString = callParamNode.GetAttribute("type");

                if ((xmlString == null) || (xmlString.Equals("")))
                    paramTypes[i] = typeof(System.Object);
                else
                    paramTypes[i] = Type.GetType(xmlString);
				Type paramType = paramTypes[i];

				
				// `Type.GetType` returns null for a name it cannot resolve, so the failure is
				// reported here with the node's XML.
				if (paramType == null)
					throw new Exception (String.Format("Unable to create param type {0} from param definition {1}", xmlString, callParamNode.OuterXml));
                
                string objParamXml = callParamNode.InnerXml;

                paramObjs[i] = Serialization.deserialize(xmlString, objParamXml);               
            }

            m_onThis = Cmn.callCtor(className, paramTypes, paramObjs);
        }


		public DynamicCall(object onThis) : this(onThis, null) 
		{
		}

		public DynamicCall(object onThis, string method) 
		{
			m_onThis = onThis;
			m_methodName = method;
		}

		public DynamicCall(object onThis, string method, Type[] paramTypes) : this(onThis, method) 
		{
			setupMethodInfo(paramTypes);
		}


        public virtual object call(params object[] callParams) 
        {
            if (m_methodCache == null)
            {
                Type[] paramTypes;
                // A null argument array means a parameterless method. A null argument is typed as
                // object because it has no runtime type. For example, `call("a", null, 5)` looks
                // for the types [String, Object, Int32].
                if (callParams != null)        
                    paramTypes = new Type[callParams.Length];
                else
                    paramTypes = new Type[0]; 

                for(int i = 0; i < paramTypes.Length; i++)
                    if (callParams[i] == null)
                        paramTypes[i] = typeof(Object);
                    else
                        paramTypes[i] = callParams[i].GetType();
                setupMethodInfo(paramTypes);
            }
            return doCall(callParams);
        }

		protected void setupMethodInfo(Type[] paramTypes)
		{
			Type classType = null;
			try 
			{
				classType = m_onThis.GetType();
				// An exact match on the parameter types is tried first.
				m_methodCache = classType.GetMethod(m_methodName, paramTypes);
				if (m_methodCache == null) 
				{
					// do a manual search through all the methods to see if we can find it, because 
                    // we might have an object as a param in the definition and we passed a string,
                    MethodInfo[] mis = classType.GetMethods();
                    // The fallback matches a public method by name and parameter count only. If
                    // several overloads qualify, the last one returned by `GetMethods` wins.
                    for (int i = 0; i < mis.Length; i++)
                    {
                        MethodInfo mi = mis[i];
                        if(mi.IsPublic && mi.Name.CompareTo(m_methodName) == 0 && mi.GetParameters().Length == paramTypes.Length)
                            m_methodCache = mi;
                    }
					if (m_methodCache == null)
					{
						throw new Swaf.BizRule.BadRuleCallException(String.Format("Calling method {0} in {1} with {2} parameters", m_methodName, m_onThis.GetType().Name, paramTypes.Length));
					}
				}
			}
			catch (ArgumentException e)
			{
				throwReflectionException(classType, e, paramTypes);
			} 
			catch (TargetInvocationException e)
			{
				// Unwraps so callers see the exception thrown by the target itself.
				throw e.InnerException;
			} 
			catch (TargetParameterCountException e)
			{
				throwReflectionException(classType, e, paramTypes);
			} 
			catch (TargetException e)
			{
				throwReflectionException(classType, e, paramTypes);
			} 
			catch (MethodAccessException e)
			{
				throwReflectionException(classType, e, paramTypes);
			} 
		}

        /// <summary>
        /// Lets callers supply the types explicitly, which helps when arguments are null or when a
        /// base-type overload is wanted.
        /// </summary>
        public virtual object call(Type[] types, object[] callParams) 
        {
            if (m_methodCache == null)
				setupMethodInfo(types);
            return doCall(callParams);
        }

        protected object doCall(object[] callParams)
		{
			try
			{
			if (m_methodCache != null) 
				return m_methodCache.Invoke(m_onThis, callParams);
			}
			catch (ArgumentException e)
			{
				throwReflectionException(m_onThis.GetType(), e, callParams);
			} 
			catch (TargetInvocationException e)
			{
				throw e.InnerException;
			} 
			catch (TargetParameterCountException e)
			{
				throwReflectionException(m_onThis.GetType(), e, callParams);
			} 
			catch (TargetException e)
			{
				throwReflectionException(m_onThis.GetType(), e, callParams);
			} 
			catch (MethodAccessException e)
			{
				throwReflectionException(m_onThis.GetType(), e, callParams);
			} 
			return null;
		}


		/// <summary>
		/// Always throws. When no method has been cached, the message is built as
		/// `Class.method(args)` from the given values. Otherwise it uses the cached method's
		/// signature.
		/// </summary>
		private void throwReflectionException(Type classType, Exception e, object[] callParams)
		{
			string className = (classType == null) ? "(unknown class)" : classType.FullName;
			string instanceInfo = (m_methodCache == null) ? className + "." + m_methodName + "(" + Cmn.join(", ", callParams) + ")" : m_methodCache.ToString();

			throw new Cmn.ReflectionException(e, className, instanceInfo);
		}
		

	}
}
