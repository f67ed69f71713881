/*
 * Updates one row of eComCompanyHandlingFees, matched by id, using values read from an
 * INameAddressSupport request. execute gets a connection item from App.appData, builds the UPDATE
 * text through createSql, binds six typed parameters and runs ExecuteNonQuery, returning the
 * affected-row count. When the request has a _transaction field, the connection is looked up
 * against that value, so the command uses that connection's transaction. An exception whose
 * message starts with "General network error" releases the connection and loops again, up to the
 * connection item's retryCount; other errors are wrapped in DataRequestException.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;
namespace Swaf.DataAccess
{
    public class UpdateOrderHandlingFeeDataAccess : AdoNetDataAccess
    {
        public UpdateOrderHandlingFeeDataAccess() : base()
        { }
		
		/// <summary>
		/// sqql receives the resolved SQL text and cmdx the created command, so the caller can see
		/// what was run.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem connectionItem = null;
			SqlDbType		sqlDbType;
			IDbDataParameter param;
			object			value;
			int retrycount = 0;
			// failurecount lives outside the loop so it accumulates across passes, while
			// retrycount is re-read from each newly fetched connection item.
			int failurecount = 0;
			sqql = "";
			SqlCommand		cmd =null;
			while(true)
			{
				try
				{
					// The connection name is first resolved through the resource manager, then
					// fetched from appData with either the transaction object or the request
					// itself as context.
					connectionItem = App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$")
						, info.containsField("_transaction") ? info.get("_transaction") : info) as IConnectionItem;
					if(connectionItem == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
                    retrycount = connectionItem.retryCount;

					// CommandTimeout is in seconds, so the update is abandoned after 10 seconds.
					cmd			= connectionItem.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout	= 10;
					cmd.Transaction		= (SqlTransaction)connectionItem.ConnectionTrans;
					sqql = createSql(info, cmd);
					cmd.CommandText		= sqql;
					// The SQL is echoed back only when the caller has already placed an _sqql
					// field in the request.
					if(info.containsField("_sqql")) info.put("_sqql", sqql);

                    // Each parameter block follows the same steps: map a type nickname to
                    // SqlDbType through the factory, read the field with the "externalTrusted"
                    // option, and turn business objects or lists into their Xml text. A null
                    // becomes DBNull.Value, because ADO.NET treats a parameter with a null Value
                    // as not supplied.
                    sqlDbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@id", sqlDbType);
					value = info.get("id", "externalTrusted");
					if (value is IBizObj      ) value = ((IBizObj     )value).Xml;
					if (value is IBizObjList  ) value = ((IBizObjList )value).Xml;
					param.Value = value == null ? DBNull.Value : value;

                    sqlDbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@shippingProviderId", sqlDbType);
					// The dotted name reads the id of the nested provider object rather than a
					// top-level field.
					value = info.get("provider.id", "externalTrusted");
					if (value is IBizObj      ) value = ((IBizObj     )value).Xml;
					if (value is IBizObjList  ) value = ((IBizObjList )value).Xml;
					param.Value = value == null ? DBNull.Value : value;

                    sqlDbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					param = cmd.Parameters.Add("@deliveryMethodName", sqlDbType);
					value = info.get("deliveryMethodName", "externalTrusted");
					if (value is IBizObj      ) value = ((IBizObj     )value).Xml;
					if (value is IBizObjList  ) value = ((IBizObjList )value).Xml;
					param.Value = value == null ? DBNull.Value : value;

                    sqlDbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Money");
					param = cmd.Parameters.Add("@baseFee", sqlDbType);
					value = info.get("baseFee", "externalTrusted");
					if (value is IBizObj      ) value = ((IBizObj     )value).Xml;
					if (value is IBizObjList  ) value = ((IBizObjList )value).Xml;
					param.Value = value == null ? DBNull.Value : value;

                    sqlDbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Decimal");
					param = cmd.Parameters.Add("@percentCost", sqlDbType);
					value = info.get("percentCost", "externalTrusted");
					if (value is IBizObj      ) value = ((IBizObj     )value).Xml;
					if (value is IBizObjList  ) value = ((IBizObjList )value).Xml;
					param.Value = value == null ? DBNull.Value : value;

                    sqlDbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					param = cmd.Parameters.Add("@bizRuleCalculator", sqlDbType);
					value = info.get("bizRuleCalculator", "externalTrusted");
					if (value is IBizObj      ) value = ((IBizObj     )value).Xml;
					if (value is IBizObjList  ) value = ((IBizObjList )value).Xml;
					param.Value = value == null ? DBNull.Value : value;

                    try
					{
                        return cmd.ExecuteNonQuery();
                    }
                    catch (Exception sqlex)
                    {
                        // Only this message prefix counts as retryable. With retryCount 2, the
                        // first and second network failures retry, and the third throws.
                        if (sqlex.Message.StartsWith("General network error"))
                        { // give it a rest...
                            // The item is released and set to null here so the finally block does
                            // not release it a second time.
                            connectionItem.release();
                            connectionItem = null;
                            if (++failurecount > retrycount)
                            {
                                throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, sqlex); ;
                            }
                            continue; // try again
                        }
                        throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, sqlex);
                    }
                    
                    
				}
				catch(Exception ex)
				{
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				}
				finally
				{
					// This runs on every pass, including a continue, so each retry starts with a
					// fresh command and connection.
					if (cmd != null) cmd.Dispose();
					if (connectionItem != null) connectionItem.release();
				}
            }
		}
		
		/// <summary>
		/// Adds one parameter in the same way as the blocks in execute: name is the request field
		/// to read, dbName the parameter name without its @ prefix, and paramTypeStr the SqlDbType
		/// nickname.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType		sqlDbType;
			IDbDataParameter param;
			object			value;

            sqlDbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			param = cmd.Parameters.Add("@" + dbName, sqlDbType);
			value = info.get(name, "externalTrusted");
			if (value is IBizObj      ) value = ((IBizObj     )value).Xml;
			if (value is IBizObjList  ) value = ((IBizObjList )value).Xml;
			param.Value = value == null ? DBNull.Value : value;
		}
		
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder	sb = new StringBuilder(512);
			IBizObj			criteria = null;

			if(info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;

			sb.Append(
					@"
		UPDATE eComCompanyHandlingFees SET
			shippingProviderId=@shippingProviderId,
			deliveryMethodName=@deliveryMethodName,
			baseFee=@baseFee,
			percentCost=@percentCost,
			bizRuleCalculator=@bizRuleCalculator
		WHERE 
			id = @id
	"
				);

			// The fixed UPDATE text goes through resource-manager resolution, with the request's
			// fields wrapped as the lookup source.
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
    }
}
