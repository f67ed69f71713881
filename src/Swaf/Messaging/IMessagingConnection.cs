/*
 * A connection described by its Config info. It sends strings, optionally with properties and an
 * encryption name, and receives with an optional timeout. It also counts, clears and enumerates
 * messages in both forward and reverse order.
 */
using System.Collections;

namespace Swaf.Messaging
{
	public interface IMessagingConnection 
	{
		IMessagingConnectionInfo Config{get;}
		bool send(string message);
		bool send(string message, IDictionary msgProperties);
		bool send(string message, string encryptName);
		bool send(string message, IDictionary msgProperties, string encryptName);
		
		IMessage receive();
		IMessage receive(int timeoutInMS);

		long MessageCount{get;}
		void clearAll();
		IEnumerable Messages { get; }
		IEnumerable ReverseMessages { get; }
	}
}
