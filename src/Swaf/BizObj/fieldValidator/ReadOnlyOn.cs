using System;
using Swaf.Container;

namespace Swaf.BizObj.fieldValidator
{
	/// <summary>
	/// <p>
	/// If this is attached to a field it will set that field to read only in
	/// the PropertyDefinition of the BizObj to which it is attached.
	/// </p>
	/// </summary>
	[Serializable]
	public class ReadOnlyOn : FieldValidator
	{
		public static void register(IApplication app)
		{
			// Hook ourselves up as a function fieldValidator
			BizObjManager bizManager = (BizObjManager)app.bizObjMgr;
			// One prototype is registered. Each use goes through create, which keeps only the
			// context and ignores a, b and c.
			bizManager.registerPrototype("readOnlyOn{balanced()}",new ReadOnlyOn("ReadOnlyOn()"));
		}

		public ReadOnlyOn(string context):base(context)
		{
		}

		/// <summary>
		/// Always null, so any value passes.
		/// </summary>
		public override string validateNoThrow(IBizObj bizObj, string name, string newValue)
		{
			// The fieldValidator never returns an error.
			return null;
		}

		protected internal override FieldValidator create(string context, string a, string b, string c)
		{
			return new ReadOnlyOn(context);
		}

		public override string details(string prefix)
		{
			return prefix + "ReadOnlyOn()";
		}
	}
}
