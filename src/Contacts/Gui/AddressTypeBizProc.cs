/*
 * Configures the generic business process for AddressType objects: it names the list, update and
 * delete rules, requires the Edit privilege, and calls the list rule for any parent with no
 * arguments.
 */
using System;
using Swaf.Gui;
using Swaf.Security;
using Swaf.BizObj;

namespace Contacts.Gui
{
	/// <summary>
	/// Summary description for AddressTypeBizProc.
	/// </summary>
	public class AddressTypeBizProc : BaseBusinessProcess
	{
		public AddressTypeBizProc( ActiveBizProc procState ) 
			: base( procState ) { }

		#region Settings
		protected override void setupRuleNames()
		{
			// associate function names to Biz Rule names
			this.m_getBizObjListRule		= "getAddressTypes";
			this.m_updateBizObjRule			= "updateAddressType";
			this.m_deleteBizObjRule			= "deleteAddressType";
		}

		public override Privileges CurrentEditPrivilege
		{
			get{ return Privileges.Edit; }
		}
		#endregion

		protected override string BizObjTypeName
		{
			get { return "AddressType"; }
		}

		/// <summary>
		/// Parent id and filter/sort are ignored, so every call passes the list rule the same
		/// shared empty argument array.
		/// </summary>
		protected override Object[] getBizObjListRuleParameters( Object parentId, IBizObj filterSort )
		{
			return s_emtpy;
		}

		protected override bool shouldCallGetBizObjListRule(Object parentBizObjId)
		{
			return true;
		}
	
		#region Members
		private static Object[] s_emtpy = new object[] { };
		#endregion
	}
}
