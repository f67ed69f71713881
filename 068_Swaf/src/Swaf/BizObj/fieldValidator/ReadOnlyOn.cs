using System;
using Swaf;

namespace Swaf.BizObj.fieldValidator
{
    /// <summary>Validates that a field's should not be set at all.
    /// <seealso cref="IBizObj.setError"/>,</seealso> <seealso cref="ErrorNonBlank"/>,
    /// <seealso cref="IBizObj.set0Fields"/></summary>
    [Serializable]
    public class ReadOnlyOn:FieldValidator
    {
        #region static utilities
        /// <summary>Register the pattern handler.</summary>
        public static void register(IApplication app) {
            BizObjManager bizObjMgr = ((BizObjManager)app.bizObjMgr);
			// Prototypes match the readOnlyOn pattern with balanced parentheses; create then
			// builds instances from it.
			bizObjMgr.registerPrototype("readOnlyOn{balanced()}", new ReadOnlyOn("ReadOnlyOn()"));
        }

        #endregion

        /// <summary>ctor</summary>
        /// <param name="context">The context of <paramref>bizObj</paramref>
        /// passed to <see cref="validate"/> that can be acted on transactionally.</param>
        public ReadOnlyOn(string context):base(context) {
        }

        /// <summary>Initializes an instance of the class and returns that instance based
        /// on the params passed.
        /// </summary>
        /// <param name="context">The context of <paramref>bizObj</paramref>
        /// passed to <see cref="validate"/> that can be acted on transactionally.</param>
        /// <param name="a">unused - reserved for future use.</param>
        /// <param name="b">unused - reserved for future use.</param>
        /// <param name="c">unused - reserved for future use.</param>
        /// <returns>The instance configured appropriately for the <paramref>context</paramref>
        /// specified.</returns>
        protected internal override FieldValidator create(string context, string a, string b, string c) {
            return new ReadOnlyOn(context);
        }

        /// <summary>Validation - we cannot set the value on the given biz obj.</summary>
        /// <param name="bizObj">The biz obj that might be adjusted inside the transaction started by <see cref="BizObjManager.validate"/></param>
        /// <param name="name">The field's name that might be adjusted d/t the transaction we started (NameAddress)</param>
        /// <param name="newValue">The new string value to attempt to set.</param>
        public override string validateNoThrow(IBizObj bizObj, string name, string newValue) {
            // Always returns null, so this validator never reports an error on its own.
            return null; // always succeeds since to trigger this normally we would have to fail below.
        }

        /// <summary>Constructs a display of a pending instance describing this instance at configuration time
        /// that can be used for display purposes.  Could be used for Enterprise Architecture
        /// tools as well.</summary>
        /// <param name="prefix">Assume that this will grow over the life of the method, and could 
        /// be used for multiple instances</param> 
        /// <returns>a nicely formatted representation of this object</returns>
        public override string details(string prefix) {
            return prefix + "ReadOnlyOn()";
        }
    }
}
