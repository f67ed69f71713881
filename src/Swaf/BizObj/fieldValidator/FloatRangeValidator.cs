/*
 * Checks that a field's text parses as a double inside an inclusive range. register adds three
 * prototype validators to the bizobj manager, one per pattern: a closed range, an upper bound
 * only, and a lower bound only. For the one-sided patterns the open end is set to double.MinValue
 * or double.MaxValue. create builds a validator from the two bound strings, treating an empty
 * string as an open end, and validateNoThrow returns an error message or null.
 */
using System;

namespace Swaf.BizObj.fieldValidator
{
    /// <summary>
    /// Validates float numbers that fall within a range.
    /// </summary>
    [Serializable]
    public class FloatRangeValidator : FieldValidator
    {
        /// <summary>
        /// Register validators that this class provides the default expression for.
        /// </summary>
        public static void register(IApplication app)
        {
            BizObjManager bom = (BizObjManager)app.bizObjMgr;
            reg(bom, "float{ws}({float}){ws}to{ws}({float})",           "float 3.1 to 5.2",       3.1,  5.2);
            // The empty () group captures nothing, so the constructor gets an empty first string
            // and sets min_ to double.MinValue.
            reg(bom, "float{optional-ws}<={optional-ws}()({float})",    "float <= 5.2",           double.MinValue, 5.2);
            // The trailing () leaves the second string empty, giving max_ = double.MaxValue.
            reg(bom, "float{optional-ws}>={optional-ws}({float})()",    "float >= 3.1",           3.1,  double.MaxValue);
        }

        protected internal static void reg(BizObjManager bizObjMgr, string pattern, string example, double min, double max)
        {
            bizObjMgr.registerPrototype(pattern, new FloatRangeValidator(example, min, max));
        }

        public override string validateNoThrow(IBizObj bizObj, string name, string newValue)
        {
            double d = 0;
            try
            {
                d = double.Parse(newValue);
            }
            catch (FormatException fe)
            {
                return "Invalid floating point number: " + fe.Message;
            }
            // Bounds are inclusive: with min 3.1 and max 5.2, the value 5.2 passes and 5.3 returns
            // the max message.
            if (d < min_)
            {
                return "Must be >= " + min_;
            }
            if (d > max_)
            {
                return "Must be <= " + max_;
            }
            return null;
        }

        protected internal override FieldValidator create(string context, string a, string b, string c)
        {
            return new FloatRangeValidator(context, a, b);
        }
        protected internal FloatRangeValidator(string context, string a, string b) : base(context)
        {
            if (a.Length == 0)
            {
                min_ = double.MinValue;
               max_ = toDouble(context, b);
            }
            else if (b.Length == 0)
            {
                min_ = toDouble(context, a);
                max_ = double.MaxValue;
            }
            else 
            {
                min_ = toDouble(context, a);
                max_ = toDouble(context, b);
            }
            if (min_ > max_)
            {
                // Reversed bounds, such as 5 to 3, are reported through parseError.
                parseError("min and max of range are backwards: " + context);
            }
        }

        protected internal FloatRangeValidator(string context, double min, double max) : base(context)
        {
            min_ = min;
            max_ = max;
        }

        public override string details(string prefix)
        {
            return prefix + "FloatRangeValidator(\"" + this + "\") { min=" + min_ + ", max=" + max_ + " }";
        }
        protected internal double min_, max_;
    }
}
