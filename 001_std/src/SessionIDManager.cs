using System.Web;
using System.Web.SessionState;

/// <summary>
/// Keeps the session id the browser sends when its session is no longer in memory, as ASP.NET does
/// with cookies (Mono makes a new one): AspNetGlobal then finds the state saved under that id
/// (DA.Alronia.GetSessionState) and restores it. web.config names it (sessionIDManagerType).
/// </summary>
public class AlroniaSessionIDManager : SessionIDManager {
	public override string CreateSessionID(HttpContext context) {
		return GetSessionID(context) ?? base.CreateSessionID(context);
	}
}
