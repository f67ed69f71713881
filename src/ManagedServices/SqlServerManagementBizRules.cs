/*
 * Discovers the SQL Server engine instances on the local machine through WMI and passes database
 * create, backup and restore requests to the data layer. getSqlServerInstances first asks
 * GetCorrectWmiNameSpace which SQL Server management namespace exists. It then lists the engine
 * services there and makes one extra WMI query per service for its version and for its edition.
 * Each instance becomes a "SqlServerInstance" object holding its service name, its instance name
 * (taken from the service name), its version and its edition. The create, backup and restore rules
 * each pass the given sqlDbInfo unchanged to a "DA.ManagedServices.*" put request.
 */
using System.Collections.Generic;
using System;
using System.Management;

using Alronia;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

namespace ManagedServices
{
	public class SqlServerManagementBizRules : BaseBizRules
    {
        public void createStartSiteDB(IApplication app, IRuleContext context, IBizObj sqlDbInfo)
        {
            app.appData.put("DA.ManagedServices.CreateCompanySCSDB", sqlDbInfo);
        }

        public void restoreSqlServerDb(IApplication app, IRuleContext context, IBizObj sqlDbInfo)
        {
            app.appData.put("DA.ManagedServices.RestoreSqlDatabase", sqlDbInfo);
        }
        public void backupSqlServerDb(IApplication app, IRuleContext context, IBizObj sqlDbInfo)
        {
            app.appData.put("DA.ManagedServices.BackupSqlDatabase", sqlDbInfo);
        }
        public IBizObjList getSqlServerInstances(IApplication app, IRuleContext context)
        {
            IBizObjList sqlServerInstances = app.bizObjMgr.createList("SqlServerInstance");

            string Nspath = GetCorrectWmiNameSpace();
            // An empty namespace means neither known management namespace was found, and the
            // method returns an empty list.
            if (!Cmn.IsEmpty(Nspath))
            {
                //Query to be executed through WMI
                string query = string.Format("select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and PropertyName = 'instanceID'");

                //Query processing
                ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Nspath, query);
                if (Searcher.Get().Count > 0)
                {
                    foreach (ManagementObject WmiObject in Searcher.Get())
                    {
                        IBizObj instance = sqlServerInstances.insertNew();

                        //Get Instance ID's
                        string serviceName = WmiObject["ServiceName"].ToString();
                        instance.put("serviceName", serviceName);
                        // For example, service "MSSQL$SQLEXPRESS" gives instance name
                        // "SQLEXPRESS".
                        instance.put("instanceName", GetInstanceNameFromServiceName(serviceName));
                        instance.put("version", GetWmiPropertyValueForEngineService(serviceName, Nspath, "Version"));
                        instance.put("edition", GetWmiPropertyValueForEngineService(serviceName, Nspath, "SKUNAME"));
                    }
                }
            }

            return sqlServerInstances;
        }

        #region WMI Helper Methods

        protected string GetCorrectWmiNameSpace()
        {
            // Each child namespace found under this root is compared by exact, case-sensitive
            // name.
            string wmiRoot = "root\\Microsoft\\sqlserver";

            List<String> computerManagementNS = new List<string>();
            try
            {
                ManagementClass Mc = new ManagementClass(new ManagementScope(wmiRoot),
                               new ManagementPath("__namespace"), null);
                //Enumerating instances
                foreach (ManagementObject WmiObject in Mc.GetInstances())
                {
                    computerManagementNS.Add(WmiObject["Name"].ToString());
                }
            }
            catch (ManagementException err)
            {
                // A WMI failure is only written to the console. Whatever names were gathered
                // before it are still used, and if none were, the method returns an empty string.
                Console.WriteLine("Exception = " + err.Message);
            }
            //Find the correct namespace
            if (computerManagementNS.Count > 0)
            {
                // ComputerManagement10 takes priority when both namespaces exist.
                if (computerManagementNS.Contains("ComputerManagement10"))
                {
                    wmiRoot += "\\ComputerManagement10";
                }
                else if (computerManagementNS.Contains("ComputerManagement"))
                {
                    wmiRoot += "\\ComputerManagement";
                }
                else
                {
                    wmiRoot = string.Empty;
                }
            }
            else
            {
                wmiRoot = String.Empty;
            }

            return wmiRoot;
        }

        protected string GetInstanceNameFromServiceName(string serviceName)
        {
            if (!string.IsNullOrEmpty(serviceName))
            {
                if (string.Equals(serviceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                {
                    return serviceName;
                }
                else
                {
                    // Keeps the text after the first '$'. With no '$', IndexOf returns -1, so
                    // Substring(0, Length) returns the whole name unchanged.
                    return serviceName.Substring(serviceName.IndexOf('$') + 1, serviceName.Length - serviceName.IndexOf('$') - 1);
                }
            }
            else
            {
                // Null or empty input gives an empty string rather than throwing.
                return string.Empty;
            }
        }

        protected string GetWmiPropertyValueForEngineService(string serviceName, string wmiNamespace, string propertyName)
        {
            string propertyValue = string.Empty;

            //Query to be executed through WMI
            string wmiQuery = string.Format("select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and PropertyName = '{0}' and ServiceName = '{1}'", EscapeWqlString(propertyName), EscapeWqlString(serviceName));

            //Query processing
            ManagementObjectSearcher Searcher = new ManagementObjectSearcher(wmiNamespace, wmiQuery);
            // If several rows match, the value from the last one is kept. If none match, the
            // result stays empty.
            foreach (ManagementObject WmiObject in Searcher.Get())
            {
                propertyValue = WmiObject["PropertyStrValue"].ToString();
            }
            return propertyValue;
        }

        protected static string EscapeWqlString(string value)
        {
            if (value == null)
                return string.Empty;
            // Backslashes are doubled before quotes are escaped. The reverse order would double
            // the backslash just added before each quote. For example, "O'Brien" becomes
            // "O\'Brien".
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        #endregion
    }
}
