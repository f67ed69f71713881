/*
 * Runs a parameterized UPDATE on the EventNotifications table, writing eventId, emailFrom, emailTo
 * and articleId for the row matching id. execute takes a connection item from App.appData, gets
 * the SQL text from createSql, binds each parameter from the info fields and executes the command.
 * When execution fails with a "General network error" message, execute releases the connection and
 * loops to get a new one, up to the connection's retryCount.
 */
namespace Swaf.DataAccess
{
#pragma warning disable
	using System;
	using System.Net.Mail;
	using System.Text;
	using System.Data;
	using System.Data.SqlClient;
	using System.Xml;
	
	using Swaf;
	using Swaf.BizObj;
	using Swaf.Container;
	using Swaf.DataAccess;
	using Swaf.DataAccess.AdoNet;

#pragma warning restore
	public class UpdateNotificationObserverDataAccess : AdoNetDataAccess
	{
		public UpdateNotificationObserverDataAccess() : base()
		{

		}

		/// <summary>
		/// sqql returns the generated SQL; cmdx returns the command, which the finally block
		/// disposes before the method returns.
		/// </summary>
		public override object execute(INameAddressSupport info, out String sqql , out IDbCommand cmdx)
		{
			IConnectionItem dbCon = null;
			SqlDbType dbType;
			IDbDataParameter param;
			object fieldValue;
			int tries =0;
			int maxTries = 0;
			sqql = "";
			SqlCommand cmd = null;
			while(true)
			{
				try
				{
					// The key comes from resolving "DB.$NotificationDBConnection$"; the
					// "_transaction" field is passed when present, otherwise info itself.
					dbCon = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$NotificationDBConnection$"),info.containsField("_transaction")? info.get("_transaction") : info);
					if (dbCon == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$NotificationDBConnection$.");
					// With retryCount 2, network errors on the first and second tries loop again,
					// and the third error makes tries 3 > 2, so the command executes at most three
					// times.
					maxTries = dbCon.retryCount;
					cmd = dbCon.Connection.CreateCommand()as SqlCommand;
					cmdx = cmd;
					// CommandTimeout is in seconds, so each attempt waits at most 10 seconds.
					cmd.CommandTimeout =10;
					cmd.Transaction = (System.Data.SqlClient.SqlTransaction)dbCon.ConnectionTrans;
					sqql = createSql(info,cmd);
					cmd.CommandText = sqql;
					// The SQL is written back only when the caller already supplied a "_sqql"
					// field.
					if (info.containsField("_sqql")) info.put("_sqql", sqql);
					dbType =  (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@" + "id", dbType);
					fieldValue = info.get("id","externalTrusted");
					// A business object or list is bound as its Xml.
					if (fieldValue is IBizObj)fieldValue = ((IBizObj)fieldValue).Xml;
					else if (fieldValue is IBizObjList)fieldValue = ((IBizObjList)fieldValue).Xml;
					// A null field is bound as DBNull.Value, which sets the column to SQL NULL.
					param.Value = (fieldValue == null ? DBNull.Value : fieldValue);
					dbType =  (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("VarChar");
					param = cmd.Parameters.Add("@" + "eventId", dbType);
					fieldValue = info.get("eventId","externalTrusted");
					if (fieldValue is IBizObj)fieldValue = ((IBizObj)fieldValue).Xml;
					else if (fieldValue is IBizObjList)fieldValue = ((IBizObjList)fieldValue).Xml;
					param.Value = (fieldValue == null ? DBNull.Value : fieldValue);
					dbType =  (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("VarChar");
					param = cmd.Parameters.Add("@" + "emailFrom", dbType);
					fieldValue = info.get("emailFrom","externalTrusted");
					if (fieldValue is IBizObj)fieldValue = ((IBizObj)fieldValue).Xml;
					else if (fieldValue is IBizObjList)fieldValue = ((IBizObjList)fieldValue).Xml;
					param.Value = (fieldValue == null ? DBNull.Value : fieldValue);
					dbType =  (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("VarChar");
					param = cmd.Parameters.Add("@" + "emailTo", dbType);
					fieldValue = info.get("emailTo","externalTrusted");
					if (fieldValue is IBizObj)fieldValue = ((IBizObj)fieldValue).Xml;
					else if (fieldValue is IBizObjList)fieldValue = ((IBizObjList)fieldValue).Xml;
					param.Value = (fieldValue == null ? DBNull.Value : fieldValue);
					dbType =  (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@" + "articleId", dbType);
					fieldValue = info.get("articleId","externalTrusted");
					if (fieldValue is IBizObj)fieldValue = ((IBizObj)fieldValue).Xml;
					else if (fieldValue is IBizObjList)fieldValue = ((IBizObjList)fieldValue).Xml;
					param.Value = (fieldValue == null ? DBNull.Value : fieldValue);

					try
					{
						// Returns the affected row count, boxed as object.
						return cmd.ExecuteNonQuery();
					}
					catch (Exception e)
					{
						// Network failures are recognized only by this message prefix.
						if (e.Message.StartsWith("General network error"))
						{
							dbCon.release();
							// Nulling dbCon keeps the finally block from releasing it a second
							// time.
							dbCon = null;
							tries++;
							if (tries > maxTries)
							{
							throw new DataRequestException(  this.GetType().Name  , "General network error executing data command" + sqql,e);
							}
							else
							{
								//recreate the data connection
								continue;
							}
						}
					else
					{
							throw new DataRequestException( this.GetType().Name  ,"Error executing data command" + sqql,e);
						}
					}
				}
				catch (Exception e)
				{
					// Any exception thrown in the outer try, including the DataRequestException
					// from the inner handler, is wrapped again with this setup message.
					throw new DataRequestException( this.GetType().Name  ,"Failure setting up parameters for query: " + sqql,e);
				}
				finally
				{
					// The finally block runs on return, throw and continue, so each loop pass
					// disposes its own command.
					if (cmd != null) cmd.Dispose();
					if (dbCon != null) dbCon.release();
				}
			}	
		}	
		
		/// <summary>
		/// Binds one field the way execute does, with the SQL parameter name dbName allowed to
		/// differ from the field name.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{	
			SqlDbType dbType =  (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add("@" + dbName, dbType);
			object fieldValue = info.get(name,"externalTrusted");
			if (fieldValue is IBizObj) {
				fieldValue = ((IBizObj)fieldValue).Xml;
			}
			else if (fieldValue is IBizObjList) {
				fieldValue = ((IBizObjList)fieldValue).Xml;
			}
			param.Value = ( fieldValue == null? DBNull.Value : fieldValue);
		}		
		
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sqlBuilder = new StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria")) {
				criteria = info.get("criteria") as IBizObj;
			}
				                                                                                                                                                           					sqlBuilder.Append(@"
		UPDATE EventNotifications SET
		eventId=@eventId,emailFrom=@emailFrom,emailTo=@emailTo,articleId=@articleId
		WHERE
		id=@id;
	");
			             			// The SQL is passed through App.resMgr.resolve with info
			             			// wrapped as a dictionary, and that result is returned.
			             			return App.resMgr.resolve(sqlBuilder.ToString(), new NameAddressSupportDictionaryWrapper(info));
					   
		}
		}
}
