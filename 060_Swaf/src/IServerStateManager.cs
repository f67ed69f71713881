/*
 * A message channel in which processMessage handlers are registered for all messages or for one
 * type and unregistered by type. Messages are sent as a string, a byte array or an object.
 */
namespace Swaf
{
	public delegate void processMessage( string msgType, object msgData );

	/// <summary>
	/// Summary description for IServerStateManager.
	/// </summary>
	public interface IServerStateManager
	{
		void registerMessageHandler( processMessage handler );
		void registerMessageHandler(string msgType, processMessage handler);
		void unregisterMessageHandler(string msgType);
		void stop();
		void sendMessage( string msgType, string message );
		void sendMessage( string msgType, byte [] message );
		void sendMessage( string msgType, object anObject );
	}
}
