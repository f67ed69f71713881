/*
 * A message carries a body, destination, queue manager, correlation id and connection info. It
 * also has a reply flag, a list of properties, raw named properties, and settable text and source.
 */
using System.Collections;

namespace Swaf.Messaging
{
	public interface IMessage 
	{
		string ToString();
		bool HasReply();
		object GetMessage();
		string GetDestination();
		string GetQueueManager();
		IMessagingConnectionInfo GetConnectionInfo();
		object GetCorrelationID();
		string EncryptedInfo();
	
		IList MessageProperties {get; set;}
		object getRawProperty(string propertyName);
		void setRawProperty(string propertyName, object val);

		string MessageText{get;set;}
		string MessageSource{get;set;}
		string RawMessageText{get;}

	}
}
