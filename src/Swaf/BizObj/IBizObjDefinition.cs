using System;
using System.Collections;
using System.Collections.Generic;

namespace Swaf.BizObj
{
    /// <summary>
    /// Defines the different biz obj structures supported.
    /// </summary>
    public interface IBizObjDefinition
    {
        /// <summary>
        /// Describes the fields and key fields of one business object type.
        /// </summary>
        string Name { get; }
        IBizObjDefinition Parent { get; }
        IList KeyFields { get; }
        string KeyFieldNames { get; }
        IDictionary Fields { get; }
        IList FieldList { get; }
        IList OrderedFields { get; }

        IBizObjField getField(string name, bool caseSensitive);

        // can convert a string value (retrieved from a key cursor) to the underlying key (in many cases IComparable) type using the FactoryType
        IComparable convertValueToKeyType(string val);

        /// <summary>
        /// True when this type is, or derives from, the given type through Parent.
        /// </summary>
        bool isKindOf(string bizObjType);
    }
}
