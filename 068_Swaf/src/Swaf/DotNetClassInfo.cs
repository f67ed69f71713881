using System;
using System.Security;
using System.Collections;
using System.Security.Permissions;
using Swaf.Container;

namespace Swaf
{
	/// <summary>Represents metadata for a .NET class.
	/// </summary>
	public class DotNetClassInfo
	{
		/// <summary>
		/// Created on the first IExpireNode produced by any instance and then shared by every
		/// DotNetClassInfo; nothing else assigns it.
		/// </summary>
		private static ExpirationManager m_expirer = null;
		
		private bool m_mutable;
		protected string m_fullname;
		protected string m_nickname;
		protected object m_defaultValue;
		private bool m_triedToCreateDefault;
		protected string m_staticFactoryMethod;
		private object m_defaultCtorParam;
		private IDictionary m_customProperties;
		
		/// <summary>Create an instance of <see cref="DotNetClassInfo"/>
		/// </summary>
		/// <param name="fullName">the fully qualified name of the class to create</param>
		/// <param name="nickName">the nickname of the class to create</param>
		/// <param name="mutable">can the object be changed after creation?</param>
		/// <param name="staticFactoryMethod">optional static method on the object to call to create the object</param>
		/// <param name="ctorParam">an optional default parameter to pass to the constructor of the object</param>
		public DotNetClassInfo(string fullName, string nickName, bool mutable, string staticFactoryMethod, object ctorParam)
		{
			m_nickname = nickName;
			this.m_fullname = fullName;
			this.m_mutable = mutable;
			this.m_staticFactoryMethod = staticFactoryMethod;
			this.m_defaultCtorParam = ctorParam;
		}
		
		/// <summary>Create a new instance of this class
		/// </summary>
		/// <param name="ctorParams">the parameters to pass to the constructor as necessary</param>
		public virtual object create(params object[] ctorParams)
		{
			object retVal = null;
			object[] normCtorParams = null;
			// Argument types come from runtime types, and null becomes object. For example,
			// create(5, null) looks for a member taking (Int32, Object).
			Type[] paramTypes = new Type[ctorParams.Length];
			
			for (int i = 0; i < ctorParams.Length; ++i)
			{
				if (ctorParams[i] == null)
				{
					paramTypes[i] = typeof(object);
				}
				else
				{
					paramTypes[i] = ctorParams[i].GetType();
				}
			}
			
			// This is always true, so normCtorParams is the caller's own array and the string
			// conversion below overwrites the caller's first argument.
			if (normCtorParams == null)
			{
				normCtorParams = ctorParams;
			}
			
			// see if we need to call a static factory method
			if (StaticFactoryMethod != null && StaticFactoryMethod != "")
			{
				// "Parse" gets special handling. With no first argument, or a null one, the
				// default is used (cloned or shared) or the constructor is called. Otherwise the
				// first argument is turned into a string so Parse(string) is looked up, e.g.
				// create(42) calls Parse("42").
				if (StaticFactoryMethod == "Parse")
				{
					if (normCtorParams.Length == 0 || normCtorParams[0] == null)
					{
						// Reading cloneable may construct the default value through the
						// defaultValue getter.
						if (cloneable)
						{
							retVal = ((System.ICloneable)m_defaultValue).Clone();
						}
						else if (!m_mutable)
						{
							retVal = m_defaultValue;
						}
						
						if (retVal == null)
						{
							retVal = Cmn.callCtor(fullName, paramTypes, normCtorParams);
						}
					}
					else
					{
						paramTypes[0] = typeof(string);
						normCtorParams[0] = normCtorParams[0].ToString();
					}
				}

				// Reached for any other factory name, or when Parse produced no default, so the
				// factory receives the same typed arguments.
				if (retVal == null)
				{
					retVal = Cmn.callStatic(fullName, StaticFactoryMethod, paramTypes, normCtorParams);
				}
			}
			else
			{
				// if no ctor params and there is a default, 
				// use that (cloned if cloneable, shared only if immutable)
				if (ctorParams.Length == 0)
				{
					if (cloneable)
					{
						retVal = ((System.ICloneable)m_defaultValue).Clone();
					}
					else if (!m_mutable)
					{
						retVal = m_defaultValue;
					}
				}
				else if (fullName == "System.String") // special case
				{
					if (normCtorParams.Length > 0)
					{
						if (normCtorParams[0] != null)
						{
							retVal = normCtorParams[0].ToString();
						}
						else
						{
							// A null first argument for System.String returns null right away, so
							// it never reaches the expiration registration.
							return null;
						}
					}
					else
					{
						retVal = "";
					}
				}
				else if (fullName == "System.Object") // special case
				{
					retVal = new System.Object();
				}
			}

			if (retVal == null)
			{
				retVal = Cmn.callCtor(fullName, paramTypes, normCtorParams);
			}
			
			// Every IExpireNode result is added to the shared manager, including a shared default
			// handed out again.
			if (retVal is IExpireNode)
			{
				if (m_expirer == null)
				{
					m_expirer = new ExpirationManager();
				}
				
				m_expirer.addItem((IExpireNode)retVal);
			}
			
			
			return retVal;
		}

