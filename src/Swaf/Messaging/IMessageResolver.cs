/*
 * Formats a base message string using name-addressable info.
 */
using Swaf.Container;

namespace Swaf.Messaging
{
	public interface IMessageResolver{
		string format(string baseMessage, INameAddressSupport info);
	}
}
