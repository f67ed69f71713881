/*
 * Configuration handler for the SessionManagement element that sets the static session timeout and
 * multi-session flag on RemotingRuleMgrCall. registerForConfig must run first so the config
 * manager later calls executeBefore for that element.
 */
using System;

namespace Swaf.Call
{
	/// <summary>
	/// Summary description for MultiSessionSupport.
	/// </summary>
	public class MultiSessionSupport : Swaf.Config.ConfigHandler, Swaf.Config.IConfigPartner
	{
		protected static string[ ] s_legalAttributes = new string[ ] { "multisession", "sessiontimeout" };

		//Constructors...
		public MultiSessionSupport()
		{
		}
		//YES, leave this one for the factory....
		public MultiSessionSupport( IApplication app ) : base()
		{
		}

		//Register during configuration...
		#region ConfigHandler
		public override void executeBefore( Swaf.Config.IConfigElement configInfo  )
		{
			IApplication app = (IApplication)configInfo.Context[ "app" ];
			// Attributes other than multisession and sessiontimeout are rejected before any value
			// is read.
			configInfo.checkIllegalAttributes( s_legalAttributes ); 
			
			string valMultiSession = configInfo.getAttribute( "multisession" );
      string valSessionTimeout = configInfo.getAttribute( "sessiontimeout" );

			//RemotingRuleMgrCall
			RemotingRuleMgrCall.SessionTimeout = valSessionTimeout != null && valSessionTimeout != "" ? valSessionTimeout : "expire in 10 minutes";
			// Missing or empty attributes fall back to a ten-minute timeout text and false. A
			// multisession value that isn't a boolean string makes Convert.ToBoolean throw.
			RemotingRuleMgrCall.UseMultiSession = valMultiSession != null && valMultiSession != "" ? Convert.ToBoolean( valMultiSession ) : false;
			// Logs the raw attribute values, so defaulted settings show as blank or null.
			Application.currentApp.Log.println( Application.VERBOSE_STARTUP_LOG_LEVEL, "Defined RemotingRuleMgrCall: sessionTimeout={0} and multiSession={1}", valSessionTimeout, valMultiSession );
    }
    #endregion

		#region IConfigPartner
		public void checkConfigStatus()
		{
		}

		public void registerForConfig( Swaf.Config.IConfigManager config )
		{
			config.registerHandler( "...<SessionManagement>", this );
		}
		#endregion
	}
}
