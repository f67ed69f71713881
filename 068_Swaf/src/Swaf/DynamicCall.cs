using System;
using System.Security;
using System.Reflection;
using System.Security.Permissions;
using System.Xml;
using Swaf.BizRule;

namespace Swaf
{

	/// <summary> A representation of a Dynamic Method call in C#
	/// using the .NET System.Reflection mechanism.
	/// The advantage here is that a 
	/// call, either static or via an object instance,
	/// can be represented internally by an object
	/// and then "fired" when desired.
	/// </summary>
	public class DynamicCall
	{
		// this is used to cache 
		// the method (for subsequent firings)
		// to avoid a costly search mechanism and improve performance
		internal protected MethodInfo m_methodCache;
		
		/// <summary>
		/// Target instance for the call. setupMethodInfo needs it to be non-null because it reads
		/// its type.
		/// </summary>
		internal protected object m_onThis;
		internal protected string m_methodName;
		
		// SECURITY: cannot create without specifying on which object to call
		internal DynamicCall() {}
		
		/// <summary>Create a dynamic method call, based on a class name
		/// which is instantiated with a constructor taking no parameters
		/// and a corresponding method to call after instantiation.
		/// </summary>
		/// <param name="className">name of class to instantiate and call 
		/// upon that object a method</param>
		/// <param name="methodName">name of method to call on that object after instantiation</param>
		public DynamicCall(string className, string methodName)
		{
			m_methodName = methodName;
			// The target is built with its parameterless constructor at construction time, not
			// when the call fires.
			m_onThis = Cmn.callCtor(className);
		}

		/// <summary>Create a dynamic method call, based on a class name
		/// which is instantiated with a constructor taking parameters,
		/// and a corresponding method to call after instantiation.
		/// </summary>
		/// <param name="className">name of class to instantiate and call 
		/// upon that object a method</param>
		/// <param name="methodName">name of method to call on that object 
		/// after instantiation</param>
		/// <param name="callParams">the parameters to pass
		/// to the dynamically invoke method after instantiation</param>
		public DynamicCall(string className, string methodName, object [] callParams)
		{
		}

		/// <summary>Create a dynamic method call, based on a class name
		/// which is instantiated with a constructor taking parameters,
		/// and a corresponding method to call after instantiation.
		/// </summary>
		/// <param name="className">name of class to instantiate and call 
		/// upon that object a method</param>
		/// <param name="methodName">name of method to call on that object 
		/// after instantiation</param>
		/// <param name="callParamNodes">a list of callParam nodes, each of the form:
		/// 	<callParam type="type-name-here">xml-serialized-data</callParam>
		///</param>
		///
		public DynamicCall(string className, string methodName, XmlNodeList callParamNodes)
		{
			m_methodName = methodName;
			// One constructor argument per node. Each node is cast to XmlElement, so any other
			// node type throws.
			Type [] ctorParamTypes = new Type[callParamNodes.Count];
			object [] ctorParam = new object[callParamNodes.Count];
			
			// serialize and reconsitute them, using the 
			// type attribte as appropriate
			for (int i = 0; i < ctorParamTypes.Length; ++i)
			{
				// get the next one
				XmlElement cpElement = (XmlElement)callParamNodes[i];
				string cpTypeName = cpElement.GetAttribute("type");
				object cpValue = null;
				Type cpType = null;
				
				// if empty, treat it as an object
				if (cpTypeName == null || cpTypeName.Equals(""))
				{
					// An empty type attribute matches a constructor parameter of type object.
					ctorParamTypes[i] = typeof(object);
				}
				else
				{
					// get the type
					ctorParamTypes[i] = Type.GetType(cpTypeName);
				}

				// check for type
				cpType = ctorParamTypes[i];
				
				if (cpType == null)
				{
					throw new Exception(String.Format("Unable to create param type {0} " + 
					"from param definition {1}", cpTypeName, cpElement.OuterXml));
				}
				
				// deserialize it
				cpValue = Serialization.deserialize(cpTypeName, cpElement.InnerXml);
				
				// pass to the ctor parameters
				ctorParam[i] = cpValue;
			}
			// The constructor is chosen by the declared parameter types, not by the deserialized
			// values' types.
			m_onThis = Cmn.callCtor(className,ctorParamTypes, ctorParam);
		}

		/// <summary>Create a dynamic method call, based on an existing object.
		/// </summary>
		/// <param name="onThis">the object to call the method on</param>
		public DynamicCall(object onThis) : this(onThis,null) {}

		/// <summary>Create a dynamic method call, based on an existing object
		/// and a method on that object to call.
		/// </summary>
		/// <param name="onThis">the object to call the method on</param>
		/// <param name="method">the method on the object to call</param>
		public DynamicCall(object onThis, string method)
		{
			m_onThis = onThis;
			m_methodName = method;
		}

		/// <summary>Create a dynamic method call, based on an existing object
		/// a method on that object to call, and the parameters typed for that method.
		/// </summary>
		/// <param name="onThis">the object to call the method on</param>
		/// <param name="method">the method on the object to call</param>
		/// <param name="paramTypes">the params types to the dynamically called method</param>
		public DynamicCall(object onThis, string method, Type [] paramTypes) : this(onThis, method) 
		{
			// optimization - find the method
			setupMethodInfo(paramTypes);
		}

