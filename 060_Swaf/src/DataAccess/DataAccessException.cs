/*
 * Data access exception hierarchy in which DataAccessException is the base and four subclasses
 * each build a fixed message from names or patterns. Callers catching DataAccessException
 * therefore see connection, request and formatting failures alike. Every constructor ends in a
 * BaseException constructor, so creation writes trace and log entries when enabled, and those
 * entries show the formatted message.
 */
using System;
using System.Runtime;

namespace Swaf.DataAccess
{
	[Serializable]
	public class DataAccessException : BaseException
	{
        public DataAccessException() : base() { }

		public DataAccessException(string msg) : base(msg) { }

		public DataAccessException(string msg, System.Exception innerException) : base(msg, innerException) { }

        public DataAccessException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}


	[Serializable]
	public class InvalidConnectionClassException : DataAccessException
	{
		public InvalidConnectionClassException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
		/// <summary>
		/// className and catalogName are only formatted into the text; for example, ("SqlConn",
		/// "main") gives "Invalid connection class (SqlConn) specified for Connection named main in
		/// Catalog".
		/// </summary>
		public InvalidConnectionClassException(string className, string catalogName) : base(String.Format("Invalid connection class ({0}) specified for Connection named {1} in Catalog", className, catalogName)) { }
	}

	[Serializable]
	public class InvalidConnectionInfoException : DataAccessException
	{
		public InvalidConnectionInfoException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
		/// <summary>
		/// The third argument becomes the inner exception. The connection info string is copied
		/// verbatim into the message, and so into any trace or log entry.
		/// </summary>
		public InvalidConnectionInfoException(string connectionInfo, string catalogName, Exception e) : 
			base(String.Format("Invalid connection info ({0}) specified for Connection named '{1}' in Catalog", connectionInfo, catalogName), e) {}
	}

		
	[Serializable]
	public class DataRequestException : DataAccessException
	{
		public DataRequestException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		public DataRequestException(string name) : base(String.Format("Failure while trying to execute data request named {0}", name)) {}

		public DataRequestException(string name, Exception innerException) : base(String.Format("Failure while trying to execute data request named {0}", name), innerException) {}

		/// <summary>
		/// Uses different wording from the two shorter overloads so the extra details fit; for
		/// example, name Orders and details timeout give "Failure executing data request named
		/// 'Orders' - Details include: timeout".
		/// </summary>
		public DataRequestException(string name, string detailedInfo, Exception innerException) : base(String.Format("Failure executing data request named '{0}' - Details include: {1}", name, detailedInfo), innerException) {}
	} 


	[Serializable]
	public class DataFormatException : DataAccessException
	{
		public DataFormatException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		public DataFormatException(string formatType, string formatPattern) : base(string.Format("Failure trying to format ({0}) data response with pattern '{1}'", formatType, formatPattern)) {}

		public DataFormatException(string formatType, string formatPattern, Exception e) : base(String.Format("Failure trying to format ({0}) data response with pattern '{1}'", formatType, formatPattern), e) {}

		/// <summary>
		/// Free-form overloads for format failures that have no type and pattern pair to report.
		/// </summary>
		public DataFormatException(string message) : base(message) {}

		public DataFormatException(string message, Exception e) : base(message, e) {}
	}

	[Serializable]
	public class DataResponseFormatException : DataAccessException
	{
		public DataResponseFormatException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		/// <summary>
		/// Covers building a formatter from a pattern, while DataFormatException covers applying
		/// one to a response.
		/// </summary>
		public DataResponseFormatException(string formatterPattern) : base(string.Format("Failure trying to create formatter from given formatter pattern '{0}'", formatterPattern)) {}

		public DataResponseFormatException(string formatterPattern, Exception e) : base(String.Format("Failure trying to create formatter from given formatter pattern '{0}'", formatterPattern), e) {}
	}
}
