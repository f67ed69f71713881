/*
 * A security role exposing only its name.
 */
using System;
using Swaf.Container;

namespace Swaf.Security
{
	public interface IRole
	{
		String name{get;}
	}
}
