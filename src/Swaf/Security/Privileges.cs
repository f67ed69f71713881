/*
 * Privilege levels as integers: NotSet -1, None 0, rising to Delete 6.
 */
namespace Swaf.Security
{
	public enum Privileges
	{
		NotSet=-1, None=0,Derived=1,Execute=2, ReadOnly=3, Edit=4, Add=5,Delete=6,
	}
}
