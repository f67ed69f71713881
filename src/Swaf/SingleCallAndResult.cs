/*
 * Holds the outcome of one call, either a result object or an exception, and exposes it as a
 * one-item results set. getXml renders it as XML through the current application's resource
 * manager.
 */
using System;
using System.Text;
using Swaf.Resource;
using Swaf.Security;
using Swaf.BizObj;

namespace Swaf
{
	public class SingleCallAndResult : MarshalByRefObject, Call.ICallResults, IResults
	{
		protected Call.ICall m_call = null;
		protected object m_callResults = null;
		protected Exception m_callException = null;
		
		protected static string s_baseXmlFormat = "<RuleCallResults>{0}</RuleCallResults>";
		protected static string s_baseResultXmlFormat = "<CallResults>{0}</CallResults>";
		protected static string s_baseExceptionXmlFormat = "<Exception>{0}</Exception>";
		
		protected static int s_initialBuffSize = 512;
		
		public SingleCallAndResult(Call.ICall call)
		{
			m_call = call;
		}
		
		/// <summary>
		/// Builds a holder with an outcome but no call; call info can be attached later with
		/// setCallInfo.
		/// </summary>
		public SingleCallAndResult(object callResults, Exception err)
		{
			setResults(callResults, err);
		}	

		public void setResults(object callResults, Exception err)
		{
			m_callResults = callResults;
			m_callException = err;
		}
			
		public void setCallInfo(Call.ICall call)
		{
			m_call = call;
		}
					
		public Call.ICall CallInfo {get {return m_call;}}

		/// <summary>Results of the rule</summary>
		public object CallResults {get {return m_callResults;}}
		
		/// <summary>Exception resulting from invokation of the rule</summary>
		public Exception ExceptionInfo {get {return m_callException ;}}	

		/// <summary>
		/// A fixed count of 1 keeps this usable wherever a multi-call results set is expected.
		/// </summary>
		public int numberOfResults{get {return 1;}}

	    /// <summary>
	    /// The index is ignored, so every index returns the single result or exception.
	    /// </summary>
	    public object getCallResults(int index) {return m_callResults;}
		public Exception getExceptionInfo(int index)  {return m_callException;}
			
		/// <summary>
		/// Obtain the results of the calls expressed as an XML document. 
		/// This provides a "canned" way of returning the call results
		/// in Remoting scenarios.
		/// </summary> 
		public string getXml()
		{
			IResourceManager resMgr = Application.currentApp.resMgr;
			StringBuilder buff = new StringBuilder(s_initialBuffSize);
			buff.Append("<RuleCallResults>\n");			
			
			// A non-null result takes precedence, so an exception set alongside it is not written.
			// With neither, only the empty RuleCallResults element is produced.
			if (CallResults != null)
			{
				// The serialized type name goes in the type attribute, and the serialized text
				// passes through fixupForXml before it is embedded.
				Serialization.SerializationInfo serInfo = Serialization.serialize(CallResults);
				buff.Append("<CallResult type='").Append(serInfo.TypeName).Append("'>");
				buff.Append(resMgr.fixupForXml(serInfo.SerialObject));
				buff.Append("</CallResult>\n");
			}
			else if (ExceptionInfo != null)
			{
				buff.Append("<Exception>\n").Append(resMgr.fixupForXml(ExceptionInfo.ToString())).Append("</Exception>\n");

			}
			
			buff.Append("</RuleCallResults>\n");
			
			return buff.ToString();
		}
	}
}
