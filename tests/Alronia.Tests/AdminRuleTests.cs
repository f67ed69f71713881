/*
 * Signs a test class in as the admin of the seeded company and gives it helpers for running rules.
 * The constructor builds an authenticated User for Main, wraps it in a principal that holds each
 * named app function at Delete privilege, and makes that principal current. Dispose restores the
 * principal that was current before. run executes a rule and turns a failure into an exception,
 * and fresh makes a name no other run has used.
 */
using System;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;
using BGuid = Swaf.BGuid;

namespace Alronia.Tests
{
	/// <summary>Tests whose rules run through the application as the signed-in admin of the seeded company,
	/// allowed the app functions the test class names.</summary>
	public abstract class AdminRuleTests : IDisposable
	{
		/// <summary>
		/// This initializer runs before the constructor body replaces the current principal, so
		/// Dispose gets back the one that was in place before the test.
		/// </summary>
		readonly ISecurityPrincipal m_before = App.securityMgr.currentPrincipal;

		protected static IApplication App { get { return TestSite.App; } }
		protected static readonly BGuid.Guid Main = new BGuid.Guid("c0000000-0000-4000-8000-000000000001");
		protected static readonly BGuid.Guid Admin = new BGuid.Guid("a0000000-0000-4000-8000-000000000001");

		protected AdminRuleTests(params string[] appFunctions)
		{
			IBizObj user = App.bizObjMgr.create("User");
			user.put("id", Admin);
			user.put("userName", "admin");
			user.put("password", "admin");
			user.put("companyId", Main);
			user.put("activeCompanyId", Main);
			user.put("authenticated", true);
			ISecurityPrincipal p = App.securityMgr.createPrincipal("admin", user, null);
			// With none named the principal gets no AppFunctions set at all.
			if (appFunctions.Length > 0)
			{
				FlexiMap functions = new FlexiMap();
				foreach (string f in appFunctions)
					functions.put(f, Privileges.Delete);
				p.resourceSets.put("AppFunctions", functions);
			}
			App.securityMgr.currentPrincipal = p;
		}

		public virtual void Dispose()
		{
			App.securityMgr.currentPrincipal = m_before;
		}

		protected static object run(string rule, params object[] args)
		{
			IResults r = App.ruleMgr.execute(rule, args);
			// A rule failure comes back inside the results, not as a thrown exception, so it is
			// rethrown here with the rule name and the original as inner exception. This is why
			// tests can use Assert.Throws<Exception> on a failing rule.
			if (r.ExceptionInfo != null)
				throw new Exception(rule + " failed", r.ExceptionInfo);
			return r.CallResults;
		}

		protected static string fresh(string prefix)
		{
			// For example, fresh("Top") gives "Top" followed by the first ten hex digits of a new
			// Guid, so titles and names from earlier runs do not collide.
			return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
		}
	}
}
