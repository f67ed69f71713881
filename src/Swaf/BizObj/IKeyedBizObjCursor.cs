using System;


namespace Swaf.BizObj
{
    /// <summary>
    /// cursor object for a keyed list - which is on its own relative to its cursor.
    /// </summary>
    public interface IKeyedBizObjCursor : IBizObjCursor
    {
        // new stuff only for keyed collections
        void moveTo(IComparable key, bool nearestMatchOk);
        /// <summary>
        /// Searches only forward from the current position.
        /// </summary>
        void seekForwardTo(IComparable key, bool nearestMatchOk);
        /// <summary>
        /// Searches only backward from the current position.
        /// </summary>
        void seekBackwardTo(IComparable key, bool nearestMatchOk);
    }
}
