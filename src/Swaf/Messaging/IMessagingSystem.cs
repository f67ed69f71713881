/*
 * Central messaging facade that keeps named connection definitions and sends, receives and replies
 * over them. Overloads pick the target by a stored connection key, by destination and connection
 * names, or by a direct IMessagingConnectionInfo. Transactions are begun, committed or rolled back
 * per connection info.
 */
using System.Collections;
using Swaf.Container;

namespace Swaf.Messaging
{
	public interface IMessagingSystem 
	{

		/// <summary>
		/// Definitions are stored under a string key. getConnectionInfo and removeConnectionInfo
		/// look them up by that same key.
		/// </summary>
		void defineConnection(string key, IMessagingConnectionInfo connectionInfo);
		IMessagingConnectionInfo getConnectionInfo(string key);
		IMessagingConnectionInfo removeConnectionInfo(string key);
		IDictionary ConnectionDefinitions{get;}

		void send(string msgBody, IDictionary messageProperties, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info);
		void send(string msgBody, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info);
		void send(string msgBody, string encrypt, IMessagingConnectionInfo connectionInfo);
		void send(string msgBody, string encrypt, IMessagingConnectionInfo connectionInfo, IDictionary messageProperties);
		void send(IMessage msg, IMessagingConnectionInfo connectionInfo);
		/// <summary>
		/// Unlike the other send overloads, these two take a reply destination and queue manager
		/// and return a string.
		/// </summary>
		string send(string msgBody, IDictionary messageProperties, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info, string replyDestination, string replyQueueManager);
		string send(string msgBody, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info, string replyDestination, string replyQueueManager);
		void send(string connectionKey, string msgBody, string encrypt, IDictionary messageProperties);

		IMessage receive(string source, string connectionName);
		IMessage receive(string source, string connectionName, int timeoutInMS);
		IMessage receive(IMessagingConnectionInfo connectionInfo, int timeoutInMS);
		IMessage receive(string connectionKey, int timeoutInMS);

		void reply(string msgBody, string destination, IMessage originalMessage);
		/// <summary>
		/// beginTrans, rollback and commit each take the connection info rather than a key.
		/// </summary>
		void beginTrans(IMessagingConnectionInfo connection);
		void rollback(IMessagingConnectionInfo connection);
		void commit(IMessagingConnectionInfo connection);
	}
}
