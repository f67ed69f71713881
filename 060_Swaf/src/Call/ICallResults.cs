using System;
using Swaf.Call;

namespace Swaf.Call
{
	/// <summary>
	/// Summary description for ICallResults.
	/// </summary>
	public interface ICallResults : IResults
	{
		/// <summary>
		/// Results holder that also keeps the call that produced it.
		/// </summary>
		ICall CallInfo {get;}
		/// <summary>
		/// Set by the executor once, with the result or the exception.
		/// </summary>
		void setResults( object callResults, Exception err);
	}
}