		/// <summary>The fully qualified name 
		/// of the class - may be composed of
		/// its namespace and type name 
		/// based on System.Reflection conventions.
		/// </summary>
		public string fullName
		{
			get {return m_fullname;}
		}
		
		
		/// <summary>Get the non-owned
		/// <see cref="System.Collections.IDictionary"/> containing the custom properties of
		/// this <see cref="DotNetClassInfo"/>
		/// </summary>
		/// <remarks>Custom properties allow attaching domain or application specific
		/// values to an otherwise generic <see cref="DotNetClassInfo"/> instance (object).
		/// Typical applications include
		/// an XML Schema datatype value (value of xsd:type attribute - e.g. "decimal"),
		/// a custom format string value or other code.
		///</remarks>
		public IDictionary CustomProperties
		{
			get
			{
				// Created on first access so classes without custom properties carry no table.
				if (m_customProperties == null)
				{
					m_customProperties = new System.Collections.Hashtable();
				}
				
				return m_customProperties;
			}
		}

		/// <summary>Add a custom property.</summary>
		/// <param name="name">name of property</param>
		/// <param name="value">value to associate with property</param>
		public void addCustomProperty(string name, string value)
		{
			CustomProperties[name] = value;
		}
		
		/// <summary>The nickname of the class 
		/// could be an alias to 
		/// indicate a common business concept.
		/// May simply be the same as 
		/// <code>fullName</code>
		/// if no alias is desired.
		/// </summary>
		public string nickName
		{
			get {return m_nickname;}
		}
		/// <summary>Get or sets the default value;
		/// </summary>
		public object defaultValue
		{
			get 
			{
				// Construction failures are swallowed below, leaving m_defaultValue as it was,
				// which is null if nothing was built yet.
				if (!m_triedToCreateDefault) 
				{
					try 
					{
						Type[] ctorParamTypes;
						object[] ctorParam;

						if (!m_mutable) 
						{
							// The case-insensitive match covers any casing of the name. A string
							// default is taken from the parameter's ToString, or is "" without
							// one.
							if (String.Compare("system.string", m_fullname, true) != 0) 
							{
								ctorParamTypes = (m_defaultCtorParam != null) ? 
									ctorParamTypes = new Type[] 
									{
										m_defaultCtorParam.GetType()
									} : new Type[0];
								
								ctorParam = (m_defaultCtorParam != null) ?  
									new object[] {m_defaultCtorParam} : 
									new object[0];
								

								// A single-argument constructor is matched on the parameter's
								// runtime type, or the parameterless one is used when there is no
								// parameter.
								m_defaultValue = Cmn.callCtor(m_fullname, ctorParamTypes, ctorParam);
							}
							else 
							{
								if (m_defaultCtorParam == null) 
								{
									m_defaultValue = "";
								}
								else 
								{
									m_defaultValue = m_defaultCtorParam.ToString();
								}
							}
						}
						else 
						{
							ctorParamTypes = (m_defaultCtorParam != null) ? 
								ctorParamTypes = new Type[] 
							{
								m_defaultCtorParam.GetType()
							} : new Type[0];
							
							ctorParam = (m_defaultCtorParam != null) ?  
								new object[] 
								{
									m_defaultCtorParam
								} : 
								new object[0];

							m_defaultValue = 
								Cmn.callCtor(m_fullname, 
												ctorParamTypes, 
												ctorParam );
						}
					}
					catch (System.Exception)
					{
					}
				}
				
				return m_defaultValue;
			}
			set 
			{
				// The value is not stored as given: it is passed to a constructor of this class
				// that takes the value's runtime type. A null value throws here.
				Type[] typeTypes = 
				{
					value.GetType()
				};

				object[] ctorParam = 
				{
					value
				};

				m_defaultValue = Cmn.callCtor(m_fullname, typeTypes, ctorParam);
				m_triedToCreateDefault = true;
			}
		}
		
		/// <summary>Gets whether the default value for this class is cloneable
		/// </summary>
		public bool cloneable
		{
			get
			{
				bool cloneable_ = false;
				
				if (defaultValue != null)
				{
					// Depends on the default's runtime type, not on the declared class.
					cloneable_ = defaultValue is ICloneable;
				}
				
				return cloneable_;
			}
		}

		
		/// <summary>A static method to call on the target in order to create it.</summary>
		public string StaticFactoryMethod
		{
			get {return m_staticFactoryMethod;}
		}
		
		/// <summary>Whether the value of the property can be modified after object creation.
		/// </summary>
		public bool mutable 
		{
			get {return m_mutable;}
		}
	}
}
