using System.Collections.Generic;
using Swaf.Container;

namespace Swaf.Gui
{
    /// <summary>
    /// For sending a purpley message to a widget's chrome.
    /// </summary>
    public interface IMessanger
    {
        /// <summary>
        /// Messages currently being shown.
        /// </summary>
        List<UserMessage> ActiveUserMessages { get; }

        /// <summary>
        /// Adds a message by id, filling in its placeholders from replacements.
        /// </summary>
        void add( string msgId, INameAddressSupport replacements = null );
        /// <summary>
        /// Adds several messages.
        /// </summary>
        void addRange( List<UserMessage> msgs);

        /// <summary>
        /// Removes all messages.
        /// </summary>
        void clearAll();
    }
}
