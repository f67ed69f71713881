/*
 * Traces business rule calls: after a rule runs, it gathers the rule name, parameter types and
 * values, and the result or exception into a FlexiMap and writes it to the application trace at
 * the configured level. The constructor sets whether tracing is enabled from a boolean string, and
 * preRuleExecution reads the traceLevel and traceExceptionsOnly settings from the running rule's
 * decorator values before each call. Those settings are kept in instance fields, so
 * postRuleExecution uses whatever the most recent preRuleExecution stored. Invalid settings raise
 * BadConfigException, while failures during tracing itself are only logged and never change the
 * rule's result or exception.
 */
using System;
using System.Text;
using Swaf.Container;

namespace Swaf.BizRule
{
    public class TraceDecorator : IRuleDecorator
    {
        #region Implementation
        protected internal bool m_exceptionsOnly = false;
        protected internal string m_name = "trace";
        protected internal bool m_enabled = true;
        protected internal Swaf.Logging.TraceLevels m_level = Swaf.Logging.TraceLevels.Normal;

        public TraceDecorator(string name, string val, object extraInfo)
        {
            m_name = name;
            try
            {
                // Only text that bool.Parse accepts, such as "true" or "False", is valid; anything
                // else, including null, becomes a BadConfigException.
                m_enabled = bool.Parse(val);
            }
            catch (Exception) 
            {
                throw new Swaf.Config.BadConfigException("Invalid trace attribute value on business rule definition");
            }
        }
        protected void initOptionalAttributes(IRunningRule info) 
        {
            try
            {
                // Defaults to Normal when the rule sets no traceLevel; parsing ignores letter
                // case.
                m_level = (Swaf.Logging.TraceLevels ) Enum.Parse(typeof(Swaf.Logging.TraceLevels), info.decoratorValue("traceLevel", Swaf.Logging.TraceLevels.Normal.ToString()), true);
            }
            catch (Exception) 
            {
                throw new Swaf.Config.BadConfigException("Invalid traceLevel attribute value on business rule definition");
            }
            try
            {
                // Defaults to "false", so without this setting every call is traced.
                m_exceptionsOnly = bool.Parse(info.decoratorValue("traceExceptionsOnly", "false"));
            }
            catch (Exception) 
            {
                throw new Swaf.Config.BadConfigException("Invalid traceExceptionsOnly attribute value on business rule definition");
            }
        }
        #endregion

        #region Swaf.IRuleDecorator Members

        public bool preRuleExecution(IRunningRule info)
        {
            initOptionalAttributes(info);
            // Always lets the rule run; this decorator only observes.
            return true;
        }

        public void postRuleExecution(IRunningRule info, ref object ruleReturn, ref System.Exception ruleException)
        {

            object parmVal = null;
            object theParm = info.inputParams;
            // When tracing is disabled, or when exceptionsOnly is set and the rule succeeded,
            // nothing is built or written.
            if (!m_enabled || (m_exceptionsOnly && ruleException == null))
                return;

            Type theParmType;
            StringBuilder b = new StringBuilder();
            FlexiMap tracedItem = new FlexiMap();
            string nl = Environment.NewLine;
            string v = "";

            try
            {
                tracedItem.put("ruleName", info.Info.Name);
                if (theParm == null)
                    tracedItem.put("params", "");
                else if (theParm.GetType() == typeof(object[]))
                {
                    object [] input = info.inputParams;
 
                    // Each array element gets one line, e.g. a string "abc" at position 0 gives
                    // "Param[0]: Type=[System.String]  Value=[abc]".
                    for (int i = input.Length, pos = 0; pos < i; pos++)
                    {
                        parmVal = input[pos];
           
                        // Null elements are reported with type System.Object, since a null has no
                        // runtime type.
                        theParmType = (parmVal == null) ? typeof(object) : parmVal.GetType();
                        v = getParmValue(parmVal, theParmType);
                        b.Append(String.Format("\tParam[{0}]: Type=[{1}]  Value=[{2}]{3}", pos, theParmType.FullName, v, nl));
                    }
                    tracedItem.put("params", b.ToString());
                }
                else
                {
                    parmVal = theParm;
                    theParmType = parmVal.GetType();
                    v = getParmValue(parmVal, theParmType);
                    // A single non-array parameter is stored under "param", while arrays and null
                    // use "params".
                    tracedItem.put("param", String.Format("\tParam: Type=[{0}]  Value=[{1}]{2}", theParmType.FullName, v, nl));
                }
                // An exception takes priority over any return value, and a null return is reported
                // as no results.
                if (ruleException == null) 
                    if (ruleReturn != null)
                        tracedItem.put("results", String.Format("\tResults of call were: Type=[{0}]  Value=[{1}]{2}", ruleReturn.GetType().FullName, getParmValue(ruleReturn, ruleReturn.GetType()), nl));
                    else
                        tracedItem.put("results", String.Format("\tResults of call were: No results returned{0}", nl));
                else
                    tracedItem.put("results", String.Format("\tException occurred during rule execution. Exception info was: {0}{1}", ruleException.ToString(), nl));
                Swaf.Application.currentApp.Trace.write(m_level, tracedItem);
            }
            catch (Exception e) 
            {
                // Errors while formatting or writing the trace are logged so they never reach the
                // rule's caller.
                Swaf.Application.currentApp.Log.println("Exeception logging results of rule call [{0}]: {1}", info.Info.Name, e.ToString() );
            }
        }
        protected string getParmValue(object parm, Type parmType) 
        {
            string retStr = "";
            retStr = "";
            // Null becomes "<Null>"; other values are shown as XML for business objects and lists
            // and as ToString text otherwise.
            if (parm != null) 
            {
	            if (parmType == typeof(Swaf.BizObj.IBizObj)) 
                {
                    retStr = ((Swaf.BizObj.IBizObj)parm).Xml;
	            }
	            else if (parmType == typeof(Swaf.BizObj.IBizObjList)) 
                {
                    retStr = ((Swaf.BizObj.IBizObjList)parm).Xml;
	            }
	            else 
                {
                    retStr = parm.ToString();
	            }
            }
            else 
            {
                retStr = "<Null>";
            }
            return retStr;
        }
        public object decorateInstance(object theInst)
        {
            // Returns the instance unchanged.
            return theInst;
        }

        #endregion

        public string Value
        {
            get
            {
                // Reports the level read by the most recent preRuleExecution, or Normal before
                // any.
                return m_level.ToString();
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public bool IsStandin
        {
            get
            {
                return true;
            }
        }
    }
}
