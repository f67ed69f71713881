/*
 * Extends the in-memory list cursor to a keyed bizobj list, adding key-based moveTo and seek
 * methods alongside inherited positional navigation.
 */
using System;

namespace Swaf.BizObj.basic
{
    /// <summary>
    /// Implements IBizObjCursor by walking an in-memory bizobj list.
    /// </summary>
    [Serializable]
    public class IndexedFullBizObjCursor : FullBizObjCursor, IKeyedBizObjCursor
    {
        /// <summary>
        /// The keyed list becomes the base cursor's source, so positional moves and eof/bof checks
        /// act on it.
        /// </summary>
        public IndexedFullBizObjCursor(IKeyedBizObjList list) : base(list)
        {
        }
        public void moveTo(IComparable key, bool nearestMatchOk)
        {
        }
        public void seekBackwardTo(IComparable key, bool nearestMatchOk)
        {
        }
        public void seekForwardTo(IComparable key, bool nearestMatchOk)
        {
        }
    }
}
