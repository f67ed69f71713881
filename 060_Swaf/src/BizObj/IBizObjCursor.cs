/*
 * Defines a cursor that steps through an IBizObjList by position, exposing the current element,
 * its index and eof/bof bounds.
 */
using System;

namespace Swaf.BizObj
{
	public interface IBizObjCursor : ICloneable
	{
		void moveFirst();
		void moveNext();
		void movePrevious();
		void moveLast();
		void moveTo(int pos);

		bool eof { get; }
		bool bof { get; }

		int numElements { get; }

		IBizObjList Source { get; }
		IBizObj currentElement { get; }
		int currentPosition { get; }
	}
}
