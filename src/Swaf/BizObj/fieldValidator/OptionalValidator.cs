namespace Swaf.BizObj.fieldValidator
{
	using System;

    /// <summary>
    /// new functionality: FieldValidator which only calls another
    /// FieldValidator (the "inner" FieldValidator) when the field's
    /// value is non-empty.  Rationale is to ease the process of
    /// writing validation patterns -- for example, all empty
    /// strings qualify under the postalCode type pattern with this
    /// FieldValidator, whereas without it the BizObject user
    /// would have to use a pattern like "(six-digit postalcode)|\s*".
    /// </summary>
    [Serializable]
    public class OptionalValidator : FieldValidator
    {
        /// <summary>
        /// The FieldValidator to apply when the field being validated is non-empty.
        /// </summary>
        protected internal FieldValidator inner_;


        /// <summary>
        /// Registers an instance of this type as a prototype for creating instances of
        /// this type.
        /// </summary>
        /// <param name="app"></param>
        public static void register(IApplication app)
        {
            // The cast assumes the application's manager is the concrete BizObjManager; any other
            // type throws InvalidCastException.
            BizObjManager mgr = (BizObjManager) app.bizObjMgr;
            // The pattern matches "optional" followed by optional whitespace, then looks ahead for
            // ';' or end of string without consuming it.
            string example = "optional{optional-ws}({peek ;}|{peek-endstring})";
            // The prototype has no inner validator; registerPrototype returns a non-null message
            // when registration fails, which is only logged.
            string tmp = mgr.registerPrototype(example, new OptionalValidator("optional", null));
            if (tmp != null)
                Swaf.Application.currentApp.Log.println(99999,
                    "Unexpected problem during OptionalValidator static " + "init: " + tmp);
        }


        /// <summary>
        /// Validates the new value, newValue, of the field name.  Returns null if the new 
        /// value is valid and returns a message describing the problem if the new value 
        /// is invalid.
        /// </summary>
        /// <param name="bizObj">Business object that the name field belongs to.</param>
        /// <param name="name">The name of the field being tested.</param>
        /// <param name="newValue">The new value which we are testing.</param>
        /// <returns>a message describing the problem if newValue is invalid, null if
        /// it is valid.</returns>
        public override string validateNoThrow(IBizObj bizObj, String name,
            String newValue)
        {
            // Only a zero-length string counts as empty; whitespace-only values still go to the
            // inner validator. A null value throws here.
            if (newValue.Length == 0) return null;
            else return inner_.validateNoThrow(bizObj, name, newValue);
        }


        /// <summary>
        /// Not supported for this validator; reports a parse error.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        protected internal override FieldValidator create(String context,
            String a, String b, String c)
        {
            // Instances are not built through the three-string factory path, so reaching here is
            // treated as a parse error.
            parseError("Unexpected use of OptionalValidator.create(): " +
                       context);
            return null;
        }

        /// <summary>
        /// Creates instance of OptionalValidator that (potentially) wraps another
        /// FieldValidator.
        /// </summary>
        /// <param name="s">round-trip string for this field validator.</param>
        /// <param name="inner">the "inner" FieldValidator to hand off to when the 
        /// field value is non-empty.</param>
        public OptionalValidator(string s, FieldValidator inner) : base(s)
        {
            inner_ = inner;
        }


        /// <summary>
        /// Returns multiple lines identifying this FieldValidator's current configuration.
        /// Intended purpose is debugging.  Convention is to show the current field state
        /// in a concise summary, beginning with prefix, preferably not including prefix
        /// otherwise.  Does not end in newline.
        /// <b>Example usage</b>: if you call details("") on an IntegerRangeValidator
        /// with a min of 3 and a max of 5, you will get the string:
        /// <tt>IntegerRangeValidator("3 to 5") { min=3, max=5 }</tt>
        /// </summary>
        /// <param name="prefix">each line of the returned value should be preceded
        /// by prefix.</param>
        /// <returns>multiple lines identifying this FieldValidator's current
        /// configuration, the conventional intended purpose of which is debugging.</returns>
        public override System.String details(System.String prefix)
        {
            // The inner validator's details are indented one tab deeper and placed between braces,
            // giving a nested multi-line summary.
            return prefix + "OptionalValidator(\"" + this + "\") {\n" +
                inner_.details("\t" + prefix) + "\n" +
                prefix + "}";
        }
    }
}
