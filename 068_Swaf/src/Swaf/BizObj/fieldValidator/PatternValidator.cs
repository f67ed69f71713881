/*
 * Checks a value against a regular expression through the resource manager and reports a
 * description when it does not match. create either copies this prototype or builds a validator
 * from the captured pattern in b. The pattern is first vetted by patternErrorMessage.
 */
using System;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.Resource;

namespace Swaf.BizObj.fieldValidator
{
	[Serializable]
	public class PatternValidator : FieldValidator
	{
		protected internal string myPattern_;
		protected internal Regex myRegexp_;
		protected internal string description_;

		public override string validateNoThrow(IBizObj bizObj, string name, string newValue)
		{
			Match ma = Application.currentApp.resMgr.matches(myRegexp_, newValue);
			if (ma.Success)
			{
				return null;
			}
			// For example, with description "numeric", the value "x1" gives: Must be numeric:
			// "x1".
			return "Must be " + description_ + ": \"" + newValue + "\"";
		}

		protected internal override FieldValidator create(string context, string a, string b, string c)
		{
			if (b == null || b.Length == 0)
			{
				// With no pattern captured, the prototype's pattern and description are reused
				// under the new context.
				return new PatternValidator(context, myPattern_, description_);
			}

			string a2 = Application.currentApp.resMgr.patternErrorMessage(b);
			if (a2 != null)
			{
				parseError(a2 + ": " + context);
			}

			// The description wraps the pattern with a on both sides, so with a "/" and b "\d+" it
			// reads "consistent with pattern /\d+/".
			return new PatternValidator(context, b, "consistent with pattern " + a + b + a);
		}

		public PatternValidator(string context, string pattern, string description)
			  : base(context)
		{
			myPattern_ = pattern;
			myRegexp_ = Application.currentApp.resMgr.knownGoodPattern(pattern);
			description_ = description;
		}

		public override string details(string prefix)
		{
			return prefix + "PatternValidator(\"" + this + "\") { "
			       + "pattern=/" + myPattern_ + "/"
			       + ", patternRE=/" + myRegexp_.ToString() + "/"
			       + ", description=\"" + description_ + "\" }";
		}
	}
}
