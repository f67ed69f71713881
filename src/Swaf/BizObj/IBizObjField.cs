using System.Collections;

namespace Swaf.BizObj
{
    /// <summary>
    /// Defines the classification of this field.
    /// </summary>
    public enum BizFieldType
    {
        /// <summary>
        /// Class type is a NetClass.
        /// </summary>
        NetClass,
        /// <summary>
        /// Class type is a BizObj.
        /// </summary>
        BizObj,		// contains more data items to read and its processed by the object.
        /// <summary>
        /// Class type is a BizObjList.
        /// </summary>
        BizObjList,	// implements a keyed look up technique with Key being a Name/Value or Name/PrimaryKey or just Name.

        // This type is a call in the current context.  A call to the back end to do some work.  The call needs an object that can opperate.
        // Can also be a one-to-many group where the return is a list of some type and ties to a name value collection
        Method,
    }

    /// <summary>
    /// Access information for the biz obj field specfication.
    /// </summary>
    public interface IBizObjField
    {
        /// <summary>
        /// Describes a single field within an IBizObjDefinition.
        /// </summary>
        string Name { get; }
        IBizObjDefinition Parent { get; }
        BizFieldType BizType { get; }
        string FactoryType { get; }
        object SampleValue { get; }
        object DecoratedSampleValue { get; }
        /// <summary>
        /// The position of the field within its owning business object.
        /// </summary>
        int BizObjIndex { get; }
        /// <summary>
        /// True when the field comes from a parent definition.
        /// </summary>
        bool InheritedField { get; }

        string getBizObjType();
        bool doesUseFullXmlElement();
        IDictionary Decorators { get; }
    }
}