		/// <summary>Initiate the call on the method with the parameters provided
		/// </summary>
		/// <param name="callParams">the parameters to pass
		/// to the dynamically invoke method during invocation. A variable
		/// number of parameters may be passed: new call(on, method, p1, p2, ...)</param>
		public virtual object call(params object[] callParams) 
		{
			// find method (cache) so we don't take long at doCall() time
			if (m_methodCache == null) 
			{
				// determine types
				Type[] typeTypes;
				
				// if nothing passed...
				if (callParams != null) 
				{
					typeTypes = new Type[callParams.Length];
				}
				else {
					typeTypes = new Type[] {};
				}
				
				for (int i = 0; i < typeTypes.Length; i++) 
				{
					// A null argument is typed as object, which often defeats the exact lookup and
					// leads to the by-count fallback.
					if (callParams[i] == null) 
					{
						typeTypes[i] = typeof(object);
					}
					else 
					{
						typeTypes[i] = callParams[i].GetType();
					}
				}
				
				// find the method
				setupMethodInfo(typeTypes);
			}
			
			// make call
			return doCall(callParams);
		}
		
		protected void setupMethodInfo(Type[] paramTypes)
		{
			Type classType = null;
			try 
			{
				classType = m_onThis.GetType();
				// An exact signature match is tried first.
				m_methodCache = classType.GetMethod(m_methodName, paramTypes);
				
				if (m_methodCache == null)
				{
					// find a method that matches by checking all methods
					foreach (MethodInfo mi in classType.GetMethods())
					{
						// The fallback matches only name and parameter count, and the last match
						// wins. With overloads of equal arity the choice follows GetMethods order,
						// which is not guaranteed.
						if (mi.IsPublic && mi.Name.CompareTo(m_methodName) == 0 &&
							mi.GetParameters().Length == paramTypes.Length)
						{
							m_methodCache = mi;
						}
					}
					
					if (m_methodCache == null)
					{
						throw new Swaf.BizRule.BadRuleCallException(
						String.Format("Calling method {0} in {1} with {2} parameters", 
							m_methodName, m_onThis.GetType().Name, paramTypes.Length));
					}
				}
			}
			catch (System.ArgumentException ex) 
			{
				throwReflectionException(classType, ex, paramTypes);
			}
			catch (System.Reflection.TargetInvocationException ex)
			{
				// Unwrapped so callers see the exception raised by the invoked method itself.
				throw ex.InnerException;
			}
			catch (System.Reflection.TargetParameterCountException ex) 
			{
				throwReflectionException(classType, ex, paramTypes);
			}
			catch (System.Reflection.TargetException ex) 
			{
				throwReflectionException(classType, ex, paramTypes);
			}
			catch (System.MethodAccessException ex) 
			{
				throwReflectionException(classType, ex, paramTypes);
			}
		}
		
		/// <summary>Initiate the call on the method with the parameters provided
		/// </summary>
		/// <param name="types">the types that callParams represent</param>
		/// <param name="callParams">the parameters to pass to the dynamically invoked method</param>
		/// <returns>anything that is represented by the call</returns>
		public virtual object call(Type[] types, object[] callParams) 
		{
			// The types are used only if no method is cached yet. Otherwise they are ignored.
			if (m_methodCache == null) 
			{
				setupMethodInfo(types);
			}
			
			// make call
			return doCall(callParams);
		}
		
		protected object doCall(object[] callParams) 
		{
			try 
			{
				// Returns null when no method is cached.
				if (m_methodCache != null) 
				{
					// For a static method the target is ignored by Invoke, but one is still needed
					// to find the method.
					return m_methodCache.Invoke(m_onThis, callParams);
				}
			}
			catch (System.ArgumentException ex) 
			{
				throwReflectionException(m_onThis.GetType(), ex, callParams);
			}
			catch (System.Reflection.TargetInvocationException ex)
			{
				throw ex.InnerException;
			}
			catch (System.Reflection.TargetParameterCountException ex) 
			{
				throwReflectionException(m_onThis.GetType(), ex, callParams);
			}
			catch (System.Reflection.TargetException ex) 
			{
				throwReflectionException(m_onThis.GetType(), ex, callParams);
			}
			catch (System.MethodAccessException ex) 
			{
				throwReflectionException(m_onThis.GetType(), ex, callParams);
			}
			return null;
		}
	
		private void throwReflectionException(Type classType, Exception e, object[] callParams)
		{
			// The message uses the resolved signature when there is one, otherwise
			// class.method(args), e.g. "Ns.Foo.Bar(1, x)".
			string className = (classType == null) ? "(unknown class)" : classType.FullName;
			throw new Swaf.Cmn.ReflectionException(e, 
				className,
				(m_methodCache != null) ? m_methodCache.ToString()
										: className + "." + m_methodName + "(" +
										Cmn.join(", ", callParams) + ")");
		}
	}
}
