/*
 * Groups private DNS helpers for a base domain name in a BaseBizRules subclass; as written, the
 * details lookup yields no record and the add, update and delete helpers change nothing.
 */
using Swaf;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Security;
using Alronia;


namespace ManagedServices
{
  public class WinDnsConfigBizRules : BaseBizRules
  {
    /// <summary>
    /// Returns null for any domain name, so a caller must handle a null result.
    /// </summary>
    private IBizObj getDomainNameDnsDetails(IApplication app, IRuleContext context, string baseDomainName)
    {
      return null;
    }

    private void addDnsDomainName(IApplication app, IRuleContext context, string baseDomainName)
    { }

    private void deleteDnsDomainName(IApplication app, IRuleContext context, string baseDomainName)
    { }

    private void updateDnsDomainNameRecord(IApplication app, IRuleContext context, string baseDomainName, IBizObj record)
    { }

    private void deleteDnsDomainNameRecord(IApplication app, IRuleContext context, string baseDomainName, string recordPrefix)
    { }
  }
}
