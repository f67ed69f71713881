/*
 * Stores connection details for one payment processor, identified by a fixed id. The processor's
 * details are fetched first. The ticket and app data are overwritten and saved only when the
 * supplied appId equals the appId already configured for it. If no processor is returned, or the
 * ids differ, nothing is saved.
 */
using System;

using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

using Guid = Swaf.BGuid.Guid;
    
namespace Intuit
{
	/// <summary>
	/// Intuit BizRules
	/// </summary>
	public class IntuitBizRules : Alronia.BaseBizRules
	{
      public void updateIntuitPaymentProcessorConfiguration(IApplication app, IRuleContext context, string connectionTkt, string appData, string appId)
      {
         IResults results = context.RuleGroup.execute(context, "getPaymentProcessorDetails", new Guid("07480DEC-61EA-4b80-A47D-8519DC8A4451"));
         IBizObj proc = results.CallResults as IBizObj;
         if (proc != null)
         {
            // A stored appId that is null compares as unequal, so no update happens until an appId
            // is configured.
            if (appId.CompareTo(proc["companyConfiguration.appId"]) == 0)
            {
               proc["companyConfiguration.connectionTicket"] = connectionTkt;
               proc["companyConfiguration.appData"] = appData;
               proc["companyConfiguration.appId"] = appId;
               results = context.RuleGroup.execute(context, "updateCompanyPaymentProcessor", proc);
            }
         }
      }
   }
}
