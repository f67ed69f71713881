/*
 * Exception type for remoting rule calls. Each constructor forwards to BaseException, and the
 * SerializationInfo one lets the Serializable type be rebuilt after serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.Call
{
	/// <summary>
	/// Summary description for RemotingRuleException.
	/// </summary>
	[Serializable]
	public class RemotingRuleException : BaseException
	{
		public RemotingRuleException() : base()
		{
		}
		public RemotingRuleException( string message ) : base( message )
		{
		}
		public RemotingRuleException( string message, Exception innerException ) : base( message, innerException )
		{
		}
		public RemotingRuleException( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
		}
	}
}
