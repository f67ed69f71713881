using Swaf.Container;

namespace Swaf.Container
{
    /// <summary>
    /// A container node whose contents can expire.
    /// </summary>
    public interface IExpireNode
    {
        ///<summary>
        ///Clears the container and deletes its contents.
        ///</summary>
        void clear();

        /// <summary>
        /// Purges the node of any expired elements.
        /// </summary>
        void check();

        /// <summary>Gets/Sets the element which holds this expire node.</summary>
        INameAddressSupport container { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is expired.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is expired; otherwise, <c>false</c>.
        /// </value>
        bool isExpired { get; }
    }
}
