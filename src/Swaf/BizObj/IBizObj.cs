using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Swaf.Container;

namespace Swaf.BizObj
{
    /// <summary>
    /// Xml output formatter classification.
    /// </summary>
    public enum BizObjXmlOutFormatterType
    {
        /// <summary>
        /// Attribute style node.
        /// </summary>
        Attribute,
        /// <summary>
        /// Element style node.
        /// </summary>
        Element,
        /// <summary>
        /// default alias.
        /// </summary>
        Default,
    }

    /// <summary>
    /// A business object whose fields are described by its IBizObjDefinition.
    /// </summary>
    public interface IBizObj : INameAddressSupport, IEnumerable, ICloneable
    {
        IBizObjDefinition type { get; }
        /// <summary>
        /// The value of a field by name or address, as get and put give it.
        /// </summary>
        object this[string name] { get; set; }
        bool isKindOf(string typeName);
        /// <summary>True when the type has a field of this name that can be set.</summary>
        bool canUseField(string name);
        /// <summary>Makes the object one of the given type, keeping the values of its fields.</summary>
        void changeType(string typeName);
        bool isFieldSet(string name);
        void unsetField(string name);
        bool containsField(string name);
        /// <summary>
        /// Extra parameters are passed on to the field's decorators.
        /// </summary>
        object getItem(string name, params object[] p);

        /// <summary>
        /// Validates the value before storing it.
        /// </summary>
        void putValidated(string name, object newValue);
        List<ValidationError> validate();

        bool isDirty();
        bool isDirty(string name);
        bool isNew { get; set; }
        bool isDeleted { get; set; }
        /// <summary>
        /// Resets the dirty state, so isDirty() reports false until a field changes again.
        /// </summary>
        void clearDirtyFlags();
        void setAllFieldsDirty();
        void setDirtyFlag(string fieldName, bool val);

        BadBizObjFieldException validateField(string name, object newValue);
        void setFieldValidated(string name, bool state);
        void swap(IBizObj that);

        /// <summary>
        /// The boolean flags filter which fields are written. When xmlOut is given, output may go
        /// to the writer instead of the returned string.
        /// </summary>
        string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut);
        string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut);

        /// <summary>
        /// The value of the key fields, used to identify the object in keyed lists.
        /// </summary>
        object KeyValue { get; }

        IBizObj Reference { get; }

        IDecorator getFieldDecoration(string fieldName, string decoratorName);
    }
}
