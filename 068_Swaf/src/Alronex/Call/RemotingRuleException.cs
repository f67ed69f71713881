using System;
using System.Runtime.Serialization;

using Alronex.BizRule;

namespace Alronex.Call
{
	/// <summary>
	/// Represents an exception which occurs during a remote rule call
	/// It is a specialization of BaseException
	/// </summary>
    [Serializable]
	public class RemotingRuleException : BaseException
	{
      public RemotingRuleException() : base()
      {        
      }

      public RemotingRuleException(string message) : base(message)
      {        
      }

      public RemotingRuleException(string message, Exception innerException) : base(message, innerException)
      {        
      }

      /// <summary>
      /// Needed so the exception can be rebuilt after crossing a serialization boundary.
      /// </summary>
      public RemotingRuleException(SerializationInfo info, StreamingContext context) :
        base(info, context)
      {        
      }
	
	}

}
