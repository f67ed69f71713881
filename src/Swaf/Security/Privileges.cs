namespace Swaf.Security
{
	/// <summary>
	/// Ordered so a larger value allows more; NotSet is negative to mark no value.
	/// </summary>
	public enum Privileges
	{
		NotSet=-1, None=0,Derived=1,Execute=2, ReadOnly=3, Edit=4, Add=5,Delete=6,
		INVALID_PRIV=NotSet,
		NONE=None, NoAccess=None, Noaccess=None, noAccess=None, NO_PRIVILEGE=None, ForbiddenAccess=None,
		execute=Execute,
		Read=ReadOnly, READ=ReadOnly, readOnly=ReadOnly, eReadOnly=ReadOnly, View=ReadOnly, UseReadVerb=ReadOnly, ViewAllAllowed=ReadOnly, Browse=ReadOnly, Normal=ReadOnly,
		Update=Edit, UpdateOnly=Edit, readUpdate=Edit, Write=Edit, WRITE=Edit, WriteOnly=Edit, ReadWrite=Edit, Modify=Edit, modify=Edit, ModifyPrivilege=Edit, Alter=Edit, Save=Edit,
		EditSettings=Edit, EditPriv=Edit, ChangeVerb=Edit, ViewAndModify=Edit, DataEdit=Edit, ContentEditable=Edit, AddChanges=Edit, reportWrite=Edit, restricted=Edit, ExecuteAdvanced=Edit,
		// CanEdit tests >= AddOnly, so it must not rise above Edit.
		AddOnly=Edit,
		Create=Add, create=Add, AddUpdate=Add, readUpdateInsert=Add, Import=Add,
		DELETE=Delete, _DELETE=Delete, AddUpdateDelete=Delete, notificationUpdate=Delete, FullAccess=Delete, Admin=Delete, AllShortNoApprove=Delete
	}
}
