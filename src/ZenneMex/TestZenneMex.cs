/*
 * A concrete ZenneMex variant whose options use the Test business object type.
 */
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.Xml;
using Swaf;

namespace ZenneMex {
	public class TestZenneMex : BaseZenneMex {

		#region property accessors
		public override string OptionsBizObjType { get { return "Test"; } }
		#endregion
	}
}
