using System;

namespace Swaf.Messaging
{
	/// <summary>
	/// Settings for one messaging connection; cloneable so a copy can be changed without touching
	/// the defined one.
	/// </summary>
	public interface IMessagingConnectionInfo : ICloneable
	{
		string UniqueId{get;}
		bool ReadToEnd{get;set;}
		bool OutputOnly{get;set;}		
		/// <summary>
		/// Delay before a listener starts.
		/// </summary>
		int ListenerStartDelay{get;set;}
		string DestinationQueueName{get;set;}
		/// <summary>
		/// Kept as a string; its format is set by the scheduler that reads it.
		/// </summary>
		string ScheduleInterval{get;set;}
		// The maximum threads to have running while waiting on a blocking
		// receive...
		int MaxThreads{get;set;}
		//The minimum background threads to maintain even if there are
		// not any connections open
		int MinThreads{get;set;}
		//How long to attempt to receive messages from the source
		// before moving on.  In effect, if you have a lot of messages
		// waiting, this is the max amount of time you are willing
		// to process the messages for before re-evaluating your
		// state.
		int MaxReadMilliseconds{get;set;}
		// The number of messages to process at one time before
		// we re-evaluate state.
		int MaxReadCount{get;set;}
		// for automatically killing connections...The length of time since the
		// last request before we will kill the connection.
		int MaxIdleMilliseconds{get;set;}
		string QueueName{get;set;}
		string Type{get;set;}
		string HandlerName{get;set;}
		string HandlerMethod{get;set;}
		string HostName{get;set;}
		string Channel{get;set;}
		int Port{get;set;}
		string QueueManager{get;set;}
		/// <summary>
		/// MaxDepth is the queue limit and Depth the current count.
		/// </summary>
		int MaxDepth{get;set;}
		int Depth{get;set;}
		bool Create{get;set;}
		bool ClusterQueue{get;set;}
		string PublisherName{get;set;}
		string SubscriberName{get;set;}
		bool Open{get;set;}
		bool Persistent{get; set;}
		string Message{get;set;}
		string CorrelationID {get;set;}
		string RetryQueueName{get;set;}
		/// <summary>
		/// With RetryInterval, controls how often a failed message is retried before it is given
		/// up.
		/// </summary>
		int RetryCountBeforeAbort{get;set;}
		int RetryInterval{get;set;}
		string MessagingSystemId { get;set;}
		string Xml{ get;}
		/// <summary>
		/// Builds a connection from these settings.
		/// </summary>
		IMessagingConnection createConnection();
	}
}
