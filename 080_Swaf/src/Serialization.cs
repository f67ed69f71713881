/*
 * Converts objects to and from a pair of a type name and a string payload, held in
 * SerializationInfo. The serialize overloads build a type name such as "IBizObj." plus the
 * business object type name, and render objects, lists and cursors as XML through getXml with a
 * fixed option string, adding a deco(...) clause when extraInfo is given. deserialize reverses
 * this using the current application. It rebuilds business objects through a basic source and
 * loads XML nodes. Other types go through a string constructor, then a static Parse, then a named
 * factory.
 */
using System;
using System.Xml;
using Swaf.BizObj; 
using Swaf.Container;

namespace Swaf {
	public class Serialization {

		/// <summary>
		/// Checks run in order, so an object matching several interfaces takes the first matching
		/// branch. Any other type falls back to its full type name and ToString, which deserialize
		/// can only restore through a String constructor, Parse or the factory.
		/// </summary>
		public static SerializationInfo serialize(Object obj) {
			if (obj == null)
				return new SerializationInfo("NULL","");
			else if (obj is IBizObj)
				return serialize((IBizObj)obj);
			else if (obj is IBizObjCursor)
				return serialize((IBizObjCursor)obj);
			else if (obj is IBizObjList)
				return serialize((IBizObjList)obj);
			else if (obj is XmlDocument)
				return serialize((XmlDocument)obj);
			else if (obj is XmlElement)
				return serialize((XmlElement)obj);
			else
				return new SerializationInfo(obj.GetType().FullName,obj.ToString());
		}

		/// <summary>
		/// Same dispatch as above, but extraInfo reaches only the business object and list
		/// overloads; cursors and XML ignore it.
		/// </summary>
		public static SerializationInfo serialize(Object obj, String extraInfo) {
			if (obj == null)
				return new SerializationInfo("NULL","");
			else if (obj is IBizObj)
				return serialize((IBizObj)obj,extraInfo);
			else if (obj is IBizObjCursor)
				return serialize((IBizObjCursor)obj);
			else if (obj is IBizObjList)
				return serialize((IBizObjList)obj,extraInfo);
			else if (obj is XmlDocument)
				return serialize((XmlDocument)obj);
			else if (obj is XmlElement)
				return serialize((XmlElement)obj);
			else
				return new SerializationInfo(obj.GetType().FullName, obj.ToString());
		}

		public static SerializationInfo serialize(IBizObj obj) {
			return new SerializationInfo("IBizObj." + obj.type.Name, obj.getXml("setOnly basicProperties objProperties listProperties sysProperties"));
		}

		public static SerializationInfo serialize(IBizObj obj, String extraInfo) {
			return new SerializationInfo("IBizObj." + obj.type.Name, obj.getXml("setOnly deco(" + extraInfo + ") basicProperties objProperties listProperties sysProperties"));
		}

		public static SerializationInfo serialize(IBizObjCursor obj) {
			// A cursor is written as the XML of its source, so deserialize hands back a list for
			// "IBizObjCursor." types, not a cursor.
			return new SerializationInfo("IBizObjCursor." + obj.Source.objectType.Name, obj.Source.getXml("setOnly basicProperties objProperties listProperties sysProperties"));
		}

		public static SerializationInfo serialize(IBizObjList obj) {
			return new SerializationInfo("IBizObjList." + obj.objectType.Name, obj.getXml("setOnly basicProperties objProperties listProperties sysProperties"));
		}

		public static SerializationInfo serialize(IBizObjList obj, String extraInfo) {
			return new SerializationInfo("IBizObjList." + obj.objectType.Name, obj.getXml("setOnly deco(" + extraInfo + ") basicProperties objProperties listProperties sysProperties"));
		}

		public static SerializationInfo serialize(XmlDocument obj) {
			return new SerializationInfo(obj.GetType().FullName, obj.OuterXml);
		}

		public static SerializationInfo serialize(XmlElement obj) {
			return new SerializationInfo(obj.GetType().FullName, obj.OuterXml);
		}

		public static Object deserialize(String type, String data) {
			return deserialize(type, data, null);

		}

		public static Object deserialize(String type, String data, String extraInfo) {

			IApplication app = Application.currentApp;
			String fullType = type;
			String typeAddress = null;
			// A null type returns the data unchanged; "NULL" is the marker serialize writes for a
			// null object.
			if (type == null) return data;
			else if (type == "NULL") return null;
			Object rcObj = data;

			// For a multi-part type, the first part picks the branch below and the remainder is
			// kept as typeAddress for the business object lookup.
			if (!NameAddress.isSingleAddress(fullType))
			{
				typeAddress = NameAddress.getRemainingAddress(fullType);
				fullType = NameAddress.getFirstAddress(fullType);
			}

			if (fullType.Equals("IBizObj") || fullType.Equals("IBizObjList") || fullType.Equals("IBizObjCursor"))
			{
					IBizObjSource source = app.bizObjMgr.createSource(SourceType.BasicSource, data, extraInfo);
					// A single business object is taken as the first element of the list the
					// source builds from the XML.
					if (fullType.Equals("IBizObj"))
						rcObj = source.getList(typeAddress,null)[0];
					else
						rcObj = source.getList(typeAddress,null);
			}
			else
			{
				// XML payloads are loaded into a new document with XmlResolver set to null; the
				// element type returns the document's root element.
				if ( type.Equals("System.Xml.XmlDocument") || type.Equals("System.Xml.XmlElement"))
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.LoadXml(data);
					if (type.Equals("System.Xml.XmlDocument"))
						return doc;
					else
						return doc.DocumentElement;
				}
				else if (type.Equals("System.String") || type.Equals("String"))
					rcObj = data;
				else 
				{
					// Other types are tried first through a constructor taking one String, then
					// through a static Parse(String); if both throw, rcObj becomes null.
					Type[] args = { typeof(String) };
					Object[] argv = { data };
					try
					{
						rcObj = Cmn.callCtor(type, args, argv);
					}
					catch (Exception)
					{
						try
						{
							rcObj = Cmn.callStatic(type, "Parse", args, argv);
						}
						catch (Exception)
						{
							rcObj = null;
						}
					}
				}
			}

			try
			{
				// A null result is retried through the "BizObjBizFieldTypes" factory, with the
				// full type as nickname; any exception there makes the result null.
				if (rcObj == null)
				{
					IClassFactory fac = app.factories["BizObjBizFieldTypes"];
					rcObj = fac.createFromNickName(type, new Object[] { data });
				}
			}
			catch (Exception ) { rcObj = null; }
			return rcObj;
		}

	}

}
