/*
 * Updates one row of eComSalesOrders so that its userId and companyId match the customerId and
 * companyId in info, keyed by orderId. execute obtains a connection item, builds the statement
 * text through createSql, binds the three ids as GUID parameters and runs it, returning the
 * affected row count. On a "General network error" it releases the connection and loops, trying
 * again up to the connection item's retryCount. The command and connection item are released in
 * finally on every pass.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;


namespace Swaf.DataAccess
{
	/// <summary>
	/// Sets the customer and company of a sales order by executing an update
	/// against a SQL Server connection. The order, customer and company ids
	/// are retrieved from the INameAddressSupport info passed in.
	/// 
	/// The command is executed with ExecuteNonQuery and the affected row count is returned.
	/// </summary>
    public class SetSalesOrderCustomerDataAccess : AdoNetDataAccess
	{
        public SetSalesOrderCustomerDataAccess()
        {
        }

		/// <summary>
		/// Returns the boxed row count from ExecuteNonQuery, and hands back the final SQL text and
		/// the command through sqql and cmdx.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem cItem = null;
			SqlDbType dbType;
			IDbDataParameter param;
			object valO;
			// actualRetries survives loop passes. With retryCount 2, the third network error makes
			// it 3, which exceeds 2 and ends the retries, so at most three attempts run.
			int retryCount = 0, actualRetries = 0;
			sqql = "";
			SqlCommand cmd = null;

			while (true)
            {
			    try 
			    {
				    // The connection lookup gets the _transaction value when info carries that
				    // field, otherwise info itself.
				    cItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), (info.containsField("_transaction")) ? info.get("_transaction") : info);
				    if (cItem == null)
					    throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.");

                    retryCount = cItem.retryCount;					
				    cmd = cItem.Connection.CreateCommand() as SqlCommand;
				    cmdx = cmd;
				    cmd.CommandTimeout = 10;
				    cmd.Transaction = (SqlTransaction)cItem.ConnectionTrans;
                    sqql = createSql(info, cmd);
    			    cmd.CommandText = sqql;

				    // The SQL is written back to info only when the caller already declared a
				    // _sqql field.
				    if (info.containsField("_sqql"))
					    info.put("_sqql", sqql);

                    // The factory maps the nickname to a SqlDbType. The size of 0 is passed as
                    // given for fixed-size GUID values.
                    dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
				    param = cmd.Parameters.Add("@orderId", dbType, 0);
				    valO = info.get("orderId", "externalTrusted");
				    // Business objects and lists are bound as their Xml text rather than as the
				    // object.
				    if (valO is IBizObj)
					    valO = ((IBizObj)valO).Xml;
                    else if (valO is IBizObjList)
				        valO = ((IBizObjList)valO).Xml;
				    // A null id is sent as DBNull.Value, which makes SQL Server receive NULL
				    // instead of treating the parameter as missing.
				    param.Value = (valO == null) ? (object)DBNull.Value : valO;
                    
                    dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                    param = cmd.Parameters.Add("@customerId", dbType, 0);
				    valO = info.get("customerId", "externalTrusted");
				    if (valO is IBizObj)
					    valO = ((IBizObj)valO).Xml;
                    else if (valO is IBizObjList)
				        valO = ((IBizObjList)valO).Xml;
				    param.Value = (valO == null) ? (object)DBNull.Value : valO;
				      
                    dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                    param = cmd.Parameters.Add("@companyId", dbType, 0);
				    valO = info.get("companyId", "externalTrusted");
				    if (valO is IBizObj)
					    valO = ((IBizObj)valO).Xml;
                    else if (valO is IBizObjList)
				        valO = ((IBizObjList)valO).Xml;
				    param.Value = (valO == null) ? (object)DBNull.Value : valO;
				
				    try 
				    {
					    return cmd.ExecuteNonQuery();
				    } 
				    catch (Exception err)
					{
					    // Network failures are recognised only by this message prefix, and any
					    // other error ends the call at once.
					    if (err.Message.StartsWith("General network error"))
					    {
					        cItem.release();
					        actualRetries++;
					        if (actualRetries > retryCount)
                                throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, err);
                            continue;
					    }
					    else
						    throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, err);
                    }
			    }
			    catch (Exception err)
			    {
				    // This catch also receives the DataRequestExceptions thrown above and wraps
				    // them again under this message.
				    throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, err);
			    }
				finally
				{
					// finally also runs on continue, so each retry creates a new command and
					// fetches the connection item again.
					if (cmd != null)
						cmd.Dispose();
					if (cItem != null)
						cItem.release();
                }
            }
		}
         
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
            SqlDbType dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add("@" + dbName, dbType);
			object valO = info.get(name, "externalTrusted");
			if (valO is IBizObj)
				valO = ((IBizObj)valO).Xml;
            else if (valO is IBizObjList)
			    valO = ((IBizObjList)valO).Xml;
			param.Value = (valO == null) ? (object)DBNull.Value : valO;
		}

		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj customerProfile = null;
			if (info.containsField("criteria"))
				customerProfile = info.get("criteria") as IBizObj;
                        
            // The statement text is fixed and every value arrives through the @ parameters.
            sb.Append("\r\n\t\tUPDATE eComSalesOrders SET\r\n\t\t\tuserId=@customerId, companyId=@companyId\r\n\t\tWHERE \r\n\t\t\tid = @orderId\r\n\t");

			// Placeholders in the text are resolved against info's fields before the statement is
			// used.
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
	}
}
