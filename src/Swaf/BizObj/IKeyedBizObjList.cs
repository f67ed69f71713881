using System;
using Swaf.Container;

namespace Swaf.BizObj
{
    /// <summary>
    /// Defines a keyed list of BizObj's as a child interface of its parent.
    /// </summary>
    public interface IKeyedBizObjList : IBizObjList
    {
        /// <summary>
        /// Changing Filter or Sort is meaningful only when canChangeSortFilter is true.
        /// </summary>
        string Filter { get; set; }
        string Sort { get; set; }
        // returns IBizObj[i] where key matches the sort
        IBizObj this[IComparable sortBasedKey] { get; }
        /// <summary>
        /// With nearestMatchOk, a key with no exact match returns the closest entry.
        /// </summary>
        IBizObj find(System.IComparable sortBasedKey, bool nearestMatchOk);
        bool canChangeSortFilter { get; }
        bool sortAscending { get; set; }
    }
}
