/*
 * Collects the definition of one business object type, either from arguments or from an XML
 * element, and registers it with the global application's BizObjManager. The XML constructor turns
 * Field and Method children into FieldDefInfo and MethodDef entries, kept in document order in
 * OrderedFields. create then defines the type, then its fields with their decorators and its
 * methods, in that same order.
 */
using System.Collections;
using System;
using System.Xml;

namespace Swaf.BizObj
{
	[Serializable]
	public class BizObjDef
	{
		public string type;
		public string extendsType;
		public string key;
		public string encrypt;
		public string expiration;

		public IList OrderedFields = new ArrayList();
		public bool allFieldsProcessed = false;

		public BizObjDef(string Type, string Extends, string Key, string Encrypt)
		{
			type = Type;
			extendsType = Extends;
			key = Key;
			encrypt = Encrypt;
		}

		public BizObjDef(XmlElement configInfo)
		{
			this.type = configInfo.GetAttribute("type");
			this.key = configInfo.GetAttribute("key");
			this.encrypt = configInfo.GetAttribute("encrypt");
			this.expiration = configInfo.GetAttribute("expire");
			// A missing encrypt attribute reads as the empty string and is stored as "false".
			if (this.encrypt.Equals(string.Empty))
				this.encrypt = "false";

			this.extendsType = configInfo.GetAttribute("extends");
			// An absent or empty extends attribute becomes null rather than an empty type name.
			this.extendsType = (this.extendsType == string.Empty) ? null : this.extendsType;

			foreach (XmlNode xmlNode in configInfo.ChildNodes)
			{
				if (xmlNode is XmlElement)
				{
					XmlElement xmlItem = (XmlElement)xmlNode;
					// Only Field and Method elements are kept; other child elements and
					// non-element nodes such as comments are skipped.
					switch (xmlItem.Name)
					{
						case "Field":
							addChildElement(new FieldDefInfo(this.type, xmlItem));
							break;
						case "Method":
							addChildElement(new MethodDef(this.type, xmlItem));
							break;
					}
				}
			}
		}

		public void addChildElement(IFieldDef child)
		{
			OrderedFields.Add(child);
		}
		public IFieldDef getChildElement(string name)
		{
			// Linear search by name that returns the first match, or null when no entry has that
			// name.
			foreach (IFieldDef child in OrderedFields)
			{
				if (child.name == name)
					return child;
			}
			return null;
		}


		public void insert()
		{
			this.create(true);
		}

		public IBizObjDefinition create(bool bizObjMgrCache)
		{
			BizObjManager bizObjManager = Swaf.Application.globalApp.bizObjMgr as BizObjManager;
			IBizObjDefinition bizObjDef = null;

			// With caching, the type is defined in the manager and then read back from it by type
			// name. Otherwise the out overload hands the definition back directly, and a non-empty
			// expire value is copied onto it as an ICatalogItem.
			if (bizObjMgrCache == true)
			{
				bizObjManager.defineBizObjType(type, key, extendsType, null, null, null, expiration);
				bizObjDef = bizObjManager.getBizObjDefinition(this.type);
			}
			else
			{
				bizObjManager.defineBizObjType(type, key, extendsType, null, null, null, expiration, out bizObjDef);
				if (this.expiration != null && this.expiration != string.Empty)
				{
					Swaf.Container.ICatalogItem encryptable = bizObjDef as Swaf.Container.ICatalogItem;
					encryptable.expiration = this.expiration;
				}
			}

			foreach (IFieldDef field in OrderedFields)
			{
				if (field is FieldDefInfo)
				{
					FieldDefInfo fieldDef = (FieldDefInfo)field;
					bizObjManager.defineField(bizObjDef, fieldDef.name, fieldDef.type, fieldDef.validators, fieldDef.aggregate, fieldDef.defaultValue, null, null);
					// Each field is defined before its decorators are added, because the
					// decorators are attached by the field's name.
					foreach (DecoratorDef decorator in fieldDef.decorators)
					{
						bizObjManager.defineFieldDecorator(bizObjDef, fieldDef.name, decorator.decoratorName, decorator.decoratorValue);
					}
				}
				else if (field is MethodDef)
				{
					MethodDef fieldDef = (MethodDef)field;
					bizObjManager.defineMethod(bizObjDef, fieldDef.name, fieldDef.language, fieldDef.scriptCode, fieldDef.parameters, null);
				}
			}
			return bizObjDef;
		}


	}
}
