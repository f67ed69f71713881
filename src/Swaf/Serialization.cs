/*
 * Converts rule parameters and results to a type name and string pair, and back again. serialize
 * picks the form by runtime type: business objects, lists and cursors become their XML with type
 * names like "IBizObj.<type>", XML nodes become OuterXml, null becomes "NULL", and anything else
 * becomes its full type name and ToString. deserialize reverses this. It rebuilds business objects
 * through an XML source and other values through a string constructor, then a static Parse, then
 * the field type factory.
 */
using System;
using System.Xml;
using Swaf.BizObj;
using Swaf.Call;
using Swaf.Container;


namespace Swaf
{
	public class Serialization
	{
		/// <summary>
		/// Summary description for Serialization.
		/// </summary>
		public class SerializationInfo
		{
			public string TypeName;
			public string SerialObject;

			public SerializationInfo(string typeName, string serialObject)
			{
				TypeName = typeName;
				SerialObject = serialObject;
			}
		}

		public static SerializationInfo serialize(object obj)
		{
			// The checks run in this order, so an object implementing several of these interfaces
			// takes the first matching branch: IBizObj, then cursor, then list.
			if (obj == null)
			{
				return new SerializationInfo("NULL", "");
			}
			else if (obj is Swaf.BizObj.IBizObj)
			{
				return Serialization.serialize((Swaf.BizObj.IBizObj)obj);
			}
			else if (obj is Swaf.BizObj.IBizObjCursor)
			{
				return Serialization.serialize((Swaf.BizObj.IBizObjCursor)obj);
			}
			else if (obj is Swaf.BizObj.IBizObjList)
			{
				return Serialization.serialize((Swaf.BizObj.IBizObjList)obj);
			}
			else if (obj is XmlDocument)
			{
				return Serialization.serialize((XmlDocument)obj);
			}
			else if (obj is XmlElement)
			{
				return Serialization.serialize((XmlElement)obj);
			}
			else
			{
				return new SerializationInfo(obj.GetType().FullName, obj.ToString());
			}
		}

		/// <summary>
		/// Same dispatch, but for objects and lists extraInfo goes into the XML option string as
		/// deco(extraInfo).
		/// </summary>
		public static SerializationInfo serialize(object obj, string extraInfo)
		{
			if (obj == null)
			{
				return new SerializationInfo("NULL", "");
			}
			else if (obj is Swaf.BizObj.IBizObj)
			{
				return Serialization.serialize((Swaf.BizObj.IBizObj)obj, extraInfo);
			}
			else if (obj is Swaf.BizObj.IBizObjCursor)
			{
				return Serialization.serialize((Swaf.BizObj.IBizObjCursor)obj);
			}
			else if (obj is Swaf.BizObj.IBizObjList)
			{
				return Serialization.serialize((Swaf.BizObj.IBizObjList)obj, extraInfo);
			}
			else if (obj is XmlDocument)
			{
				return Serialization.serialize((XmlDocument)obj);
			}
			else if (obj is XmlElement)
			{
				return Serialization.serialize((XmlElement)obj);
			}
			else
			{
				return new SerializationInfo(obj.GetType().FullName, obj.ToString());
			}
		}
		public static SerializationInfo serialize(Swaf.BizObj.IBizObj obj)
		{
			return new SerializationInfo("IBizObj." + obj.type.Name, ((INameAddressSupport)obj).getXml("setOnly basicProperties objProperties listProperties sysProperties"));
		}
		public static SerializationInfo serialize(Swaf.BizObj.IBizObj obj, string extraInfo)
		{
			// E.g. extraInfo "x" yields "setOnly deco(x) basicProperties objProperties
			// listProperties sysProperties".
			return new SerializationInfo("IBizObj." + obj.type.Name, ((INameAddressSupport)obj).getXml(String.Format("setOnly deco({0}) basicProperties objProperties listProperties sysProperties", extraInfo)));
		}
		public static SerializationInfo serialize(Swaf.BizObj.IBizObjCursor obj)
		{
			// A cursor is written as its source's XML and named after the source's object type.
			return new SerializationInfo("IBizObjCursor." + obj.Source.objectType.Name, obj.Source.getXml("setOnly basicProperties objProperties listProperties sysProperties"));
		}
		public static SerializationInfo serialize(Swaf.BizObj.IBizObjList obj)
		{
			return new SerializationInfo("IBizObjList." + obj.objectType.Name, obj.getXml("setOnly basicProperties objProperties listProperties sysProperties"));
		}
		public static SerializationInfo serialize(Swaf.BizObj.IBizObjList obj, string extraInfo)
		{
			return new SerializationInfo("IBizObjList." + obj.objectType.Name, obj.getXml(String.Format("setOnly deco({0}) basicProperties objProperties listProperties sysProperties", extraInfo)));
		}
		public static SerializationInfo serialize(XmlDocument obj)
		{
			return new SerializationInfo(obj.GetType().FullName, obj.OuterXml);
		}
		public static SerializationInfo serialize(XmlElement obj)
		{
			return new SerializationInfo(obj.GetType().FullName, obj.OuterXml);
		}



