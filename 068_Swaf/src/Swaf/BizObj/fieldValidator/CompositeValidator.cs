/*
 * Combines several field validators into one that runs them in order and reports the first failure
 * message. Its details output wraps each child's details, indented one tab deeper, inside braces.
 */
using System;
using System.Collections;

namespace Swaf.BizObj.fieldValidator
{
	[Serializable]
	public class CompositeValidator : FieldValidator
	{
		// create is not implemented
		protected internal override FieldValidator create (string context, string a, string b, string c)
		{
			// Composite instances come only from the constructor. parseError always throws
			// ParseError, so the return below is never reached.
			parseError ("Unexpected use of CompositeValidator.create(): " + context);
			return null;
		}

		// The args must be serializable.  We convert the input collection to an internally used ArrayList
		public CompositeValidator (string s, System.Collections.ICollection validators) : base (s)
		{
			list_ = new ArrayList (validators);
		}

		public override string validateNoThrow (IBizObj bizObj, string name, string newValue)
		{
			string msg = null;
			// Stops at the first non-null message. An empty list, or one where every validator
			// passes, gives null, which means the value is valid.
			foreach (FieldValidator v in list_)
			{
				msg = v.validateNoThrow(bizObj, name, newValue);
				if (msg != null)
					break;
			}
			return msg;
		}

		public override string details (string prefix)
		{
			System.Text.StringBuilder s = new System.Text.StringBuilder ();
			s.Append (prefix).Append ("CompositeValidator(\"").Append (ToString ()).Append ("\") {\n");
			foreach (FieldValidator v in list_)
			{
				s.Append (v.details ("\t" + prefix)).Append ("\n");
			}
			s.Append (prefix).Append ("}");
			return s.ToString ();
		}

		protected internal System.Collections.IList list_;
	}
}
