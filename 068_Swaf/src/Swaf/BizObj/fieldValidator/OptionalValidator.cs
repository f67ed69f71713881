/*
 * Lets an empty value pass and hands any other value to a wrapped validator. The prototype is
 * registered with a null inner validator. Its create rejects direct use through parseError.
 */
using System;

using Swaf;

namespace Swaf.BizObj.fieldValidator
{
    [Serializable]
    public class OptionalValidator : FieldValidator
    {
        protected internal FieldValidator inner_;

        public static void register(IApplication app)
        {
            BizObjManager a = (BizObjManager)(app.bizObjMgr);
            string pattern = "optional{optional-ws}({peek ;}|{peek-endstring})";
            // registerPrototype returns an error text or null; a problem is logged and not thrown.
            string err = a.registerPrototype(pattern,
                                             new OptionalValidator("optional", (FieldValidator)null));
            if (err != null)
            {
                Application.currentApp.Log.println(99999, "Unexpected problem during OptionalValidator static init: " + err);
            }
        }


        public override string validateNoThrow(IBizObj bizObj, string name, string newValue)
        {
            if (newValue.Length == 0)
            {
                return null;
            }
            // inner_ must be set here; the registered prototype holds null.
            return inner_.validateNoThrow(bizObj, name, newValue);
        }

        protected internal override FieldValidator create(string context, string a, string b, string c)
        {
            parseError("Unexpected use of OptionalValidator.create(): " + context);
            return null;
        }


        public OptionalValidator(string s, FieldValidator inner)
              : base(s)
        {
            inner_ = inner;
        }

        public override string details(string prefix)
        {
            // Nests the inner validator's details one tab deeper inside braces.
            return prefix + "OptionalValidator(\"" + this + "\") {\n"
                   + inner_.details("\t" + prefix)
                   + "\n" + prefix + "}";
        }
    }
}
