using Swaf.BizObj;
using Guid = Swaf.BGuid.Guid;

namespace Swaf.RestServices
{
	/// <summary>
	/// Base of the site's REST service handlers: gives them the current application and the
	/// active company of the signed-in user.
	/// </summary>
	public abstract class BaseRestServiceHandler : IRestServiceHandler
	{
		public abstract RestServiceCallResponse getResponse(RestServiceCallRequest req);

		protected static IApplication App { get { return Application.currentApp; } }

		protected static IBizObj CurrentUser { get { return App.securityMgr.currentPrincipal == null ? null : App.securityMgr.currentPrincipal.additionalInfo as IBizObj; } }

		protected static Guid ActiveCompanyId { get { return CurrentUser == null ? null : (Guid)CurrentUser.get("activeCompanyId"); } }
	}
}
