/*
 * Declares the type description for business objects: a named definition with a parent, its key
 * fields, and its fields as one dictionary and two lists. IBizObjDefinitionEx and
 * IBizObjDefinitionEx2 add ways to add or decorate fields, and Ex2 can also remove them. Only Ex2
 * extends IBizObjDefinition, so Ex on its own exposes no name or fields.
 */
using System;
using System.Collections;

namespace Swaf.BizObj
{
	public interface IBizObjDefinition
	{
		string Name {get;}
		IBizObjDefinition Parent {get;}

		IList KeyFields {get;}
		string KeyFieldNames {get;}
		IDictionary Fields {get;}
		IList FieldList {get;}
		IList OrderedFields {get;}

		IBizObjField getField(string name, bool caseSensitive);
		IComparable convertValueToKeyType(string val);

		bool isKindOf(string bizObjType);
	}

	public interface IBizObjDefinitionEx
	{
		IBizObjField addField(string name, BizFieldType BizFieldType, object newValue, bool cloneOnCreate, IList validators, string actualFieldType);
		IBizObjField decorateField(string name);
	}

	public interface IBizObjDefinitionEx2 : IBizObjDefinition
	{
		//called from factory ObjectManager
		IBizObjField addField(string name, BizFieldType BizFieldType, object newValue, string actualFieldType);
		IBizObjField decorateField(string name);
		void removeField(string name);
	}
}
