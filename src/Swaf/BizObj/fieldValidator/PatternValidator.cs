/*
 * Checks a field's string value against a regular expression compiled through the application's
 * resource manager, returning null on a match and an error message built from the stored
 * description otherwise. create makes a validator for a new context: with no pattern it copies
 * this one's pattern and description, otherwise it checks the new pattern first.
 */
using System;
using System.Text.RegularExpressions;

namespace Swaf.BizObj.fieldValidator
{
	/// <summary>
	/// Field value validator implementation that checks a value against a regular expression.
	/// </summary>
	[Serializable]
	public class PatternValidator : FieldValidator
	{
		protected internal string myPattern_;
		protected internal Regex myRegexp_;
		protected internal string description_;

		public override string validateNoThrow(IBizObj bizObj, string name,
			string newValue)
		{
			Match match = Application.currentApp.resMgr.matches(myRegexp_, newValue);
			if(match.Success)
				return null;
			else
				return "Must be " + description_
					+ ": \"" + newValue + "\"";
		}

		protected internal override FieldValidator create(string context,
			string a, string b, string c)
		{
			// A null or empty b means no new pattern was given, so the copy keeps the current
			// pattern and description.
			if(b == null || b.Length == 0)
				return new PatternValidator(context, myPattern_,
					description_);
			
			// check new pattern for legality
			string errm = Application.currentApp.resMgr.patternErrorMessage(b);
			// parseError gets the pattern error with the context appended; if it returns, the
			// validator is still built below.
			if(errm != null)
				parseError(errm + ": " + context);
			// The description wraps b in a on both sides, e.g. a "/" and b "\d+" give "consistent
			// with pattern /\d+/", so a failed value "x" reports: Must be consistent with pattern
			// /\d+/: "x".
			return new PatternValidator(context, b,
				"consistent with pattern " + a + b + a);
		}

		public PatternValidator(string context, string pattern,
			string description) : base(context)
		{
			myPattern_ = pattern;
			myRegexp_ = Application.currentApp.resMgr.knownGoodPattern(pattern);
			description_ = description;
		}

		public override string details(string prefix)
		{
			return prefix + "PatternValidator(\"" + this + "\") { "
				+ "pattern=/" + myPattern_ + "/, "
				+ "patternRE=/" + myRegexp_.ToString() + "/, "
				+ "description=\"" + description_ + "\" }";
		}
	}
}
