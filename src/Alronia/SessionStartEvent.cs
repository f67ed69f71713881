using Swaf;

namespace Alronia
{
	/// <summary>
	/// The SessionStart application event (configFiles/Site.xml): a new session app starts signed in as
	/// its company's anonymous user (rule sessionStartLoginAnonUser), so that its state can be saved.
	/// </summary>
	public class SessionStartEvent
	{
		public void sessionStart(IApplication app)
		{
			app.ruleMgr.execute("sessionStartLoginAnonUser");
		}
	}
}
