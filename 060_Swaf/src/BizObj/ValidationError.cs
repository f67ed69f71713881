/*
 * Holds one validation failure as four public fields and exposes them by name through reflection,
 * so generic name-based code can read and write them. get and put match field names
 * case-insensitively, and the extra arguments some overloads take are ignored.
 */
using System;
using Swaf;
using Swaf.Container;
using System.Collections;
using System.Reflection;

namespace Swaf.BizObj
{
	/// <summary>
	/// Stores a validation error
	/// </summary>
	[Serializable]
	public class ValidationError : INameAddressSupport, IEnumerable
	{
		public string BizObjType;
		public string FieldName;
		public string DefaultMsg;
		public object InvalidValue;

		/// <summary>
		/// Preferred way to construct such instances
		/// </summary>
		public ValidationError(string bizObjType, string fieldName, string defMsg, object invalidVal) 
		{
			this.BizObjType = bizObjType;
			this.FieldName = fieldName;
			this.DefaultMsg = defMsg;
			this.InvalidValue = invalidVal;
		}

		#region INameAddressSupport Members

		public object get(string name)
		{
			// A name that matches no public instance field makes InvokeMember throw
			// MissingFieldException rather than return null.
			return GetType().InvokeMember(name, BindingFlags.Instance|BindingFlags.Public|BindingFlags.GetField|BindingFlags.IgnoreCase, null, this, null);
		}

		public object get(string name, object oneArg)
		{
			return get(name);
		}

		public object get(string name, params object[] p)
		{
			return get(name);
		}

		public void put(string name, object newValue)
		{
			GetType().InvokeMember(name, BindingFlags.Instance|BindingFlags.SetField|BindingFlags.Public|BindingFlags.IgnoreCase, null, this, new object[]{newValue});
		}

		public void put(string nameAddress, object val, object extraInfo) 
		{
			this.put(nameAddress, val);
		}

		/// <summary>
		/// Reported as writable because put can set every public field.
		/// </summary>
		public bool isGetOnly { get{return false;} }

		public Swaf.Container.XmlSerializationSupport SerializationSupport
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		public string Xml
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		public string getXml(string options)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool containsField(string nameAddress)
		{
			// Unlike get and put, GetMember is case-sensitive and matches any public member,
			// including methods such as GetType; so containsField("bizobjtype") is false while
			// get("bizobjtype") succeeds.
			MemberInfo[] mi = GetType().GetMember(nameAddress);
			return mi != null && mi.Length > 0;
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion
	}
}
