/*
 * Records one validation failure: the business object type, the field, a default message and the
 * rejected value, all held in public fields. The INameAddressSupport members reach those fields by
 * name through reflection; the XML and enumeration members throw when used.
 */
using System;
using System.Collections;
using System.Reflection;
using Swaf.Container;

namespace Swaf.BizObj
{

	[Serializable()]
	public class ValidationError : INameAddressSupport
	{
		public string BizObjType;
		public string FieldName;
		public string DefaultMsg;
		public object InvalidValue;

		public ValidationError(string bizObjType, string fieldName, string defMsg, object invalidVal)
		{
			BizObjType = bizObjType;
			FieldName = fieldName;
			DefaultMsg = defMsg;
			InvalidValue = invalidVal;
		}
	
		public object get(string name)
		{
			// The lookup ignores case and sees public instance fields only, so "fieldname" reads
			// FieldName; a name with no such field makes InvokeMember throw.
			return GetType().InvokeMember(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetField, null, this, null);
		}

		public object get(string name, object oneArg)
		{
			// Extra arguments are ignored; both overloads resolve the name like the one-argument
			// get.
			return get(name);
		}
		public object get(string name, params object[] p)
		{
			return get(name);
		}

		public void put(string name, object newValue)
		{
			GetType().InvokeMember(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetField, null, this, new object[] {newValue});
		}

		public void put(string nameAddress, object val, object extraInfo)
		{
			put(nameAddress, val);
		}

		public bool isGetOnly
		{
			get {return false;}
		}

		public XmlSerializationSupport SerializationSupport
		{
			get {throw new Exception("The method or operation is not implemented.");}
		}

		public string Xml
		{
			get {throw new Exception("The method or operation is not implemented.");}
		}

		public string getXml(string options)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool containsField(string nameAddress)
		{
			// Unlike get, this match is case-sensitive and counts any public member, so "get" is
			// reported as present while "fieldname" is not.
			MemberInfo[] members = GetType().GetMember(nameAddress);
			return members != null && members.Length > 0;
		}

		public IEnumerator GetEnumerator()
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
