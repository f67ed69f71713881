/*
 * Queue-manager publisher: initialize by manager and connection name, create messages, publish
 * them to destinations, then close.
 */
namespace Swaf.Messaging
{
	public interface IMessagePublisher{
		object createMessage(string msgBody);
		void initialize(string queueMangerName, string connectionName);
		void publishMessage(object objMessage, string destination);
		void closeQueueManager();
	}
}
