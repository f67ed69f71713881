/*
 * Per-field metadata held by a definition: name, owning definition, one of four BizFieldType
 * kinds, a sample value, its decorators and whether the field is inherited.
 */
using System.Collections;
using Swaf.Validation;

namespace Swaf.BizObj
{
	public enum BizFieldType { NetClass, BizObj, BizObjList, Method};

	public interface IBizObjField
	{
		string Name {get;}
		IBizObjDefinition Parent {get;}
		BizFieldType BizType {get;}
		string FactoryType { get; }
		object SampleValue {get;}

		//this should be rebuilt for each IBizObj instance
		object DecoratedSampleValue { get; }

		int BizObjIndex {get;}
		bool InheritedField {get;}
		string getBizObjType();

		bool doesUseFullXmlElement();
		IDictionary Decorators {get;}
	}
}
