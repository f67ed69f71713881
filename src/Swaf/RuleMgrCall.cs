using System;
using System.Security;
using System.Security.Permissions;
using System.Xml;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;

namespace Swaf
{
	namespace Call
	{
		/// <summary>Call a Rule as defined in the Rule parameters
		/// and call it with the given parameters
		/// </summary>
		public class RuleMgrCall : BaseCall
		{
			/// <summary>Create a RuleMgrCall from a BizObj containing the definition
			/// of the rule
			/// </summary>
			public RuleMgrCall(string id, XmlElement initInfo) : base(id, initInfo) {}
			/// <summary>Create a RuleMgrCall from a BizObj containing the definition
			/// of the rule
			/// </summary>
			public RuleMgrCall(IBizObj ruleDef) : base(ruleDef) {}
			/// <summary>Create a RuleMgrCall based on a rule by name, with the provided parameters.
			/// </summary>
			/// <param name="id">the ID of this call, for future reference</param> 
			/// <param name="ruleName">the full name of the rule to call, including namespace</param> 
			/// <param name="p">the parameters to the rule</param> 
			public RuleMgrCall(string id, string ruleName, params object[] p) : base(id)
			{
				m_methodName = ruleName;
				m_baseParams = p;
			}
			
			/// <summary>This method causes the rule to be executed with the optional parameters</summary>
			/// <param name="p">A var arg list of parameters</param>
			public override object call(params object[] p)
			{
				IApplication currentApp = Application.currentApp;
				// A leading IApplication selects which application's rule manager runs the rule
				// instead of the current one.
				if (p.Length > 0 && p[0] is IApplication) { currentApp = (IApplication)p[0]; }
				try 
				{
					IResults rslts = currentApp.ruleMgr.execute(m_methodName, calcCallParams(p));
					// A failure reported in the results is thrown, then wrapped again by the catch
					// below. Callers therefore see the rule-name message with this CallException
					// as its cause.
					if (rslts.ExceptionInfo == null) return rslts.CallResults;
					else throw new CallException("Rule call failed", rslts.ExceptionInfo);
				}
				catch (Exception err)
				{
					throw new CallException(String.Format("Unable to make call to rule '{0}'", m_methodName),
						err);
				}
			}
		}
	}
}
