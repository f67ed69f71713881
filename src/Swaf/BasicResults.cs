using System;
using System.Collections;
using Swaf.Resource;
using Swaf.Call;
using System.Xml;
using System.Text;

namespace Swaf
{
	/// <summary>
	/// The results of one or more rule invocations.
	/// 
	/// Applications can use this API to check if the complete or merged results of one
	/// or more rule invocations completed with or without an error.  For a single call,
	/// use the appropriate properties, and for multiple calls, use the array-based property
	/// accessors.
	/// </summary>
	public class BasicResults : MarshalByRefObject, IResults
	{
		#region Protected.Fields

		protected static string s_baseXmlFormat = "<RuleCallResults>{0}</RuleCallResults>";
		protected static string s_baseResultXmlFormat = "<CallResults>{0}</CallResults>";
		protected static string s_baseExceptionXmlFormat = "<Exception>{0}</Exception>";
		protected static int s_initialBuffSize = 512;

		protected IList m_calls;

		#endregion Protected.Fields

		#region Properties

		#region Properties.Public

		/// <summary>
		/// Return the first result back from a CallIRule
		/// </summary>
		public virtual object CallResults
		{
			get { return getCallResults(0); }
		}

		/// <summary>
		/// Return the first available exception info from a CallIRule
		/// </summary>
		public virtual Exception ExceptionInfo
		{
			get { return getExceptionInfo(0); }
		}

		#endregion Properties.Public

		#endregion Properties

		#region Methods

		#region Methods.Constructors

		/// <summary>
		/// Creates a BasicResults object
		/// </summary>
		public BasicResults()
		{
			m_calls = new ArrayList();
		}

		/// <summary>
		/// Creates a BasicResults object with an initial successfull result.
		/// </summary>
		/// <param name="callResults"></param>
		public BasicResults(Object callResults) : this(callResults, null)
		{
		}

		/// <summary>
		/// Create a BasicResults with an initial failed result
		/// </summary>
		/// <param name="e"></param>
		public BasicResults(Exception e) : this(null, e)
		{
		}

		/// <summary>
		/// Create a BasicResults with one result, either successfull or failed.
		/// </summary>
		/// <param name="callResults">the results of the rule upon successful completion (either a
		/// BizObj, BizObjCursor or other type (string, enum, etc.)</param>
		/// <param name="errInfo">the Exception that was thrown by the rule</param>
		public BasicResults(Object callResults, Exception errInfo) : this()
		{
			add(callResults, errInfo);
		}

		public static BasicResults createFromXml(XmlElement resultsXml)
		{
			BasicResults results = new BasicResults();
			XmlNodeList callResults = resultsXml.ChildNodes;

			for (int i = 0; i < callResults.Count; i++)
			{
				XmlElement xmlVerb = (XmlElement)callResults.Item(i);

				if (xmlVerb.Name.Equals("CallResult"))
				{
					results.add(Swaf.Serialization.deserialize(xmlVerb.GetAttribute("type"), xmlVerb.InnerText), null);
				}
				else if (xmlVerb.Name.Equals("Exception"))
				{
					results.add(null, new Exception(xmlVerb.InnerText));
				}
			}

			return results;
		}


		#endregion Methods.Constructors

		#region Methods.Public

		#region Methods.Mutators

		public virtual SingleCallAndResult add(Object callResults, Exception errInfo)
		{
			SingleCallAndResult s = new SingleCallAndResult(callResults, errInfo);
			m_calls.Add(s);
			return s;
		}

		public virtual SingleCallAndResult add(SingleCallAndResult c)
		{
			m_calls.Add(c);
			return c;
		}

		public virtual SingleCallAndResult add(ICall call)
		{
			SingleCallAndResult s = new SingleCallAndResult(call);
			m_calls.Add(s);
			return s;
		}

		public SingleCallAndResult this[int index]
		{
			get { return (SingleCallAndResult)m_calls[index]; }
		}

		public virtual Object getCallResults(int pos)
		{
			if (m_calls.Count > pos)
				return this[pos].CallResults;

			return null;
		}

		public virtual Exception getExceptionInfo(int pos)
		{
			if (m_calls.Count > pos)
				return this[pos].ExceptionInfo;

			return null;
		}

		/// <summary>
		/// Return a well-formed XML string representing the available
		/// results and exceptions. 
		/// </summary>
		/// <returns>XML string in the following form (only formatted for
		/// consistency-- actual result is one long string).
		/// 
		/// <RuleCallResults>
		/// 	<CallResult type='{typeName}'> {xml} </CallResult> *
		///     <Exception> {Exception.ToString()} </Exception> *
		/// </RuleCallResults> 
		/// </returns>
		public string getXml()
		{
			IResourceManager resMgr = Swaf.Application.currentApp.resMgr;

			StringBuilder buff = new StringBuilder(s_initialBuffSize);
			buff.Append("<RuleCallResults>\n");

			foreach (SingleCallAndResult call in m_calls)
			{
				if (call.CallResults != null)
				{
					Swaf.Serialization.SerializationInfo info = Swaf.Serialization.serialize(call.CallResults);
					buff.Append("<CallResult type='").Append(info.TypeName).Append("'>");
					buff.Append(resMgr.fixupForXml(info.SerialObject));
					buff.Append("</CallResult>\n");
				}
				else if (call.ExceptionInfo != null)
				{
					buff.Append("<Exception>\n").Append(resMgr.fixupForXml(call.ExceptionInfo.ToString())).Append("</Exception>\n");
				}
			}

			buff.Append("</RuleCallResults>\n");

			return buff.ToString();
		}

		#endregion Methods.Mutators

		#region Methods.Accessors

		/// <summary>
		/// Returns the number of results available.
		/// </summary>
		/// <returns></returns>
		public virtual int numberOfResults
		{
			get { return m_calls.Count; }
		}

		#endregion Methods.Accessors

		#endregion Methods.Public

		#endregion Methods
	} // End of BasicResults
}
