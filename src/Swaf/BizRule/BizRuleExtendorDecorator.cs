using System;
using System.CodeDom;
using System.Security.Principal;

namespace Swaf.BizRule
{
	/// <summary>
	/// <para>
	/// Given either a xml config file declaration or rule setup within an
	/// Asl rule file, set the a post or pre rule decorator as described.
	/// </para>
	/// </summary>
	public class BizRuleExtendorDecorator : GenericDecorator 
	{
		/// <summary>
		/// Registers the rule in extraInfo as an extension of the rule named by val. A name
		/// starting with "pre" in any case makes it a pre extension, anything else post. Nothing
		/// happens unless val names a BasicRuleInfo and extraInfo is an IRuleInfo.
		/// </summary>
		public BizRuleExtendorDecorator(string name, string val, object extraInfo) : 
			base(name, val, extraInfo)
		{	
			IRuleManagerEx ruleMgr = Application.globalApp.ruleMgr as IRuleManagerEx;
			BasicRuleInfo decorTarget = ruleMgr.getRuleInfo(val) as BasicRuleInfo;
			IRuleInfo extRule = extraInfo as IRuleInfo;

			if (decorTarget != null && extRule != null)
			{
				RuleExtensionType extType = RuleExtensionType.Post;
				if (name.ToLower().StartsWith("pre")) 
				{
					extType = RuleExtensionType.Pre;
				}

				// All extensions of one target share a single "Extensions" decorator, added with
				// the first.
				BizRuleExtensionDecorator extInfo = decorTarget.Decorators["Extensions"] as BizRuleExtensionDecorator;
				if (extInfo == null) 
				{
					// first ext
					extInfo = new BizRuleExtensionDecorator("Extensions", "", null);
					decorTarget.addDecorator(extInfo);
				}
				extInfo.addRuleExtension(extType, extRule.Name);
			}
		}
	}
}