		public static object deserialize(string type, string data)
		{
			return Serialization.deserialize(type, data, null);
		}

		#region DESERIALIZATION
		public static object deserialize(string type, string data, string extraInfo)
		{
			IApplication app = Swaf.Application.currentApp;

			string theObjType = type;
			string addrRemainder = null;
			object result = data;

			// special case: NULL for object represents a null object
			if (type == null)
				return data;

			// serialize writes "NULL" with empty data for a null object, so this returns null.
			if (type == "NULL")
			{
				return null;
			}

			// see if there's an address 
			if (NameAddress.isSingleAddress(theObjType) == false)
			{
				// A compound name such as "IBizObjList.Customer", as serialize writes it, is split
				// by NameAddress into a first part that picks the branch below and a remainder
				// passed to getList.
				addrRemainder = NameAddress.getRemainingAddress(theObjType);
				theObjType = NameAddress.getFirstAddress(theObjType);
			}

			// if it's a BizObjCursor or BizObjList, get the source, and get the 
			// actual object/list
			if (theObjType.Equals("IBizObj") || theObjType.Equals("IBizObjList") || theObjType.Equals("IBizObjCursor"))
			{
				// All three kinds are read from the XML data through an XmlSource. An IBizObj is
				// the first element of the list, while lists and cursors both come back as the
				// list itself.
				Swaf.BizObj.IBizObjSource sourceCursor = app.bizObjMgr.createSource(SourceType.XmlSource, data, extraInfo);
				if (theObjType.Equals("IBizObj"))
				{
					result = sourceCursor.getList(addrRemainder, null)[0];
				}
				else
				{
					result = sourceCursor.getList(addrRemainder, null);
				}
			}
			else
			{
				// These checks compare the full type string, not the split first part.
				if (type.Equals("System.Xml.XmlDocument") || type.Equals("System.Xml.XmlElement"))
				{
					XmlDocument doc = new XmlDocument();
					// A null resolver stops the parser from fetching external DTDs or entities
					// while loading.
					doc.XmlResolver = null;
					doc.LoadXml(data);

					if (type.Equals("System.Xml.XmlDocument"))
					{
						return doc;
					}
					else
					{
						return doc.DocumentElement;
					}
				}
				else if (type.Equals("System.String") || type.Equals("String"))
				{
					result = data;
				}
				else
				{
					// try conversion methods
					Type[] typeArr = new Type[] { typeof(string) };
					object[] objArr = new Object[] { data };
					try
					{
						// Tries a constructor taking one string, then a static Parse(string); if
						// both throw, result stays null for the factory step below.
						result = Cmn.callCtor(type, typeArr, objArr);
					}
					catch (Exception)
					{
						// couldn't find the ctor, try a Parse
						try
						{
							result = Cmn.callStatic(type, "Parse", typeArr, objArr);
						}
						catch (Exception)
						{
							result = null;
						}
					}
				}
			}

			// any type not converted above is created from its nick name by the field type factory
			try
			{
				// Only a still-null result reaches the BizObjBizFieldTypes factory, which receives
				// the type as a nick name and the data as its one argument; any exception there
				// also yields null.
				if (result == null)
				{
					IClassFactory factory = app.factories["BizObjBizFieldTypes"];
					result = factory.createFromNickName(type, new Object[] { data });
				}
			}
			catch (Exception)
			{
				// ignore any exceptions
				result = null;
			}

			return result;
		}
		#endregion DESERIALIZATION
	}
}
