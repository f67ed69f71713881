using System;
using System.Text;
using System.Collections;

namespace Swaf.BizObj.fieldValidator
{
  /// <summary>
  /// A Validator which checks a collection of validators.
  /// </summary>
  [Serializable]
	public class CompositeValidator : FieldValidator
	{
    protected internal IList      list_;
    
    #region FieldValidator members
    /// <summary>
    /// Validate a field by checking each of the child validators for a problem.
    /// </summary>
    public override string validateNoThrow(IBizObj bizObj, string name, string newValue)
    {
      string result= null;

      // Children run in the order given to the constructor; the first non-null message wins and
      // later validators are not run.
      foreach (FieldValidator val in list_)
      {
        result= val.validateNoThrow(bizObj, name, newValue);
        if (result != null)
          break;
      }

      // Null means every child passed, and an empty list also gives null.
      return result;
    }
    #endregion
    #region Internal members
    /// <summary>
    /// Composites are built from a collection in code, not parsed from a type name and arguments,
    /// so this path reports a parse error.
    /// </summary>
    protected internal override FieldValidator create(string context, string typeName, string args, string limits)
      { parseError("Unexpected use of CompositeValidator.create(): "+context); return null; }
    /// <summary>
    /// Create a new composite validator that will check each of the FieldValidators in
    /// the given collection.
    /// </summary>
    public CompositeValidator(string s, ICollection validators)
      : base(s)
    { list_= new ArrayList(validators); }

    /// <summary>
    /// Return a description of all child validators and the indented category.
    /// </summary>
    public override string details(string prefix)
    {
      StringBuilder result= new StringBuilder();
      
      result.Append(prefix).Append("CompositeValidator(\"").Append(this.ToString()).Append("\") {\n");
      foreach (FieldValidator val in list_)
        result.Append(val.details("\t"+prefix)).Append("\n");
      result.Append(prefix).Append("}");
      
      return result.ToString();
    }
    #endregion
  }
}
