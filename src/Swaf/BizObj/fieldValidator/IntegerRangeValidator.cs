namespace Swaf.BizObj.fieldValidator
{
    using System;

    /// <summary>
    /// Example implementation of FieldValidatorPrototype which is not actually
    /// a singleton class type.  See FieldValidator docs.
    /// </summary>
    [Serializable]
    public class IntegerRangeValidator : FieldValidator
    {
        /// <summary>
        /// The minimum value this field should hold.
        /// </summary>
        protected internal long min_;

        /// <summary>
        /// The maximum value this field should hold.
        /// </summary>
        protected internal long max_;


        /// <summary>
        /// Registers prototypes for creating instances of IntegerRangeValidator
        /// using the BizObjManager that corresponds to the passed IApplication.
        /// This is usually only called once by infrastructure code.
        /// </summary>
        /// <param name="app"></param>
        public static void register(IApplication app)
        {
            BizObjManager mgr = (BizObjManager) app.bizObjMgr;
            // The two groups in each pattern become a and b in create; an empty group means that
            // side is unbounded.
            reg(mgr, "integer{ws}({integer}){ws}to{ws}({integer})", "integer 3 to 5", 3, 5);
            // The lower bound uses MinValue + 1, matching what the string constructor sets when a
            // is empty.
            reg(mgr, "integer{optional-ws}<={optional-ws}()({integer})", "integer <= 5", long.MinValue+1, 5);
            reg(mgr, "integer{optional-ws}>={optional-ws}({integer})()", "integer >= 3", 3, long.MaxValue);
        }

        // help break up overly long lines in the above static register() method
        /// <summary>
        /// An internal helper method allowing for easier definition of system
        /// prototypes for this FieldValidator.
        /// </summary>
        /// <param name="bizObjMgr"></param>
        /// <param name="pattern">the pattern string that identifies this BizRule to the
        /// FieldValidatorFactory.</param>
        /// <param name="example">A valid round trip string for this BizRule.</param>
        /// <param name="min">see IntegerRangeValidator(string context, long min, long max)</param>
        /// <param name="max">see IntegerRangeValidator(string context, long min, long max)</param>
        protected internal static void reg(BizObjManager bizObjMgr, System.String pattern,
            System.String example, long min, long max)
        {
            // The registration result is discarded, unlike OptionalValidator which logs a failure.
            bizObjMgr.registerPrototype(pattern, new IntegerRangeValidator(example, min, max));
        }

        /// <summary>
        /// Validates the new value, newValue, of the field name.  Returns null if the new value
        /// is valid and returns a message describing the problem if the new value is invalid.
        /// </summary>
        /// <param name="bizObj">Business object that the name field belongs to.</param>
        /// <param name="name">The name of the field being tested.</param>
        /// <param name="newValue">The new value which we are testing.</param>
        /// <returns>a message describing the problem if newValue is invalid, null if
        /// it is valid.</returns>
        public override System.String validateNoThrow(IBizObj bizObj, System.String name,
            System.String newValue)
        {
            long n = 0;
            try
            {
                // Parse accepts an optional sign and surrounding whitespace; non-numeric text and
                // values beyond the long range are both reported as messages rather than thrown.
                n = System.Int64.Parse(newValue);
            }
            catch (System.FormatException fe)
            {
                return "Invalid integer: " + fe.Message;
            }
            catch (System.OverflowException oe)
            {
                return "Invalid integer: " + oe.Message;
            }
            // Both bounds are inclusive: with min 3 and max 5, the values 3 and 5 pass and 6
            // returns "Must be <= 5".
            if ((n < min_)) return "Must be >= " + min_;
            else if ((n > max_)) return "Must be <= " + max_;
            else return null;
        }

      
        /// <summary>
        /// Returns a new instance of this class representing a constraint
        /// defined by the passed values a and b.  The values of a and b
        /// define the minimum (if a is non-empty) and maximum (if b is
        /// non-empty) of the constraint.  c is ignored.
        /// </summary>
        /// <param name="context">round-trip string for this field validator</param>
        /// <param name="a">if non-empty, the minimum bound of this constraint.</param>
        /// <param name="b">if non-empty, the maximum bound of this constraint.</param>
        /// <param name="c">ignored</param>
        /// <returns>a new instance of this class representing a constraint
        /// defined by the passed values a and b.</returns>
        protected internal override FieldValidator create(System.String context, System.String a,
            System.String b, System.String c)
        {
            return new IntegerRangeValidator(context, a, b);
        }

        /// <summary>
        /// Constructs new instance having min_ and max_ defined by passed 
        /// values a and b respectively.  At least one of a or b must 
        /// be non-empty.  If a is empty, then min_ = long.MinValue + 1.  If b is
        /// empty, then max_ = long.MaxValue.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="a">if non-empty, the new value of this instances's min variable</param>
        /// <param name="b">if non-empty, the new value of this instances's max variable</param>
        protected internal IntegerRangeValidator(string context, System.String a, System.String b) : base(context)
        {
            // When both a and b are empty, the first branch runs and toLong receives an empty b,
            // so at least one bound must be present.
            if (a.Length == 0)
            {
                // Uses MinValue + 1 rather than MinValue for an open lower bound, the same value
                // the register method passes.
                min_ = long.MinValue+ 1;
                max_ = toLong(context, b);
            }
            else if (b.Length == 0)
            {
                min_ = toLong(context, a);
                max_ = long.MaxValue;
            }
            else
            {
                min_ = toLong(context, a);
                max_ = toLong(context, b);
            }
            // Equal bounds are allowed and accept exactly one value; only min greater than max is
            // rejected.
            if (min_ > max_) parseError("min and max of range are backwards: " + context);
        }

        /// <summary>
        /// Constructs new instance having parameters min_ and max_ defined by 
        /// passed values min and max.  When min is equal to long.MinValue, 
        /// min_ is unbounded with respect to its minimum value.  When max 
        /// is equal to long.MaxValue, max_ is unbounded with respect to 
        /// its maximum value.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="min">the value of this instance's min_ variable</param>
        /// <param name="max">the value for this instance's max_ variable</param>
        protected internal IntegerRangeValidator(string context, long min, long max) : base(context)
        {
            // No ordering check here, unlike the string constructor; callers must pass min <= max.
            min_ = min;
            max_ = max;
        }

        /// <summary>
        /// Returns multiple lines identifying this FieldValidator's current configuration.
        /// Intended purpose is debugging.  Convention is to show the current field state in a
        /// concise summary, beginning with prefix, preferably not including prefix otherwise.
        /// Does not end in newline.
        /// <b>Example usage</b>: if you call details("") on an IntegerRangeValidator with
        /// a min of 3 and a max of 5, you will get the string:
        /// <tt>IntegerRangeValidator("3 to 5") { min=3, max=5 }</tt>
        /// </summary>
        /// <param name="prefix">each line of the returned value should be preceded
        /// by prefix.</param>
        /// <returns>multiple lines identifying this FieldValidator's current
        /// configuration, the conventional intended purpose of which is debugging.</returns>
        public override String details(String prefix)
        {
            // Relies on the base class's ToString to print the round-trip string, giving for
            // example IntegerRangeValidator("integer 3 to 5") { min=3, max=5 }.
            return prefix + "IntegerRangeValidator(\"" + this +
                   "\") { min=" + min_ + ", max=" + max_ + " }";
        }
    }
}
