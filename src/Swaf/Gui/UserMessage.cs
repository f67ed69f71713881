using System;

using Swaf.Call;
using Swaf.Container;

namespace Swaf.Gui
{
    ///<summary>UserMessage class encapsulates the desired information needed to build 
    ///a message. It is serializable.  
    ///The main purpose is so the UserMessage can be put into an array of messages 
    ///and serialized.
    ///Currently macros contained within the client replacements are not expanded</summary>
	[Serializable]
	public class UserMessage
	{
        public string ArticleId;
        /// <summary>
        /// Serializing a UserMessage also serializes this object, so it must itself be
        /// serializable.
        /// </summary>
        public INameAddressSupport ReplacementMacros;

        public UserMessage(string articleId, INameAddressSupport replacements)
		{
            ArticleId = articleId;
            ReplacementMacros = replacements; 
		}
	}
}
