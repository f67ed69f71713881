/*
 * A named, cloneable set of resources with a populated flag and a business-object list view. It is
 * filled through a resource call, with optional extra info, or from an enumerable source.
 */
using System;
using System.Collections;
using Swaf.Call;
using Swaf.Container;
using Swaf.BizObj;

namespace Swaf.Security
{
	public interface IResourceSet : INameAddressSupport
	{
		INameAddressSupport resources { get;}
		ICall resourceCall { get;}
		string resourceCallXml { get;set;}
		bool isPopulated { get;}
		void populateResources();
		void populateResources(INameAddressSupport additionalInfo);
		String name{get;}
		IResourceSet clone();
		IResourceSet clone(bool deepClone);
		INameAddressSupport populateResourcesFromList(IEnumerable source);
		IBizObjList getBizObjList();
	}

}
