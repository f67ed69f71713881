/*
 * Rebinds an IIS web site to the domain names stored for the companies. After the extended rule
 * runs, the full setup resolves the site name, merges each company's comma-separated names into
 * one list, and passes it to the binding rule. The binding rule finds the site through WMI and
 * writes its HTTP bindings from that list.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Management;
using Swaf;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.BGuid;
using Alronia;

namespace ManagedServices
{
    public class IIsWebConfigBizRules : BaseBizRules
    {
        /// <summary>
        /// Shared by all instances, so binding rebuilds in this process run one at a time.
        /// </summary>
        private static object s_domainNameSettingLock = new object();
        
        public void postExtendSetupWebSiteDomainNameBindings(IApplication app, IRuleContext context,
            Object returnValue, Object[] inputParams)
        {
            // The returned value and input parameters of the extended rule are ignored; every
            // trigger rebuilds bindings for all companies.
            context.RuleGroup.execute(context, "setupAllWebSiteDomainNameBindings");
        }
        
        public void setupAllWebSiteDomainNameBindings(IApplication app, IRuleContext context)
        {
            lock(s_domainNameSettingLock)
            {
                //  Find the web site name
                String webSiteName = app.resMgr.resolve("$IIsSiteName$");
               
                // Work is skipped when the name is empty or comes back as the unresolved
                // placeholder text itself.
                if (!Cmn.IsEmpty(webSiteName)
                    && String.Compare("$IIsSiteName$", webSiteName) != 0)
                {
                    IBizObjList domainNamesList = app.appData.get("DA.SiteManagement.GetAllCompanyDomainNames", context) as IBizObjList;
                    
                    List<String> domainNames = new List<String>();
                    foreach( IBizObj domainNameEntry in domainNamesList)
                    {
                        // For example, "a.com, b.com:8080," gives "a.com" and "b.com:8080"; the
                        // trailing empty piece is dropped and spaces are trimmed.
                        String[] dns = ((String)domainNameEntry.get("domainNames")).Split(',');
                        foreach (String dn in dns)
                            if (!Cmn.IsEmpty(dn))
                                domainNames.Add(dn.Trim());
                    }
                    
                    // With no names at all, the site's current bindings are left alone.
                    if (domainNames.Count > 0)
                        context.RuleGroup.execute(context, "setupWebSiteDomainNameBindings",
                            webSiteName, domainNames);
                }
            }
        }

        public void setupWebSiteDomainNameBindings(IApplication app, IRuleContext context,
            String webSiteName, List<String> dns)
        {
            ManagementScope ms = new ManagementScope();

            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again inside the quoted WQL string.
            String safeSiteName = (webSiteName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            ObjectQuery oq = new ObjectQuery(String.Format("Select * From Site where Name = '{0}'", safeSiteName));

            ManagementObjectSearcher mos = new ManagementObjectSearcher("\\root\\WebAdministration", oq.QueryString);
            
            foreach (ManagementObject site in mos.Get())
            {
                // One binding per name, in list order.
                ManagementBaseObject[] newbindings = new ManagementBaseObject[dns.Count];
                
                for(int i=0; i<dns.Count; i++)
                {
                    // A name without a port gets 80: "a.com" gives "*:80:a.com", while
                    // "b.com:8080" gives "*:8080:b.com".
                    String[] dnAndPort = dns[i].Split(':');
                    String newdn = dnAndPort[0];
                    String port = "80";
                    if (dnAndPort.Length > 1)
                        port = dnAndPort[1];
                    
                    ManagementBaseObject newbinding = new ManagementClass("\\root\\WebAdministration:BindingElement").CreateInstance();
                    
                    newbindings[i] = newbinding;
                    
                    newbinding["BindingInformation"] = String.Format("*:{0}:{1}", port, newdn);
                    newbinding["Protocol"] = "http";
                }
                
                // The site's binding list becomes exactly this array, and Put writes it back
                // through WMI.
                site["Bindings"] = newbindings;
                site.Put();
            }
        }
    }
}
