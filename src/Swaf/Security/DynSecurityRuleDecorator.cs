/*
 * Checks a security privilege before a business rule runs by working out a resource name from the
 * decorator's value and asserting it against the current principal. The constructor parses the
 * value once into resource-name parts and an input index. preRuleExecution rebuilds the name on
 * each call, putting a rule input (or a named field of it) in place of the braced part, and then
 * asserts the minimum privilege level. That level is read from the rule's "securityLevel"
 * decorator on the first applied call and kept in the instance.
 */
using System;
using System.Diagnostics;
using Swaf.BizRule;
using Swaf.Container;

namespace Swaf.Security {

/**
 Has to be a rule decorator...
 <p>
 For non static rules may have {someparam} in it but an unfortunate limitation is 
 that a rule decorator cannot see what rule it is decorating, so we know it is not static!
 */
public class DynSecurityRuleDecorator : IRuleDecorator {
	protected String m_name;
	protected String[] m_resourceNameParts;
	protected int m_paramRef = -1;
	protected bool m_applied = true;

	protected Privileges m_minPrivLevel = Privileges.Execute;
	protected bool m_appliedSecurityLevel = false;

	public DynSecurityRuleDecorator(String name, String val, Object extraInfo) {
		m_name = name;
		if (null == val || val.Length == 0)
			throw new BaseSecurityException("Invalid to not specify a resource name in the security privilege rule decorator");

		BasicRuleInfo ruleInfo = extraInfo as BasicRuleInfo;
		string valLower = val.ToLower();
		// "enabled" gives the resource "BizRules." plus the rule's name, and "disabled" turns
		// checks off. Any other value is the resource name itself, with at most one {n} or
		// {n.field} placeholder.
		if (valLower == "enabled") {
			m_resourceNameParts = new String[1];
			m_resourceNameParts[0] = "BizRules." + ruleInfo.Name;
		}
		else if (valLower == "disabled")
			m_applied = false;
		else {
			int firstIdx = val.IndexOf('{');
			if (firstIdx == -1) {
				m_resourceNameParts = new String[1];
				m_resourceNameParts[0] = val;
			}
			else {
				// For example, "Orders.{0.companyId}.Edit" gives the parts "Orders.", "companyId"
				// and ".Edit", with m_paramRef set to 0.
				int secondIdx = val.IndexOf('}');
				m_resourceNameParts = new String[3];
				m_resourceNameParts[0] = val.Substring(0, firstIdx);
				m_resourceNameParts[2] = val.Substring(secondIdx+1);
				String param = val.Substring(firstIdx+1, secondIdx - firstIdx - 1);
				int dotIdx = param.IndexOf('.');
				if (dotIdx == -1) {
					// "{2}" alone gives m_paramRef 2 and a null middle part, so the whole input's
					// ToString is used.
					m_paramRef = int.Parse(param);
					m_resourceNameParts[1] = null;
				}
				else {
					String index = param.Substring(0, dotIdx);
					m_paramRef = int.Parse(index);
					m_resourceNameParts[1] = param.Substring(dotIdx + 1);
				}
			}
		}
	}


	//===================================================
	// IRuleDecorator methods
	//===================================================

	public bool preRuleExecution(IRunningRule info) {
		if (m_applied) {
			ISecurityPrincipal active = Application.currentApp.securityMgr.currentPrincipal;
			Debug.Assert(null != active);
			String assertResource = null;
			if (m_resourceNameParts.Length == 1)
				assertResource = m_resourceNameParts[0];
			else if(info.inputParams != null){
				object[] inputs = info.inputParams;
				Debug.Assert(m_paramRef < inputs.Length); // i.e., null means the input rule didn't have enough args for our security string...that's weird
				Object objParam = inputs[m_paramRef + 2];		//jump ahead of the handler, session, plus
				String traversedVal = null;
				// A non-null middle part names a field that is read from the input through
				// INameAddressSupport.
				if (null != m_resourceNameParts[1])
					traversedVal = ((INameAddressSupport) objParam).get(m_resourceNameParts[1]).ToString();
				else
					traversedVal = objParam.ToString();

				assertResource = m_resourceNameParts[0]+traversedVal+m_resourceNameParts[2];
			}
			else
				throw new BaseSecurityException("Rule inputs are required to resolve the security resource name");
			Debug.Assert(null != assertResource);
			if (null != assertResource) {
				// The decorator lookup runs only once per instance. If the rule has no
				// securityLevel decorator, m_minPrivLevel stays Execute. The parse ignores case.
				if (!m_appliedSecurityLevel) {
					m_appliedSecurityLevel = true;
					if (info.Info.Decorators.Contains("securityLevel"))
						m_minPrivLevel = (Privileges) Enum.Parse(typeof(Privileges), ((IDecorator)info.Info.Decorators["securityLevel"]).Value, true);
				}
				active.assert(assertResource, m_minPrivLevel);
			}
		}
		// Returns true whether or not a check ran, so refusal is never signalled through the
		// result.
		return true;
	}

	public void postRuleExecution(IRunningRule info, ref Object ruleReturn, ref Exception ruleException) {
		//no op
	}


	public Object decorateInstance(Object theInst) {
		return theInst;
	}


	public String Value {
		get {
			return Cmn.join("", m_resourceNameParts);
		}
	}

	public String Name {
		get {
			return m_name;
		}
	}

	public bool IsStandin {
		get { return true; }
	}
}
}
