using System;

namespace Swaf.BizObj.fieldValidator
{
	// OneOfDList
	// Validates that value exists in the null delim list.
	// There is no validation done since the BizObj uses a ComboBox to display
	// that is NOT editable, the options come from the DList.
	[Serializable]
	public class OneOfDList : FieldValidator
	{
		public OneOfDList (string context)
			: base (context)
		{}

		//
		// These methods implement the Prototype
		//
		public static void register (Swaf.IApplication app)
		{
			// The cast requires app.bizObjMgr to be a BizObjManager, or it throws
			// InvalidCastException.
			BizObjManager bom = (BizObjManager)app.bizObjMgr;
			// register a singleton, don't need a factory
			bom.registerPrototype ("oneOfDList{balanced()}", new OneOfDList ("oneOfDList()"));
		}

		/// <summary>
		/// A new instance per use keeps each use's context for ToString.
		/// </summary>
		protected internal override FieldValidator create (string context, string a, string b, string c)
		{ return new OneOfDList (context); }

		//
		// These methods implement abstract methods defined in FieldValidator
		//
		public override string validateNoThrow (IBizObj bizObj, string name, string newValue)
		{ return null; }
		public override string details (string prefix)
		{ return prefix + "OneOfDList()"; }
	}
}
