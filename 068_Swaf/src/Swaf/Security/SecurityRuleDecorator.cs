/*
 * A rule decorator that, before a rule runs, asserts the execute privilege on "BizRules." plus the
 * rule name against the current principal, e.g. "BizRules.getUser". The state chosen at
 * construction selects the current application's security manager, the global application's, or no
 * check at all. Nothing happens after the rule runs, and decorated instances are returned
 * unchanged.
 */
using System;

using Swaf;
using Swaf.IO;
using Swaf.Configuration;

using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

namespace Swaf.Security
{
      public class SecurityRuleDecorator : IRuleDecorator
      {
            protected String m_name = "";
            protected State  m_state = State.enabled;

            protected enum State{ disabled, enabled, global}
            

            #region IRuleDecorator 
            public bool preRuleExecution(IRunningRule info)
            {
                  if (m_state == State.enabled)
                  {
                        IApplication app = Application.currentApp; 

                        // The current application is saved first and restored after assert, so a
                        // change to Application.currentApp during the check does not outlive it.
                        // If assert throws, the restore is skipped.
                        Application.currentApp.securityMgr.currentPrincipal.assert("BizRules." + info.Info.Name, Privileges.execute);

                        Application.currentApp = app; 
                  }
                  else if (m_state == State.global)
                  {


                        Application.globalApp.securityMgr.currentPrincipal.assert("BizRules." + info.Info.Name, Privileges.execute);
                  }

                  // Reached only when no check threw.
                  return true; 
            }

            public void postRuleExecution(IRunningRule info, ref object ruleReturn, ref Exception ruleException)
            {
            }
            #endregion


            #region IDecorator Members

            public Object decorateInstance(Object theInst)
            {
                  return theInst;
            }

            #endregion

            #region IInstanceDecorator Members

            /// <summary>
            /// Decorator Values = disabled (enablePermissionCheck=false in confs), enabled (anyone can do, possibly using anonymous accounts), global (enabled and not principal changing is allowed.)
            /// </summary>
            public string Value
            {
                  get { return m_state.ToString();  }
            }

            public SecurityRuleDecorator(string name, string val, object extraInfo)
            {
                  m_name = name; 
                  // Lowercasing lets any casing of disabled, enabled or global match the lowercase
                  // enum names. A null val throws NullReferenceException here, before the try.
                  string lc = val.ToLower();

                  try
                  {
                        m_state = (State)Enum.Parse(typeof(State), lc);
                  }
                  catch (Exception )
                  {
                        // Any parse failure is reported as a BaseException naming the decorator
                        // and the rejected value.
                        throw new BaseException(string.Format("Unable to set decorator {0} to a value of {1}", name, val));
                  }
            }


            #endregion

            #region IDecorator Members


            public string Name
            {
                  get { return m_name; }
            }

            #endregion

            #region IDecorator Members


            public bool IsStandin
            {
                  get { return true;  }
            }

            #endregion
      }
}
