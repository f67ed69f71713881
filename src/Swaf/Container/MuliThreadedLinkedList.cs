/*
 * Subclasses LinkedList without adding members, and its only constructor defers to the base.
 */
using System.Collections.Generic;

using Swaf;
using Swaf.Container;


namespace Swaf.Container
{
	public class MuliThreadedLinkedList : LinkedList
	{
		public MuliThreadedLinkedList() : base()
		{
		}
	}
}
