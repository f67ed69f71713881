/*
 * Serializes the application's session data with BinaryFormatter and stores it as a byte array,
 * together with the session id, current user name and a UTC timestamp, through the appData add or
 * update entry. deleteSessionState passes a cutoff date to a data-access entry that voids old
 * session records. findIt walks nested INameAddressSupport containers recursively.
 */
using System;
using Swaf;
using Swaf.Config;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.Security;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.SessionState;


namespace Alronia
{
	public class SessionStateBizRules : BaseBizRules
	{
    public void updateSessionState(IApplication app, Swaf.BizRule.IRuleContext context, bool isNew)
    {
      try
      {
        using (MemoryStream ms = new MemoryStream())
        {
          IFormatter formatter = new BinaryFormatter();
          // The whole sessionData graph goes into one byte array, so every object in it must be
          // serializable or Serialize throws.
          formatter.Serialize(ms, app.sessionData);
          
          FlexiMap flexi = new FlexiMap();

          flexi["sessionId"] = app.sessionId;
          flexi["userName"] = CurrentUser["userName"];
          flexi["lastUpdated"] = DateTime.UtcNow;
          flexi["sessionState"] = ms.ToArray();

          // The caller picks insert or update; the same map shape is sent to both entries.
          if (isNew)
            app.appData.put("DA.Alronia.AddSessionState", flexi);
          else
            app.appData.put("DA.Alronia.UpdateSessionState", flexi);
        }
      }
      catch (Exception e)
      {
        // A bare throw rethrows the caught exception with its original stack trace.
        throw;
      }
    }

    /// <summary>
    /// Recurses into any entry value that is itself an INameAddressSupport, so nested containers
    /// are visited depth first.
    /// </summary>
    protected void findIt(INameAddressSupport i)
    {
      bool foundControl = false;
      foreach (DictionaryEntry de in i)
      {
        object val = de.Value;

        if (val is Control)
        {
          foundControl = true;
        }
        else if (val is Swaf.IDescriptive)
        {
          string s = ((Swaf.IDescriptive)val).Description;

        } 
        else if (val is INameAddressSupport)
          findIt((INameAddressSupport) val);
      }
    }


    //clean up app data
    public void deleteSessionState(IApplication app, Swaf.BizRule.IRuleContext context, int seedDate)
    {
      DateTime dt = DateTime.Now;
      // The cutoff is seedDate days before the current local time, e.g. seedDate 30 gives now
      // minus 30 days.
      DateTime dtf = dt.AddDays(-seedDate);

      FlexiMap map = new FlexiMap();
      map.put("paramDate", dtf);

      int numVoidedRecords = (int) app.appData["DA.Alronia.DeleteSessionState", map];       
    }
     

	}
}
