/*
 * Declares the contract for one business object. Values are read and written by name through the
 * inherited INameAddressSupport members, and the object's shape comes from an IBizObjDefinition.
 * Beside the values it keeps per-field set, dirty and validation state, plus new and deleted
 * flags. An object can also be enumerated, cloned, swapped with another instance and written out
 * as XML.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Swaf.Container;

namespace Swaf.BizObj
{
	public interface IBizObj : INameAddressSupport, IEnumerable, ICloneable
	{
		IBizObjDefinition type {get;}
		bool isKindOf(string typeName);
		bool isFieldSet(string name);
		void unsetField(string name);
		bool containsField(string name);

		object getItem(string name, params object[] p);
		void putValidated(string name, object newValue);

		List<ValidationError> validate();

		bool isDirty();
		bool isDirty(string name);

		bool isNew {get; set;}
		bool isDeleted {get; set;}

		void clearDirtyFlags();
		void setAllFieldsDirty();
		void setDirtyFlag(string fieldName, bool val);

		BadBizObjFieldException validateField(string name, object newValue);
		void setFieldValidated(string name, bool state);

		void swap(IBizObj that);

		string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut);
		string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut);

		object KeyValue { get;}

		IBizObj Reference { get; }

		IDecorator getFieldDecoration( string fieldName, string decoratorName );
	}
}
