/*
 * Checks a string field's length against an inclusive minimum and maximum taken from rule text
 * such as "length 5 to 7", "length <= 5" or "not-empty". register stores one prototype per rule
 * pattern with the business-object manager. The prototype's create forwards the captured operator
 * and numbers to the parsing constructor, which sets min_ and max_. validateNoThrow then compares
 * each new value's length against those bounds.
 */
using System;
using Swaf.Container;

namespace Swaf.BizObj.fieldValidator
{
  /**
    * Field must be within this range
    * <p>
    * Examples:
    * <pre>
    * length 5 to 7 // at least 5 chars but no more than 7
    * length == 5   // exactly 5 chars
    * length <= 5   // between 0 and 5 chars
    * length >= 5   // 5 chars and above
    * not-empty     // 1 char and above
    * </pre>
    */
  [Serializable]
  public class LengthValidator : FieldValidator
  {
    /// <summary>
    /// Inclusive bounds; Int32.MaxValue stands for no upper limit.
    /// </summary>
    protected internal int min_, max_;

    public static void register(IApplication app)
    {
      BizObjManager mgr = (BizObjManager)app.bizObjMgr;
      // The empty first group keeps this pattern's captures in the same operator, number, number
      // layout as the other patterns, and the parsing constructor reads an empty operator as a
      // from-to range.
      reg(mgr, "length{ws}()({integer}){ws}to{ws}({integer})",  "length 5 to 7",    5,           7);
      reg(mgr, "length{optional-ws}(==){optional-ws}({integer})", "length == 5", -Int32.MaxValue, 5);
      reg(mgr, "length{optional-ws}(<=){optional-ws}({integer})", "length <= 5", -Int32.MaxValue, 5);
      reg(mgr, "length{optional-ws}(>=){optional-ws}({integer})", "length >= 5", 5, Int32.MaxValue);
      reg(mgr, "not-empty", "not-empty", 1, Int32.MaxValue);
    }

    protected internal static void reg(BizObjManager bizObjMgr, string pattern, string example, int min, int max)
    {
      bizObjMgr.registerPrototype(
          pattern,
          new LengthValidator(example,min,max));
    }

    public override string validateNoThrow(IBizObj bizObj, string name, string newValue)
    {
      // Example with min_ 5 and max_ 7: "abc" has length 3, fails the first test and yields "Must
      // not be shorter than 5 chars", while "abcdef" passes both tests and yields null, which
      // means valid.
      int newLen = newValue.Length;
      if (newLen < min_)
        return "Must not be shorter than " + min_ + " chars";
      if (newLen > max_)
        return "Must not be longer than " + max_ + " chars";

      return null;
    }

    protected internal override FieldValidator create(string context,
                                                  string a, string b, string c)
    {
      return new LengthValidator(context, a, b, c);
    }

    protected internal LengthValidator(string context, string a, string b, string c)
      : base(context)
    {
      // With no captures at all, as for "not-empty", the bounds become 1 to Int32.MaxValue.
      if (Cmn.IsEmpty(a) && Cmn.IsEmpty(b) && Cmn.IsEmpty(c))
      {
        min_ = 1;
        max_ = Int32.MaxValue;
      }
      else if (a.Equals(""))
      {
        min_ = FieldValidator.toInt(context, b);
        max_ = FieldValidator.toInt(context, c);
      }
      else if (a.Equals("=="))
      {
        min_ = FieldValidator.toInt(context, b);
        max_ = min_;
      }
      else if (a.Equals(">="))
      {
        min_ = FieldValidator.toInt(context, b);
        max_ = Int32.MaxValue;
      }
      else if (a.Equals("<="))
      {
        min_ = 0;
        max_ = FieldValidator.toInt(context, b);
      }
      else
      {
        FieldValidator.parseError("unknown name: " + context);
      }
      // Both checks run after every branch, so "length 7 to 5" is reported as backwards and
      // "length <= -1" as negative.
      if (min_ > max_)
        FieldValidator.parseError("min and max lengths are backwards: " + context);
      if (min_ < 0 || max_ < 0)
        FieldValidator.parseError("unexpected negative number: " + context);
    }

    /// <summary>
    /// Used for the registered prototypes; it takes the bounds as given, without the order and sign
    /// checks.
    /// </summary>
    protected internal LengthValidator(string context, int min, int max) : base(context)
    {
      min_ = min;
      max_ = max;
    }

    public override string details(string prefix)
    {
      return prefix+"LengthValidator(\""+this+"\") { min="+min_+", max="+max_+" }";
    }
  }
}
