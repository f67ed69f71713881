/*
 * Base class for business rules, giving subclasses static access to the current application and to
 * its security manager's current principal.
 */
using System.Diagnostics;

using Swaf;
using Swaf.Security;

namespace Swaf.BizRule
{
	public class BaseBizRule
	{
		protected static IApplication App
		{
			get
			{
				return Application.currentApp;
			}
		}

		protected static ISecurityPrincipal CurrentPrincipal
		{
			get
			{
				Debug.Assert(App.securityMgr.currentPrincipal != null);
				return App.securityMgr.currentPrincipal;
			}
		}

		public BaseBizRule()
		{
		}
	}
}
