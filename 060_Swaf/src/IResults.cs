using System;

namespace Swaf
{
	/// <summary>
	/// Summary description for IResults.
	/// </summary>
	public interface IResults
	{
		/// <summary>
		/// CallResults and ExceptionInfo give a single result; the indexed getters are for calls
		/// that produced several results.
		/// </summary>
		object CallResults {get;}
		object getCallResults(int index);
		Exception ExceptionInfo { get; }
		Exception getExceptionInfo(int index);
		int numberOfResults { get; }
		/// <summary>
		/// Returns the results as an XML string.
		/// </summary>
		string getXml();		
	}
}
