/*
 * Updates one row of the CONTACTS table from the values held in an INameAddressSupport. execute
 * takes a connection item from the application data store and builds the UPDATE text through
 * createSql. It then binds nine parameters read from info and runs the statement inside the
 * connection item's transaction. The statement text and the command go back through the out
 * parameters sqql and cmdx, and the return value is the count from ExecuteNonQuery. When an error
 * message starts with "General network error", the whole setup repeats, up to the connection
 * item's retry count.
 */
using System.Data;
using System.Text;
using System;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	public class UpdateContactDataAccess : AdoNetDataAccess
	{
		public UpdateContactDataAccess() : base() {}

		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IDbDataParameter paramx;
			SqlDbType paramType;
			object dataParamValue;
			IConnectionItem connItem = null;
			// retryCount is taken from each connection item, while retryAttempts is declared
			// outside the loop so that the failure count survives each continue.
			int retryCount = 0;
			int retryAttempts = 0;
			// sqql is given a value before anything can fail, so the out parameter is assigned and
			// the error messages below can always include it.
			sqql = "";
			System.Data.SqlClient.SqlCommand cmd = null;
			while (true)
			{
				try
				{
					// When info has a "_transaction" field, its value is the context passed to
					// get, so the lookup can return the item tied to that transaction; otherwise
					// info itself is passed.
					connItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ContactsDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
					if (connItem == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ContactsDBConnection$.", null);
					retryCount = connItem.retryCount;
					cmd = connItem.Connection.CreateCommand() as System.Data.SqlClient.SqlCommand;
					cmdx = cmd;
					// CommandTimeout is in seconds, so the statement may wait up to 10 seconds.
					cmd.CommandTimeout = 10;
					// SqlClient rejects a command whose transaction does not match the one pending
					// on its connection, so the command takes the connection item's transaction.
					cmd.Transaction = (System.Data.SqlClient.SqlTransaction)connItem.ConnectionTrans;
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					// The statement text is written back only when the caller has already put a
					// "_sqql" field in info.
					if (info.containsField("_sqql")) info.put("_sqql", sqql);
					// Each block picks the type by nickname and adds the parameter. It reads the
					// value from info and replaces a business object or list with its Xml. Null
					// becomes DBNull.Value, which sends SQL NULL; a plain null Value would leave
					// the parameter unsent.
					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					paramx = cmd.Parameters.Add("@id", paramType, 0);
					dataParamValue = info.get("id", "externalTrusted");
					if (dataParamValue is IBizObj) dataParamValue = (dataParamValue as IBizObj).Xml;
					else if (dataParamValue is IBizObjList) dataParamValue = (dataParamValue as IBizObjList).Xml;
					paramx.Value = dataParamValue == null ? DBNull.Value : dataParamValue;
					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					paramx = cmd.Parameters.Add("@lastName", paramType, 0);
					dataParamValue = info.get("lastName", "externalTrusted");
					if (dataParamValue is IBizObj) dataParamValue = (dataParamValue as IBizObj).Xml;
					else if (dataParamValue is IBizObjList) dataParamValue = (dataParamValue as IBizObjList).Xml;
					paramx.Value = dataParamValue == null ? DBNull.Value : dataParamValue;
					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					paramx = cmd.Parameters.Add("@firstName", paramType, 0);
					dataParamValue = info.get("firstName", "externalTrusted");
					if (dataParamValue is IBizObj) dataParamValue = (dataParamValue as IBizObj).Xml;
					else if (dataParamValue is IBizObjList) dataParamValue = (dataParamValue as IBizObjList).Xml;
					paramx.Value = dataParamValue == null ? DBNull.Value : dataParamValue;
					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					paramx = cmd.Parameters.Add("@middleName", paramType, 0);
					dataParamValue = info.get("middleName", "externalTrusted");
					if (dataParamValue is IBizObj) dataParamValue = (dataParamValue as IBizObj).Xml;
					else if (dataParamValue is IBizObjList) dataParamValue = (dataParamValue as IBizObjList).Xml;
					paramx.Value = dataParamValue == null ? DBNull.Value : dataParamValue;
					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					paramx = cmd.Parameters.Add("@phone", paramType, 0);
					dataParamValue = info.get("phone", "externalTrusted");
					if (dataParamValue is IBizObj) dataParamValue = (dataParamValue as IBizObj).Xml;
					else if (dataParamValue is IBizObjList) dataParamValue = (dataParamValue as IBizObjList).Xml;
					paramx.Value = dataParamValue == null ? DBNull.Value : dataParamValue;
					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					paramx = cmd.Parameters.Add("@mobile", paramType, 0);
					dataParamValue = info.get("mobile", "externalTrusted");
					if (dataParamValue is IBizObj) dataParamValue = (dataParamValue as IBizObj).Xml;
					else if (dataParamValue is IBizObjList) dataParamValue = (dataParamValue as IBizObjList).Xml;
					paramx.Value = dataParamValue == null ? DBNull.Value : dataParamValue;
					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					paramx = cmd.Parameters.Add("@email", paramType, 0);
					dataParamValue = info.get("email", "externalTrusted");
					if (dataParamValue is IBizObj) dataParamValue = (dataParamValue as IBizObj).Xml;
					else if (dataParamValue is IBizObjList) dataParamValue = (dataParamValue as IBizObjList).Xml;
					paramx.Value = dataParamValue == null ? DBNull.Value : dataParamValue;
					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Integer");
					paramx = cmd.Parameters.Add("@isUser", paramType, 0);
					dataParamValue = info.get("isUser", "externalTrusted");
					if (dataParamValue is IBizObj) dataParamValue = (dataParamValue as IBizObj).Xml;
					else if (dataParamValue is IBizObjList) dataParamValue = (dataParamValue as IBizObjList).Xml;
					paramx.Value = dataParamValue == null ? DBNull.Value : dataParamValue;
					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					paramx = cmd.Parameters.Add("@typeId", paramType, 0);
					// The value comes from the dotted path "type.id", the id of the nested type,
					// and is bound as @typeId.
					dataParamValue = info.get("type.id", "externalTrusted");
					if (dataParamValue is IBizObj) dataParamValue = (dataParamValue as IBizObj).Xml;
					else if (dataParamValue is IBizObjList) dataParamValue = (dataParamValue as IBizObjList).Xml;
					paramx.Value = dataParamValue == null ? DBNull.Value : dataParamValue;
					try
					{
						// Returns the boxed count of rows changed, which is 0 when no row has the
						// given @id.
						return cmd.ExecuteNonQuery();
					}
					catch(Exception e)
					{
						// Only errors whose message begins with this text are retried; any other
						// error is wrapped and thrown at once.
						if (e.Message.StartsWith("General network error"))
						{
							connItem.release();
							retryAttempts++;
							// With retryCount 2, failures 1 and 2 loop again, and failure 3
							// throws, so the statement is tried at most three times.
							if (retryAttempts > retryCount) throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
							// The finally block runs before the next pass, disposing the command
							// and releasing the item. The loop then fetches a connection item
							// again and rebuilds the command and its parameters.
							continue;
						}
						throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);
					}
				}
				catch (Exception e)
				{
					// Any exception from the try block arrives here and is wrapped again with this
					// message, including the DataRequestException raised by the inner catch.
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, e);
				}
				finally
				{
					// This block runs on return, throw and continue, so each pass disposes its own
					// command and releases its own connection item.
					if (cmd != null) cmd.Dispose();
					if (connItem != null) connItem.release();
				}
			}
		}

		/// <summary>
		/// Does the work of one inline block in execute for a single field. name is the path read
		/// from info, and dbName is the placeholder without "@". For example, name "type.id" with
		/// dbName "typeId" and "UniqueIdentifier" gives the last block, except that no size is
		/// passed.
		/// </summary>
		protected void addParameter(System.Data.SqlClient.SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter paramx = cmd.Parameters.Add("@" + dbName, paramType);
			object dataParamValue = info.get(name, "externalTrusted");
			if (dataParamValue is IBizObj)
			{
				dataParamValue = (dataParamValue as IBizObj).Xml;
			}
			else if (dataParamValue is IBizObjList)
			{
				dataParamValue = (dataParamValue as IBizObjList).Xml;
			}
			paramx.Value = dataParamValue == null ? DBNull.Value : dataParamValue;
		}

		/// <summary>
		/// Each placeholder in the SET and WHERE text must match a parameter name added in execute;
		/// an unmatched one makes SQL Server report an undeclared variable.
		/// </summary>
		protected string createSql(INameAddressSupport info, System.Data.SqlClient.SqlCommand cmd)
		{
			StringBuilder sql = new StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;
			sql.Append(@"
		UPDATE CONTACTS SET		
			  lastName=@lastName
			  ,firstName=@firstName
			  ,middleName=@middleName
			  ,phone=@phone
			  ,mobile=@mobile
			  ,email=@email
			  ,isUser=@isUser
			  ,typeId=@typeId
		WHERE CONTACTS.id=@id
	");
			// The text goes through App.resMgr.resolve with info wrapped as a dictionary, the same
			// resolver execute uses for the connection name, and the resolved text is what gets
			// run and reported.
			return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
	}
}
