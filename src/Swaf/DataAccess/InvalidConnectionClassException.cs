using System;
using System.Runtime.Serialization;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Exception raised when invalid connection class is specified in a data connection catalog.
	/// </summary>
	[Serializable]
	public class InvalidConnectionClassException : DataAccessException 
	{
		public InvalidConnectionClassException(SerializationInfo info, StreamingContext context) : base ( info, context ) { }

		/// <summary>
		/// The message names both the class and the catalog connection so the bad entry can be
		/// located.
		/// </summary>
		public InvalidConnectionClassException(string className, string catalogName) : 
			base ( string.Format("Invalid connection class ({0}) specified for Connection named {1} in Catalog", className, catalogName)) { }
	}

	/// <summary>
	/// Exception raised when an invalid connection info is specified in a data connection catalog.
	/// </summary>
	[Serializable]
	public class InvalidConnectionInfoException : DataAccessException 
	{
		public InvalidConnectionInfoException(SerializationInfo info, StreamingContext context) : base ( info, context ) { }

		/// <summary>
		/// The inner exception keeps the original parse or load failure behind the rejected
		/// connection info.
		/// </summary>
		public InvalidConnectionInfoException(string  connectionInfo, string catalogName, Exception e) : 
		base ( string.Format("Invalid connection info ({0}) specified for Connection named '{1}' in Catalog", connectionInfo, catalogName),e) { }
	}

	/// <summary>
	/// Exception raised when data request fails in execution or formatting of response.
	/// </summary>
	[Serializable]
	public class DataRequestException : DataAccessException 
	{

		public DataRequestException(SerializationInfo info, StreamingContext context) : base ( info, context ) { }

		/// <summary>
		/// The request name is placed in the message; the overload taking detailedInfo quotes the
		/// name and appends the details.
		/// </summary>
		public DataRequestException(string name) : 
			base ( string.Format("Failure while trying to execute data request named {0}", name)) { }

		public DataRequestException(string name, Exception innerException) :
			base ( string.Format("Failure while trying to execute data request named {0}", name),innerException) { }

		public DataRequestException(string name, string detailedInfo, Exception innerException) :
			base ( string.Format("Failure executing data request named '{0}' - Details include: {1}", name, detailedInfo),innerException) { }
	}

	/// <summary>
	/// General exception for trying to format a data response.
	/// </summary>
	[Serializable]
	public class DataFormatException : DataAccessException
	{
		public DataFormatException(SerializationInfo info, StreamingContext context) : base(info, context) { }

		/// <summary>
		/// Indicates error using the specified formatter. 
		/// </summary>
		/// <param name="formatType">CSV, XML, DataTable, DataRowView</param>
		/// <param name="formatPattern"> The data pattern used for formatting the data response</param>
		public DataFormatException(string formatType, string formatPattern) : 
			 base ( string.Format("Failure trying to format ({0}) data response with pattern '{1}'", formatType, formatPattern)) { }

		public DataFormatException(string formatType, string formatPattern, Exception e) : 
			base ( string.Format("Failure trying to format ({0}) data response with pattern '{1}'", formatType, formatPattern), e) { }

		/// <summary>
		/// Free-form message for failures that do not fit the type and pattern form.
		/// </summary>
		public DataFormatException(string message) : base(message) { }

		public DataFormatException(string message, Exception e) : base(message, e) { }
	}

	/// <summary>
	/// Exception indicating invalid formatter pattern specified for data request
	/// </summary>
	[Serializable]
	public class DataResponseFormatException : DataAccessException 
	{
		/// <summary>
		/// Raised when the pattern itself cannot yield a formatter, as opposed to a failure while
		/// formatting a response.
		/// </summary>
		public DataResponseFormatException(SerializationInfo info, StreamingContext context) : base ( info, context ) { }

		public DataResponseFormatException(string formatterPattern) : 
			base ( string.Format("Failure trying to create formatter from given formatter pattern '{0}'", formatterPattern)) { }

		public DataResponseFormatException(string formatterPattern, Exception e) : 
			base ( string.Format("Failure trying to create formatter from given formatter pattern '{0}'", formatterPattern), e) { }
	}
}
