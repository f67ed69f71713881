/*
 * A named, name-addressable security resource with its effective privilege, sub-resources,
 * business object, and clone.
 */
using System;
using Swaf.Container;

namespace Swaf.Security
{
	public interface IResource: INameAddressSupport
	{
		Privileges effectivePrivilege {get;}
		String name{get;}
		IResource clone();
		INameAddressSupport resources{get;}
		BizObj.IBizObj bizObj{get;}
	}
}
