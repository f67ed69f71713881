/*
 * A list view with filter and sort strings, lookup by an IComparable key and an ascending-sort
 * flag.
 */
using System;

namespace Swaf.BizObj
{
	public interface IKeyedBizObjList : IBizObjList
	{
		string Filter {get; set;}
		string Sort {get; set;}

		IBizObj this[IComparable sortBasedKey] {get;}
		IBizObj find(IComparable sortBasedKey, bool nearestMatchOk);

		bool canChangeSortFilter {get;}
		bool sortAscending {get; set;}
	}
}
