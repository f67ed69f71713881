using Alronex.Logging;

using Alronex.BizObj;
using Alronex.Container;
using Alronex.Config;
namespace Alronex.Call
{
  /// <summary>
  /// Configuration handler for the SessionManagement element that sets
  /// the multi-session and session timeout options of remote rule calls.
  /// </summary>
  public class MultiSessionSupport : ConfigHandler, IConfigPartner
  {

    static protected string[] s_legalAttributes = new string[] { "multisession", "sessiontimeout" };

    public MultiSessionSupport()
    {
    }

    /// <summary>
    /// Supplies a context of Application
    /// Override for use with constructor reflection
    /// </summary>
    ///<param name="app">the instance of IApplication defintions</param>
    public MultiSessionSupport(IApplication app)
    {
    }

    public override void executeBefore(IConfigElement configInfo)
    {
      IApplication configApp = (IApplication)configInfo.Context["app"];
      configInfo.checkIllegalAttributes(s_legalAttributes);

      string aType = configInfo.getAttribute("multisession");
      string timeout = configInfo.getAttribute("sessiontimeout");

      // An empty or missing timeout falls back to the default text. A missing multisession
      // attribute turns multi-session off, although the static default is on.
      RemotingRuleMgrCall.SessionTimeout = (timeout != null && timeout != "") ? timeout : "expire in 10 minutes";
      // bool.Parse throws on any value other than true or false, whatever the case.
      RemotingRuleMgrCall.UseMultiSession = (aType != null && aType != "") ? bool.Parse(aType) : false;
      Alronex.Logging.ILog logger = Alronex.Application.currentApp.Log;
      logger.println(99998, "Defined RemotingRuleMgrCall: sessionTimeout={0} and multiSession={1}", timeout, aType);
    }


    public void checkConfigStatus()
    {
    }

    public void registerForConfig(IConfigManager config)
    {
      // Registers for the SessionManagement element in the configuration.
      config.registerHandler("...<SessionManagement>", this);
    }

  }

}
