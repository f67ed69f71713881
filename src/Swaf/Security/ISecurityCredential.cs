/*
 * Settable user id, user domain and password strings.
 */
using Swaf.Container;

namespace Swaf.Security
{
	public interface ISecurityCredential
	{
		string UserId{set;get;}
		string UserDomain{set;get;}
		string Password{set;get;}
	}
}
