/*
 * Checks that a field value's length lies between a minimum and a maximum, both inclusive.
 * register installs prototype validators under text patterns. The create path then parses the
 * matched groups: an operator in a and integers in b and c. Those groups become the bounds, which
 * are checked for order and sign.
 */
using System;

using Swaf;
using Swaf.BizObj.fieldValidator;

namespace Swaf.BizObj.fieldValidator
{
    [Serializable]
    public class LengthValidator : FieldValidator
    {
        protected internal int min_;
        protected internal int max_;

        public static void register(IApplication app)
        {
            BizObjManager a = (BizObjManager)(app.bizObjMgr);
            // Each registration pairs a pattern with example text and the prototype's bounds.
            reg(a, "length{ws}()({integer}){ws}to{ws}({integer})", "length 5 to 7", 5, 7);
            reg(a, "length{optional-ws}(==){optional-ws}({integer})", "length == 5", -int.MaxValue, 5);
            reg(a, "length{optional-ws}(<=){optional-ws}({integer})", "length <= 5", -int.MaxValue, 5);
            reg(a, "length{optional-ws}(>=){optional-ws}({integer})", "length >= 5", 5, int.MaxValue);
            reg(a, "not-empty", "not-empty", 1, int.MaxValue);
        }
        protected internal static void reg(BizObjManager bizObjMgr, string pattern, string example, int min, int max)
        {
            bizObjMgr.registerPrototype(pattern, new LengthValidator(example, min, max));
        }


        /// <summary>
        /// Returns null when the length is in range, otherwise a message. For min 5 and max 7,
        /// "abc" (length 3) gives "Must not be shorter than 5 chars". newValue must not be null.
        /// </summary>
        public override string validateNoThrow(IBizObj bizObj, string name, string newValue)
        {
            int a = newValue.Length;
            if (a < min_)
            {
                return "Must not be shorter than " + min_ + " chars";
            }
            else if (a > max_)
            {
                return "Must not be longer than " + max_ + " chars";
            }
            return null;
        }

        protected internal override FieldValidator create(string context, string a, string b, string c)
        {
            return new LengthValidator(context, a, b, c);
        }

        protected internal LengthValidator(string context, string a, string b, string c)
              : base(context)
        {
            // With no captured groups (the "not-empty" form), the bounds become 1 to int.MaxValue.
            if (Cmn.IsEmpty(a) && Cmn.IsEmpty(b) && Cmn.IsEmpty(c))
            {
                min_ = 1;
                max_ = int.MaxValue;
            }
            else if (a.Equals(""))
            {
                // The "to" form captures an empty operator, so "length 5 to 7" gives b "5" and c
                // "7".
                min_ = toInt(context, b);
                max_ = toInt(context, c);
            }
            else if (a.Equals("=="))
            {
                min_ = toInt(context, b);
                max_ = min_;
            }
            else if (a.Equals(">="))
            {
                min_ = toInt(context, b);
                max_ = int.MaxValue;
            }
            else if (a.Equals("<="))
            {
                // A "<=" bound has no lower limit other than 0.
                min_ = 0;
                max_ = toInt(context, b);
            }
            else
            {
                parseError("unknown name: " + context);
            }

            // These checks run after every branch, so "length 7 to 5" or a negative number is
            // reported through parseError.
            if (min_ > max_)
            {
                parseError("min and max lengths are backwards: " + context);
            }

            if (min_ < 0 || max_ < 0)
            {
                parseError("unexpected negative number: " + context);
            }
        }

        /// <summary>
        /// This constructor stores the bounds as given, without the order or sign checks of the
        /// parsing constructor.
        /// </summary>
        protected internal LengthValidator(string context, int min, int max)
                : base(context)
        {
            min_ = min;
            max_ = max;
        }

        public override string details(string prefix)
        {
            return prefix + "LengthValidator(\"" + this + "\") { "
                            + "min=" + min_ + ", max=" + max_ + " }";
        }
    }
}
