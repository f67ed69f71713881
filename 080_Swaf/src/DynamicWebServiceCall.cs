/*
 * Resolves a type, builds one instance of it at construction time, and later invokes a named
 * public instance method on that instance. The string-based path resolves the class through
 * Cmn.findType and then continues on the Type-based path. That path stores the type, method and
 * constructor arguments, then creates the instance. Constructor arguments are described as
 * IProperty values whose type names and text are turned into typed values. They are then passed to
 * Cmn.callCtor. Every later call reuses the same instance.
 */
namespace Swaf
{
	using System;
	using System.Web.Services;    
	using Microsoft.CSharp;
	using System.CodeDom.Compiler;
	using System.Reflection;
	using System.Collections;
	using System.Xml.Serialization;
	using System.Web.Services.Protocols;
	using Swaf;

	public class DynamicWebServiceCall {
		public DynamicWebServiceCall(Type type, string method) {
			Init(type, method, new object[] {});
		}
		public DynamicWebServiceCall(string className, string method) {
			Init(className, method, new object[] {});
		}
		public DynamicWebServiceCall(Type type, string method, params object[] constructParams) {
			Init(type, method, constructParams);
		}
		public DynamicWebServiceCall(string className, string method, params object[] constructParams) {
			Init(className, method, constructParams);
		}

		/// <summary>
		/// Any failure is rethrown as a plain Exception. Its message carries the class name, the
		/// stack trace and the inner exception's text, but the original exception is not attached
		/// as its inner exception.
		/// </summary>
		protected void Init(string className, string method, object[] constructParams)
		{
			try
			{
				Type type = Cmn.findType(className);
				System.Diagnostics.Debug.Assert(type != null);
				Init(type, method, constructParams);
			}
			catch(Exception e)
			{
				string err = String.Format("Unable to create class of type: {0}\n{1}\nInner exception was: {2}"
					, className, e.StackTrace, e.InnerException);
				throw new Exception(err);
			}
			System.Diagnostics.Debug.Assert(theType != null);
		}
		protected void Init(Type t, string method) {
			Init(t, method, new object[] {});
		}
		protected void Init(Type t, string method, object[] constructParams) {
			// The fields are set before createInstance because that method reads theType and
			// constructParams.
			theType = t;
			m_method = method;
			this.constructParams = constructParams;
			try
			{
				createInstance();
			}
			catch(Exception e)
			{
				string err = String.Format("Unable to create instance of type: {0}\n{1}\nInner exception was: {2}"
					, Application.currentApp.currentCall, e.StackTrace, e.InnerException);
				throw new Exception(err);
			}
		}
		/// <summary>
		/// Each argument's type name defaults to "String", with "[]" added for arrays. It is looked
		/// up first as "System."+name, then as given. Non-string values go through System.Convert.
		/// For example, type "Int32" with value "42" resolves to System.Int32 and becomes
		/// Convert.ToInt32("42"), which is 42. The collected types pick the constructor.
		/// </summary>
		protected void createInstance() {
			ArrayList res = new ArrayList();
			ArrayList pt = new ArrayList();
            foreach (IProperty p in constructParams) {
                string ptype = p.type == null ? "String" : (string)p.type;
                if (p.isArray) {
                    ptype += "[]";
                }
                Type t = Cmn.findType("System." + ptype);
                if (t == null) {
                    t = Cmn.findType(ptype);
                    System.Diagnostics.Debug.Assert(t != null, String.Format("Type not found: {0}", ptype));
                }
                pt.Add(t);
                res.Add(t == typeof(string) ? p.val : Cmn.callStatic("System.Convert", "To" + t.Name, new System.Type[] { typeof(System.String) }, new object[] { p.val }));
            }
			object[] callParams = (object[])res.ToArray(typeof(object));
			Type[] paramTypes = (Type[])pt.ToArray(typeof(Type));
			this.theObject = Cmn.callCtor(theType.ToString(), paramTypes, callParams);
		}

		/// <summary>
		/// Binds by name among public instance methods. The default binder picks an overload from
		/// the argument values. A void method yields null.
		/// </summary>
		public object call(params object[] callParams) {
			object o = theType.InvokeMember(m_method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, theObject, callParams);
			return o;
		}

		private Type theType;
		/// <summary>
		/// Created once in createInstance and shared by every call on this object.
		/// </summary>
		private object	theObject;
		private string m_method;
		private object[] constructParams;
	}
}
