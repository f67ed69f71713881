/*
 * Contract for a messenger that holds active user messages, adds messages by id with replacements,
 * and clears them all.
 */
using System.Collections.Generic;
using Swaf.Container;

namespace Swaf.Gui
{
	public interface IMessanger {
		List<UserMessage> ActiveUserMessages{ get; }
		void add(string msgId, INameAddressSupport replacements);
		void addRange(List<UserMessage> msgs);
		void clearAll();
	}
}
