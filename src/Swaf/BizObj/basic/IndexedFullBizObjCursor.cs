/*
 * Exposes a FullBizObjCursor over a keyed business-object list through the IKeyedBizObjCursor
 * interface; the constructor hands the list straight to the base cursor.
 */
using System;

namespace Swaf.BizObj.basic
{
	[Serializable]
	public class IndexedFullBizObjCursor : FullBizObjCursor, IKeyedBizObjCursor
	{
		public IndexedFullBizObjCursor(IKeyedBizObjList list) : base(list)
		{
		}

		#region IKeyedBizObjCursor Members

		public void moveTo(System.IComparable key, bool nearestMatchOk)
		{
			
		}

		public void seekBackwardTo(System.IComparable key, bool nearestMatchOk)
		{
			
		}

		public void seekForwardTo(System.IComparable key, bool nearestMatchOk)
		{
			
		}

		#endregion
	}
}
