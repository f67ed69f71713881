using System;
using Swaf.BizRule;

namespace Swaf.Security
{
	/// <summary>
	/// Summary description for DynSecurityRuleDecorator.
	/// </summary>
	public class DynSecurityRuleDecorator : IRuleDecorator, IDecorator
	{
		#region Protected.Fields

		protected string m_name;
		protected string[] m_resourceNameParts;
		protected bool m_appliedSecurityLevel = false;
		protected int m_paramRef = -1;
		protected bool m_applied = true;
		protected Privileges m_minPrivLevel = Privileges.Execute;

		#endregion Protected.Fields

		#region Constructors

		public DynSecurityRuleDecorator(string name, string val, object extraInfo)
		{
			m_name = name;

			// A null or empty resource specification is rejected here, during construction.
			if (val == null || val.Length == 0)
				throw new Swaf.BaseSecurityException("Invalid to not specify a resource name in the security privilege rule decorator");


			Swaf.BizRule.BasicRuleInfo ruleInfo = extraInfo as BasicRuleInfo;

			// look for local resource security reference like {0.Object.})
			string localVal = val.ToLower();
			// Only "enabled" and "disabled" are compared case-insensitively. "enabled" derives the
			// resource from the rule name and needs extraInfo to be a BasicRuleInfo. "disabled"
			// skips all checks.
			if (localVal == "enabled")
			{
				m_resourceNameParts = new string[] { "BizRules." + ruleInfo.Name };
			}
			else if (localVal == "disabled")
			{
				m_applied = false;
			}
			else
			{
				int start = val.IndexOf('{');
				if (start == -1)
				{
					m_resourceNameParts = new string[] { val };
				}
				else
				{
					// Only the first '{' and the first '}' are used. "Acct.{0.Id}.Data" gives the
					// parts "Acct.", "Id" and ".Data" with m_paramRef 0. A non-numeric index makes
					// int.Parse throw.
					int end = val.IndexOf('}');
					m_resourceNameParts = new string[3];
					m_resourceNameParts[0] = val.Substring(0, start);
					m_resourceNameParts[2] = val.Substring(end + 1);

					string namePart = val.Substring(start + 1, end - start - 1);
					int pos = namePart.IndexOf('.');
					if (pos == -1)
					{
						// was in format {0} -> invocation param object is the object
						m_paramRef = int.Parse(namePart);
						m_resourceNameParts[1] = null;
					}
					else
					{
						// was in format {0.Object} -> invocation params object field addressed by Object is
						// the resource name 
						string idxPart = namePart.Substring(0, pos);
						m_paramRef = int.Parse(idxPart);
						m_resourceNameParts[1] = namePart.Substring(pos + 1);
					}
				}
			}
		}

		#endregion Constructors

		#region IRuleDecorator Members

		public bool preRuleExecution(IRunningRule info)
		{
			if (m_applied == true)
			{
				ISecurityPrincipal theUserPrincipal = Swaf.Application.currentApp.securityMgr.currentPrincipal;

				string theResourceName = null;
				if (m_resourceNameParts.Length == 1)
				{
					theResourceName = m_resourceNameParts[0];
				}
				else
				{
					if (info.inputParams != null)
					{
						// Index N reads inputParams[N + 2], so {0} resolves against
						// inputParams[2].
						Object theObject = info.inputParams[m_paramRef + 2];
						string preAppObjName = null;
						if (m_resourceNameParts[1] != null)
						{
							preAppObjName = ((Swaf.Container.INameAddressSupport)theObject).get(m_resourceNameParts[1]).ToString();
						}
						else
						{
							preAppObjName = theObject.ToString();
						}

						theResourceName = m_resourceNameParts[0] + preAppObjName + m_resourceNameParts[2];
					}
					else
					{
						throw new Swaf.BaseSecurityException("Rule inputs are required to resolve the security resource name");
					}
				}

				if (theResourceName != null)
				{
					// The securityLevel decorator is read only on the first applied call and then
					// cached in this instance; otherwise Execute is used. Enum.Parse ignores case
					// but throws on an unknown name.
					if (m_appliedSecurityLevel == false)
					{
						m_appliedSecurityLevel = true;

						// look for local decorator, if present, use that value
						if (info.Info.Decorators.Contains("securityLevel") == true)
							m_minPrivLevel = (Privileges)Enum.Parse(typeof(Privileges), ((IDecorator)info.Info.Decorators["securityLevel"]).Value, true);
					}

					// This method never returns false, so only assert or an exception can stop the
					// rule.
					theUserPrincipal.assert(theResourceName, m_minPrivLevel);
				}
			}

			// return true to allow the rules execution
			return true;
		}

		public void postRuleExecution(IRunningRule info, ref Object ruleReturn, ref Exception ruleException)
		{
		}


		#endregion

		#region IDecorator Members

		public Object decorateInstance(Object theInst)
		{
			// this could be the code the finds the item in the attributes and caches it so we don't 
			// have to replace the contents of the item we're decorating with our own.
			return theInst;
		}

		public string Value
		{
			get
			{
				return Swaf.Cmn.join("", m_resourceNameParts);
			}
		}

		public string Name
		{
			get { return m_name; }
		}

		public bool IsStandin
		{
			get { return true; }
		}


		#endregion
	}
}
