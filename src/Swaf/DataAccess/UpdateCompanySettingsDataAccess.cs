/*
 * Updates one CompanyBasicSettings row through a SQL Server command. execute gets a connection
 * item, calls createSql to build the UPDATE text, binds @id and runs the command. createSql asks
 * the "getCompanySettingsDbFields" rule for field descriptors and, for each one, adds a SET clause
 * and a typed parameter through addParameter. An error whose message starts with "General network
 * error" releases the connection and loops for another attempt. Other failures are wrapped in
 * DataRequestException.
 */
#region

using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;

#endregion

namespace Swaf.DataAccess
{
    public class UpdateCompanySettingsDataAccess : AdoNetDataAccess
    {
        public UpdateCompanySettingsDataAccess()
        {
        }

        public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
        {
            IConnectionItem cnctn = null;

            SqlDbType spType;
            IDbDataParameter param;
            object tmpVal;
            int retries = 0;
            int count = 0;

            sqql = "";
            SqlCommand cmd = null;
            while (true)
            {
                try
                {
                    // The lookup passes the "_transaction" entry when info has one, otherwise info
                    // itself.
                    cnctn =
                        App.appData.get(
                            App.resMgr.resolve("DB.$UserLoginDBConnection$"),
                            info.containsField("_transaction")
                                ? info.get("_transaction")
                                : info) as IConnectionItem;

                    if (cnctn == null)
                        throw
                            new DataRequestException(
                                "Unable to retrieve IConnectionItem DB.$UserLoginDBConnection$.", null);

                    retries = cnctn.retryCount;

                    cmd = cnctn.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;

                    cmd.CommandTimeout = 10;
                    // The "as" cast leaves Transaction null when the item's transaction is not a
                    // SqlTransaction.
                    cmd.Transaction = cnctn.ConnectionTrans as SqlTransaction;

                    sqql = createSql(info, cmd);
                    cmd.CommandText = sqql;

                    // The generated SQL is written back only when the caller already put a "_sqql"
                    // field in info.
                    if (info.containsField("_sqql"))
                        info.put("_sqql", sqql);

                    spType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                    param = cmd.Parameters.Add("@id", spType, 0);
                    // As in addParameter, business objects and lists are bound as their Xml, and
                    // null becomes DBNull.
                    tmpVal = info.get("id", "externalTrusted");
                    if (tmpVal is IBizObj)
                        tmpVal = ((IBizObj) tmpVal).Xml;
                    else if (tmpVal is IBizObjList)
                        tmpVal = ((IBizObjList) tmpVal).Xml;

                    param.Value = tmpVal == null ? DBNull.Value : tmpVal;

                    try
                    {
                        return cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        // Only this message prefix leads to a retry; any other error is wrapped
                        // and rethrown at once.
                        if (e.Message.StartsWith("General network error"))
                        {
                            cnctn.release();
                            // Clearing the reference keeps the finally block from releasing the
                            // same connection item a second time.
                            cnctn = null;
                            count++;
                            // Example: with retryCount 2, the third network error makes count 3,
                            // which exceeds 2 and throws, so at most three attempts run.
                            if (count > retries)
                            {
                                throw
                                    new DataRequestException(
                                        GetType().Name,
                                        "General network error executing data command" +
                                        sqql,
                                        e);
                            }

                            continue;
                        }
                        
                        throw
                            new DataRequestException(
                                GetType().Name,
                                "Error executing data command" +
                                sqql,
                                e);
                        
                    }
                }
                catch (Exception e)
                {
                    throw
                        new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, e);
                }
                finally
                {
                    // The finally block runs on every pass, including after continue, so each
                    // attempt disposes its own command before the loop gets a new connection.
                    if (cmd != null)
                        cmd.Dispose();
                    if (cnctn != null)
                        cnctn.release();
                }
            }
        }

        /// <summary>
        /// Creates the parameter "@" + dbName with the SQL type resolved from paramTypeStr, and
        /// reads its value from info under the business name. A business object or list value is
        /// bound as its Xml, and null as DBNull.
        /// </summary>
        protected void addParameter(
            SqlCommand cmd,
            string name,
            string dbName,
            string paramTypeStr,
            INameAddressSupport info)
        {
            SqlDbType spType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
            IDbDataParameter param = cmd.Parameters.Add("@" + dbName, spType);
            object tmpVal = info.get(name, "externalTrusted");

            if (tmpVal is IBizObj)
                tmpVal = ((IBizObj) tmpVal).Xml;
            else if (tmpVal is IBizObjList)
                tmpVal = ((IBizObjList) tmpVal).Xml;

            param.Value = tmpVal == null ? DBNull.Value : tmpVal;
        }

        protected string createSql(INameAddressSupport info, SqlCommand cmd)
        {
            StringBuilder sql = new StringBuilder(512);
            IBizObj criteria = null;

            if (info.containsField("criteria"))
                criteria = info.get("criteria") as IBizObj;


            sql.Append(@"
		UPDATE CompanyBasicSettings SET
		");

			IBizObjList			allDBFields = 
				App.ruleMgr.execute(
					"getCompanySettingsDbFields").CallResults as IBizObjList;

			// If the rule returns no list, only companyId is set.
			if (allDBFields != null)
			{
				foreach (IBizObj fieldObj in allDBFields)
				{
					// Each field adds "dbName=@dbName, ", and the final companyId clause follows
					// the trailing comma. Example: fields A and B give "A=@A, B=@B, companyId=@id
					// WHERE companyId=@id".
					sql.AppendFormat("{0}=@{0}, ", fieldObj.get("dbName"));
					addParameter(
						cmd,
                        fieldObj.get("bizObjName") as string,
						fieldObj.get("dbName") as string,
						fieldObj.get("dbType") as string,
						info);
				}
			}

			sql.Append(@"
		companyId=@id
		WHERE companyId=@id
	");

            // The text passes through the resource manager, with info wrapped as the name source,
            // before it becomes the command text.
            return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
        }
    }
}
