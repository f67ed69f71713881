/*
 * Extends the cursor with moves and seeks to an IComparable key, each with a flag that allows a
 * nearest match.
 */
using System;

namespace Swaf.BizObj
{
	/// <summary>
	/// Summary description for IKeyedBizObjCursor.
	/// </summary>
	public interface IKeyedBizObjCursor : IBizObjCursor
	{
		void moveTo(IComparable key, bool nearestMatchOk);
		void seekForwardTo(IComparable key, bool nearestMatchOk);
		void seekBackwardTo(IComparable key, bool nearestMatchOk);
	}
}
