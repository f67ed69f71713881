/*
 * Updates one row of eComSalesOrders from the fields of a name-address object. execute gets a
 * pooled connection, builds the UPDATE text through createSql, binds nine parameters from info,
 * runs the statement and returns the affected row count. If an error's message starts with
 * "General network error", execute releases the connection and repeats the whole pass, up to the
 * connection's retry count. Every other failure is wrapped in a DataRequestException, and the
 * finally block disposes each pass's command and releases its connection before looping or
 * leaving.
 */
using System;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	public class UpdateSalesOrderDataAccess : AdoNetDataAccess
	{
		public UpdateSalesOrderDataAccess()
		{
		}

		/// <summary>
		/// Returns the boxed result of ExecuteNonQuery, and sqql and cmdx hand back the SQL text
		/// and the command built on the last pass.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem connItem = null;
			SqlDbType paramType;
			IDbDataParameter param;
			object val;
			// retryCount is read from the connection item, and retryTry counts the network
			// failures so far. With retryCount 2, the statement runs at most three times: the
			// third network failure raises retryTry to 3, which is greater than 2, so it throws.
			int retryCount = 0;
			int retryTry = 0;
			sqql = "";
			SqlCommand cmd = null;

			while( true )
			{
				try
				{
					// The connection is looked up under the resolved DB.$eComDBConnection$ key,
					// passing the _transaction field as context when info has one and info itself
					// otherwise.
					connItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$eComDBConnection$"), (info.containsField("_transaction") ? info.get("_transaction") : info));
					if( connItem == null ) 
						throw new DataRequestException( "Unable to retrieve IConnectionItem DB.$eComDBConnection$.", null);

					retryCount = connItem.retryCount;
					
					cmd = (SqlCommand)(connItem.Connection.CreateCommand() as SqlCommand);
					cmdx = cmd;
					// CommandTimeout is in seconds, so each attempt may run for up to ten seconds
					// before failing.
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)connItem.ConnectionTrans;
					sqql = createSql(info, cmd);
					
					cmd.CommandText = sqql;
					// The SQL text is written back to info only when the caller already has a
					// _sqql field.
					if( info.containsField("_sqql") )
						info.put("_sqql", sqql );

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add( "@id", paramType, 0 );
					// Each binding block follows the same rule: a business object or list is sent
					// as its Xml, and null is sent as DBNull.Value.
					val = info.get("id", "externalTrusted");
					if( val is IBizObj )
						val = ((IBizObj)val).Xml;
					else if( val is IBizObjList )
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("DateTime");
					param = cmd.Parameters.Add( "@updatedDate", paramType, 0 );
					val = info.get("updatedDate", "externalTrusted");
					if( val is IBizObj )
						val = ((IBizObj)val).Xml;
					else if( val is IBizObjList )
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					param = cmd.Parameters.Add( "@seqNumber", paramType, 0 );
					val = info.get("seqNumber", "externalTrusted");
					if( val is IBizObj )
						val = ((IBizObj)val).Xml;
					else if( val is IBizObjList )
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					param = cmd.Parameters.Add( "@discountCode", paramType, 0 );
					val = info.get("discountCode", "externalTrusted");
					if( val is IBizObj )
						val = ((IBizObj)val).Xml;
					else if( val is IBizObjList )
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add( "@statusId", paramType, 0 );
					// Nested values are read by dotted path, and some parameter names differ from
					// their source: customer.id feeds @userId, paymentMethod.id feeds
					// @paymentTermsId and orderContact.id feeds @contactId.
					val = info.get("status.id", "externalTrusted");
					if( val is IBizObj )
						val = ((IBizObj)val).Xml;
					else if( val is IBizObjList )
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add( "@userId", paramType, 0 );
					val = info.get("customer.id", "externalTrusted");
					if( val is IBizObj )
						val = ((IBizObj)val).Xml;
					else if( val is IBizObjList )
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add( "@companyId", paramType, 0 );
					val = info.get("customer.companyId", "externalTrusted");
					if( val is IBizObj )
						val = ((IBizObj)val).Xml;
					else if( val is IBizObjList )
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add( "@paymentTermsId", paramType, 0 );
					val = info.get("paymentMethod.id", "externalTrusted");
					if( val is IBizObj )
						val = ((IBizObj)val).Xml;
					else if( val is IBizObjList )
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add( "@contactId", paramType, 0 );
					val = info.get("orderContact.id", "externalTrusted");
					if( val is IBizObj )
						val = ((IBizObj)val).Xml;
					else if( val is IBizObjList )
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					try
					{
						return cmd.ExecuteNonQuery();
					}
					catch(Exception ex)
					{
						// Network failures are recognised only by this message prefix. The
						// connection is released and nulled here so the finally block does not
						// release it a second time, and continue starts a new pass with a new
						// connection and command.
						if( ex.Message.StartsWith("General network error") )
						{
							connItem.release();
							connItem = null;
							retryTry++;
							if(retryTry > retryCount)
								throw new DataRequestException( GetType().Name, "General network error executing data command" + sqql, ex);
							else
								continue;
						}

						throw new DataRequestException( GetType().Name, "Error executing data command" + sqql, ex);
					}
				}
				catch( Exception ex )
				{
					// Wraps failures in the connection lookup, SQL building and binding, and also
					// wraps again the exceptions thrown by the inner handler.
					throw new DataRequestException( GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				}
				finally
				{
					// Runs on return, throw and continue alike, so each retry pass cleans up its
					// own command before the next one starts.
					if( cmd != null )
						cmd.Dispose();
					if( connItem != null )
						connItem.release();
				}
			}
		}

		/// <summary>
		/// Binds one parameter named "@" + dbName, with its SqlDbType made from the nickname
		/// paramTypeStr and its value read from name in info. Business objects are converted to Xml
		/// and null to DBNull.Value, as the inline blocks in execute do.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add( "@" + dbName, paramType );
			
			object val = info.get(name, "externalTrusted");
			if( val is IBizObj )
				val = ((IBizObj)val).Xml;
			else if( val is IBizObjList )
				val = ((IBizObjList)val).Xml;
			param.Value = val == null ? DBNull.Value : val;
		}

		/// <summary>
		/// Builds the fixed UPDATE statement and passes it through App.resMgr.resolve with info
		/// wrapped as a dictionary, so the text returned is the resolved form rather than the raw
		/// literal.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd) 
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj criteria = null;

			if( info.containsField("criteria") )
				criteria = info.get("criteria") as IBizObj;			
			
			sb.Append(@"
		UPDATE eComSalesOrders
		SET updatedDate = @updatedDate
		,statusId = @statusId
		,paymentTermsId = @paymentTermsId
		,userId=@userId
		,companyId=@companyId
		,discountCode=@discountCode
		,seqNumber=@seqNumber
		,contactId=@contactId
		WHERE id = @id
	");

			return App.resMgr.resolve( sb.ToString(), new NameAddressSupportDictionaryWrapper(info) );
		}		
	}
}
