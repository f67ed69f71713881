//
// A simple rule that controls values of BizAtts.
//
// BizObj enforces by design that every attribute is associated
// with a field validator that controls the values the attribute
// can be set to.
//

using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Swaf.BizObj.fieldValidator
{
  /// <summary>
  /// Base class for user code to implement validation rules.
  /// Each subclass is used with one class representing a bizobj, defining
  /// a specific rule.  The intention is to encapsulate common rules for
  /// simple validation in out-of-the-way classes, allowing more flexibility
  /// than just hard-coding validation into the attribute, and encapsulate
  /// considerably complexity compared to post-operating situations where
  /// there's a separate validation process.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Because BizObj attributes might be shown directly to users,
  /// it's important that <see cref="setPatternMatch"/> always be called on each
  /// field validator.  This allows us to generate a HTML or other UI
  /// form of the control constraints -- for example, a numeric range check
  /// has a pattern that can tell the receiving user to enter only
  /// digits.
  /// </para>
  /// </remarks>
  [Serializable()]
  public abstract class FieldValidator
  {
    protected internal string context_;
    private string patternString_ = null;
    private Regex regexp_ = null;

    /// <summary>
    /// The context also serves as the ToString text for this validator.
    /// </summary>
    protected internal FieldValidator(string context)
    {
      context_ = context;
    }

    /// <summary>
    /// Checks the proposed new value for the attribute.
    /// </summary>
    /// <param name="name">Name of the attribute</param>
    /// <param name="bizObj">The object that we're validating the change of</param>
    /// <param name="newValue">The proposed new value of name attribute</param>
    public abstract string validateNoThrow(IBizObj bizObj, string name, string newValue);

    /// <summary>
    /// Thrown when a field value fails validation.
    /// </summary>
    public class NotValid: BaseException
    {
      /// <param name="bizObjType">Type of object that filed validator was checking</param>
      /// <param name="name">Attribute name</param>
      /// <param name="newValue">Value user was trying to set bizObj.name to</param>
      /// <param name="details">FieldValidator.details(""), but not relevant generaly (we also know the field, for example)</param>
      public NotValid(string bizObjType, string name, string newValue, string details): base(bizObjType+"."+name+" can't be changed to "+newValue+": "+details) {
        // Logging happens on construction, so a NotValid that is created but never thrown is still
        // logged.
        Application.currentApp.Log.println(-1, "Throwing "+this);
      }
      public NotValid(string bizObjType, string name, string newValue, string details, Exception innerException): base(bizObjType+"."+name+" can't be changed to "+newValue+": "+details, innerException) {
        Application.currentApp.Log.println(-1, "Throwing "+this);
      }
      /// <summary>
      /// Deserialization does not log, so a NotValid carried across a serialization boundary is
      /// logged only where it was first built.
      /// </summary>
      public NotValid(SerializationInfo info, StreamingContext context): base(info, context) {}
    }

    protected internal static void parseError(string message) {throw new ParseError(message);}
    /// <summary>returns the long value of s, or throws a parse exception</summary>
    protected internal static long toLong(string context, object s) {
      long t;
      try {
        // Values beyond long's range, such as "99999999999999999999", are reported as ParseError
        // too.
        t = long.Parse(s.ToString());
      } catch (FormatException e) {
        // parseError always throws, so this return is never reached; it exists only because the
        // compiler cannot see that and requires t to be assigned.
        parseError("expected an integer; found \""+s+"\": "+e.Message+": "+context);
        return 0;
      } catch (OverflowException e) {
        parseError("expected an integer; found \""+s+"\": "+e.Message+": "+context);
        return 0;
      }
      return t;
    }
    /// <summary>returns the int value of s, or throws a parse exception</summary>
    protected internal static int toInt(string context, object s) {
      int t;
      try {
        // Values beyond int's range, such as "3000000000", are reported as ParseError too.
        t = int.Parse(s.ToString());
      } catch (FormatException e) {
        parseError("expected an integer; found \""+s+"\": "+e.Message+": "+context);
        return 0;
      } catch (OverflowException e) {
        parseError("expected an integer; found \""+s+"\": "+e.Message+": "+context);
        return 0;
      }
      return t;
    }
    /// <summary>returns the double value of s, or throws a parse exception</summary>
    protected internal static double toDouble(string context, object s) {
      double t;
      try {
        // double.Parse follows the current culture, so "1,5" and "1.5" may parse differently from
        // one machine to another.
        t = double.Parse(s.ToString());
      } catch (FormatException e) {
        parseError("expected a floating point number; found \""+s+"\": "+e.Message+": "+context);
        return 0;
      }
      return t;
    }

    /// <summary>Make a duplicate of "this", differing in the ways listed by the arguments</summary>
    /// <remarks>This would be private but abstract methods can't be private</remarks>
    protected internal abstract FieldValidator create(string context, string a, string b, string c);

    /// <summary>
    /// Remember the pattern and the regular expression for acceptable values.
    /// </summary>
    public void setPatternMatch(string pattern, Regex regex) {
      // The pattern and the regex are stored as given, with no check that they describe the same
      // values.
      patternString_ = pattern;
      regexp_ = regex;
    }
    public override string ToString() {
      return context_;
    }

    /// <summary>Format of values acceptable</summary>
    /// <remarks>
    /// <para>Not guaranteed to be set--it might just be general to the class.</para>
    /// <para>
    /// This <i>will</i> be set to something which can be used
    /// to set the validation in a UI when this validator is
    /// associated with each attribute of the bizObj after the 
    /// bizObj is finished being constructed.
    /// </para>
    /// </remarks>
    virtual public string pattern {
      // This stays null until setPatternMatch is called.
      get {return patternString_;}
    }
    virtual public Regex regexp {
      get {return regexp_;}
    }
    /// <summary>
    /// Internal details for exception messages, that
    /// wouldn't be available when preparing messages for
    /// the end user.
    /// </summary>
    public abstract string details(string prefix);
  }
}
