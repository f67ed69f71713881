namespace Swaf
{
    /// <summary>
    /// The method signature of a message handler.
    /// </summary>
    public delegate void processMessage(string msgType, object msgData);

    /// <summary>
    /// Interface to be used for server standing up facilities. When using Swaf through well defined interfaces
    /// (like the server startup classes setup for remote calls) your starting point will be an instance of an object that implements 
    /// this interface. 
    /// </summary>
    public interface IServerStateManager
    {
        /// <summary>
        /// Register a message handler that can be the default processor for all types of messages needing to be sent.
        /// This is the default method, so 'fall through' messages will be handled by it by default.
        /// </summary>
        /// <param name="handler">The method that will handle the messages (processMessage delegate type)</param>
        void registerMessageHandler(processMessage handler);

        /// <summary>
        /// Register a message handler that will handle a 'specific' type of message.  If the handler is registered
        /// for a message type and the message comes in with a matching type the handler will be called instead of default handlers that have already
        /// registered.
        /// </summary>
        /// <param name="msgType">The type of message to register for.</param>
        /// <param name="handler">The method that will handle the messages (processMessage delegate type)</param>
        void registerMessageHandler(string msgType, processMessage handler);

        /// <summary>
        /// Remove the message handler for a given message type.  This should just unregister and not affect the default message
        /// handler.
        /// </summary>
        /// <param name="msgType">The message type to unregister for</param>
        void unregisterMessageHandler(string msgType);

        /// <summary>
        /// Shut everything down (actually just a convenient call to make since .shutdown() can also be used).
        /// </summary>
        void stop();

        /// <summary>
        /// Send a message of a given message type, and the message is text.
        /// </summary>
        /// <param name="msgType">The message type</param>
        /// <param name="message">The message</param>
        void sendMessage(string msgType, string message);

        /// <summary>
        /// Send a message of a given message type, and the message is binary data.
        /// </summary>
        /// <param name="msgType">The message type</param>
        /// <param name="message">The message</param>
        void sendMessage(string msgType, byte[] message);

        /// <summary>
        /// Send a message of a given message type, and the message is an object.
        /// </summary>
        /// <param name="msgType">The message type</param>
        /// <param name="anObject">The message</param>
        void sendMessage(string msgType, object anObject);
    }
}
