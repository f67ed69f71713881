/*
 * Before a business rule runs, asserts that the current principal holds execute privilege on
 * "BizRules." plus the rule name, using the current application or the global one depending on a
 * state parsed from the decorator value. A disabled state skips the check. After the rule runs
 * nothing is done, and instances pass through unchanged.
 */
using System;
using Swaf.BizRule;


namespace Swaf.Security {
  /// <summary>
  /// Provides security decorator functionality for rules
  /// </summary>
  public class SecurityRuleDecorator : IRuleDecorator, IDecorator {
    public SecurityRuleDecorator(string name, string val, object extraInfo) {
      m_name = name;
      // The value is lowercased so "Enabled" matches the enum member enabled; any value Enum.Parse
      // rejects is rethrown as a BaseException naming the decorator and value.
      string state = val.ToLower();
      try {
        m_state = (State) Enum.Parse(typeof(State), state);
      } catch (Exception) {
        throw new BaseException(string.Format("Unable to set decorator {0} to a value of {1}", name, val));
      }
    }

    // IRuleDecorator implementation

    public bool preRuleExecution(IRunningRule info) {
      if (m_state == State.enabled) {
        IApplication app = Application.currentApp;
        Application.currentApp.securityMgr.currentPrincipal.assert("BizRules." + info.Info.Name, Privileges.Execute);
        // Writes back the application captured before the assertion.
        Application.currentApp = app;
      } else if (m_state == State.global) {
        Application.globalApp.securityMgr.currentPrincipal.assert("BizRules." + info.Info.Name, Privileges.Execute);
      }
      // Returns true in every state, including disabled where no check is made.
      return true;
    }

    public void postRuleExecution(IRunningRule info, ref object ruleReturn, ref Exception ruleException) {}

    public object decorateInstance(object theInst) {
      return theInst;
    }

    /// <summary>
    /// Reports the lowercase enum name, such as "global".
    /// </summary>
    public string Value { get { return m_state.ToString(); } }

    public string Name { get { return m_name; } }

    public bool IsStandin { get { return true; } }

    // Private implementation
    protected string m_name = "";
    protected enum State { disabled = 0, enabled, global};
    protected State m_state = State.enabled;
  }
}
