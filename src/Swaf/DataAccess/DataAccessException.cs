/*
 * Base exception for data access errors. It adds no members; its four constructors pass through to
 * BaseException, including the serialization constructor used to rebuild it after serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.DataAccess
	{
	/// <summary>
	/// Summary description for DataAccessException.
	/// </summary>
	[Serializable]
	public class DataAccessException : BaseException
		{
	  public DataAccessException() : base()
		{}
	  public DataAccessException(string msg) : base(msg)
		{}
	  public DataAccessException(string msg, Exception innerException) : base(msg, innerException)
		{}
	  public DataAccessException(SerializationInfo info, StreamingContext context) : base(info, context)
		{}
	
	  }
	}
