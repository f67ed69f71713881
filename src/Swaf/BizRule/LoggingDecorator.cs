/*
 * Logs each business rule call after it runs: the rule name, its input parameters with type and
 * value, and its result or exception. These are written as a map at a configured log level. The
 * constructor's value turns logging on or off. The level and an exceptions-only switch are read
 * from the running rule's decorator values on the first preRuleExecution. postRuleExecution
 * catches any failure while formatting and logs that instead. Instances pass through unchanged.
 */
using System;
using System.Xml;
using System.Text;


using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Call;
using Swaf.Logging;
using Swaf.Security;
using Swaf.Container;
using Swaf.Config;
using Swaf.DataAccess;

namespace Swaf.BizRule
{
	public class LoggingDecorator : IRuleDecorator
	{
		protected internal bool m_exceptionsOnly = false;
		protected internal string m_name = "log";
		protected internal bool m_enabled = true;
		/// <summary>
		/// -99999 marks the optional attributes as not yet read; preRuleExecution checks for it.
		/// </summary>
		protected internal int m_level = -99999;
		
		public LoggingDecorator(string name, string val, object extraInfo)
		{
			m_name = name;
			try
			{
				// Boolean.Parse accepts only "true" or "false", ignoring case and surrounding
				// whitespace. Null or any other text becomes a BadConfigException.
				m_enabled = Boolean.Parse (val);
			}
			catch (Exception)
			{
				throw new BadConfigException("Invalid log attribute value on business rule definition");
			}
		}
		
		protected void initOptionalAttributes(IRunningRule info)
		{
			// Without a logLevel value, the application log's default level is used. If either
			// Parse throws here, m_level is set only if the first parse succeeded, and only then
			// does the next call skip this.
			m_level = Int32.Parse(info.decoratorValue("logLevel", Application.currentApp.Log.DefaultLevel.ToString()));
			m_exceptionsOnly = Boolean.Parse (info.decoratorValue("logExceptionsOnly", "false"));
		}
		
		
		/// <summary>
		/// Always lets the rule run; this hook only triggers the one-time attribute read.
		/// </summary>
		public bool preRuleExecution (IRunningRule info) 
        {
			if (m_level == -99999) { initOptionalAttributes(info); }
			return true;
		}
		
		public void postRuleExecution (IRunningRule info, ref object ruleReturn, ref Exception ruleException)
        {
			object parm = null, inputParam = info.inputParams;
			// A disabled decorator logs nothing; with logExceptionsOnly set, only calls that threw
			// are logged.
			if ( m_enabled == false || (m_exceptionsOnly && ruleException == null)) { return; }
			Type parmType;
			
			StringBuilder parmVals = new StringBuilder();
			FlexiMap map = new FlexiMap();
			
			string nl = Environment.NewLine;
			string parmValue = "";
			try
			{
				map.put ("ruleName", info.Info.Name);
				if (inputParam == null)
				{
					map.put ("params", "");
				}
				else if (inputParam.GetType() == typeof(Object[]))
				{
					// Each element is listed with its index. A null element makes GetType throw,
					// and the catch below logs that message in place of the whole entry.
					Object[] inputArray = (Object[]) info.inputParams;
					for (int i = 0, ret = inputArray.Length; i < ret; i++)
					{
						parm = inputArray[i];
						parmType = parm.GetType();
						parmValue = this.getParmValue (parm, parmType);
						parmVals.Append (String.Format ("\tParam[{0}]: Type=[{1}]  Value=[{2}]{3}", i, parmType.FullName, parmValue,nl));
					}
					
					map.put ("params", parmVals.ToString());
				}
				else
				{
					// A single non-array input is stored under "param", not "params".
					parm = inputParam;
					parmType = parm.GetType();
					parmValue = this.getParmValue (parm, parmType);
					map.put  ("param", String.Format ("\tParam: Type=[{0}]  Value=[{1}]{2}",parmType.FullName, parmValue,nl));
				}
				
				if (ruleException == null)
				{
					if (ruleReturn != null)
					{
						map.put ("results", String.Format ("\tResults of call were: Type=[{0}]  Value=[{1}]{2}", ruleReturn.GetType().FullName, this.getParmValue (ruleReturn, ruleReturn.GetType()),nl));
					}
					else
					{
						map.put ("results", String.Format ("\tResults of call were: No results returned{0}",nl));
					}
				}
				else
				{
					map.put ("results", String.Format ("\tException occurred during rule execution. Exception info was: {0}{1}", ruleException.ToString(), nl));
				}
				// If preRuleExecution never ran, this logs at the -99999 sentinel level.
				Application.currentApp.Log.println (m_level, map);
			}
			catch (Exception e)
			{
				Application.currentApp.Log.println ("Exeception logging results of rule call [{0}]: {1}", info.Info.Name,e.ToString());
			}
		}
		
		protected string getParmValue (object parm, Type parmType)
        {
			string parmValue = "";
			
			parmValue = "";
			if (parm != null)
			{
				// Exact runtime type matches choose the Xml form; every other non-null value uses
				// ToString.
				if (parmType == typeof (IBizObj))
				{
					parmValue = ((IBizObj)parm).Xml;
				}
				else if (parmType == typeof (IBizObjList))
				{
					parmValue = ((IBizObjList)parm).Xml;
				}
				else
				{
					parmValue = parm.ToString();
				}
			}
			else
			{
				parmValue = "<Null>";
			}
			return parmValue;
		}
		
		public object decorateInstance(object theInst){	return theInst; }
		
		/// <summary>
		/// Reports the log level, not the constructor value; before the first rule run this is
		/// "-99999".
		/// </summary>
		public string Value	{get{return m_level.ToString();}}
		public string Name	{get{return m_name;	}}
		public bool IsStandin {get{return true; }}
	}
	
}
