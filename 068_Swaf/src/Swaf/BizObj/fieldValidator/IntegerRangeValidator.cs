/*
 * Checks that a field's text parses as a 64-bit integer inside an inclusive range, and returns an
 * error message instead of throwing. register adds three prototypes to the BizObjManager, each
 * under a pattern: a closed range, an upper bound only and a lower bound only. create builds a new
 * validator from a context string and two bound strings. The string constructor fills a missing
 * bound with Int64.MinValue+1 or Int64.MaxValue.
 */
using System;

using Swaf;

using Swaf.BizObj;
using Swaf.DataType;

using Swaf.BizObj.datatype;

namespace Swaf.BizObj.fieldValidator
{
    /// <summary>
    /// IntegerRangeValidator verifies Integer values.
    /// </summary>
    [ Serializable() ] public class IntegerRangeValidator : FieldValidator
    {
        /// <summary>
        /// Inclusive bounds checked by validateNoThrow; for the prototype "integer 3 to 5" they are
        /// 3 and 5.
        /// </summary>
        protected internal long min_;
        protected internal long max_;

        //---------------------------------------------------------------------------------------
        // instances

        public static void register(IApplication app)
        {
            BizObjManager bizObjMgr = (BizObjManager) app.bizObjMgr;

            // Each prototype keeps its example text as its context. The <= and >= forms use the
            // same open-end values that the string constructor uses.
            reg(bizObjMgr, "integer{ws}({integer}){ws}to{ws}({integer})", "integer 3 to 5", 3L, 5L);
            reg(bizObjMgr, "integer{optional-ws}<={optional-ws}()({integer})", "integer <= 5", Int64.MinValue+1, 5L);
            reg(bizObjMgr, "integer{optional-ws}>={optional-ws}({integer})()", "integer >= 3", 3L, Int64.MaxValue);
        }


        protected internal static void reg(BizObjManager bizObjMgr, String pattern, String example, long min, long max)
        {
            bizObjMgr.registerPrototype(pattern, new IntegerRangeValidator(example, min, max));
        }


        ///<summary>
        /// Validate the field value without throwing an exception.
        /// Returns the error message if there is an error, null if no error. This is used by the MVC web servers.
        /// </summary>
        public override String validateNoThrow(IBizObj bizObj, String name, String newValue)
        {
            long newv = 0;

            try
            {
                // Int64.Parse uses the current culture. A null newValue raises
                // ArgumentNullException, which neither catch below handles.
                newv = Int64.Parse(newValue);
            }
            catch (FormatException e)
            {
                return "Invalid integer: " + e.Message;
            }
            catch (OverflowException e)
            {
                return "Invalid integer: " + e.Message;
            }

            // Trace for "integer 3 to 5": "2" returns "Must be >= 3", "7" returns "Must be <= 5",
            // and "3" and "5" pass and give null.
            if (newv < min_)
            {
                return "Must be >= " + min_;
            }

            if (newv > max_)
            {
                return "Must be <= " + max_;
            }

            return null;
        }

        /// <summary>
        /// The third captured string c is not used; a and b become the lower and upper bound.
        /// </summary>
        protected internal override FieldValidator create(String context, String a, String b, String c)
        {
            return new IntegerRangeValidator(context, a, b);
        }


        //----------------------------------------------------------------------
        // constructors

        protected internal IntegerRangeValidator(String context, String a, String b)
            : base(context)
        {
            // An empty a means no lower bound and an empty b means no upper bound. If both are
            // empty, the first branch runs and toLong receives the empty b.
            if (a.Length == 0)
            {
                min_ = Int64.MinValue+1;
                max_ = toLong(context, b);
            }
            else if (b.Length == 0)
            {
                min_ = toLong(context, a);
                max_ = Int64.MaxValue;
            }
            else
            {
                min_ = toLong(context, a);
                max_ = toLong(context, b);
            }

            // Equal bounds are allowed and accept exactly one value.
            if (min_ > max_)
            {
                parseError("min and max of range are backwards: " + context);
            }
        }
        
        protected internal IntegerRangeValidator(String context, long min, long max)
            : base(context)
        {
            min_ = min;
            max_ = max;
        }

        public override String details(String prefix)
        {
            return prefix + "IntegerRangeValidator(\"" + this + "\") { min=" + min_ + ", max=" + max_ + " }";
        }
    }
}
