/*
 * Field validator that accepts every value: validateNoThrow returns null for any input, and create
 * ignores its arguments and returns a fresh instance named AnythingGoes.
 */
using System;
using System.Web;

namespace Swaf.BizObj.fieldValidator
{
	/// <summary>
	/// Allows anything
	/// </summary>
	[Serializable()]
	public class AnythingGoesValidator : FieldValidator
	{
		public override string validateNoThrow(IBizObj bizObj, string name, string newValue)
		{
			return null;
		}

		protected internal override FieldValidator create(string context, string a, string b, string c)
		{
			return new AnythingGoesValidator();
		}

		public AnythingGoesValidator() : base("AnythingGoes")
		{
		}

		public override string details(string prefix)
		{
			return prefix + "AnythingGoesValidator(\"" + this + "\") { }";
		}

	}
}
