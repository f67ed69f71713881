using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Deletes the child count entry of an object tree node.
	/// </summary>
	public class DeleteNodeChildCountDataAccess : AdoNetDataAccess
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public DeleteNodeChildCountDataAccess()
		{
		}

		/// <summary>
		/// Sets up the SQL command and its parameters from the data in the
		/// NameAddressSupport passed in and executes it, retrying on general
		/// network errors up to the connection's retry count.
		/// Returns the number of rows affected.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out System.Data.IDbCommand cmdx)
		{
			IConnectionItem connectionItem = null;
			SqlDbType pType;
			IDbDataParameter p;
			object val;
			int retryCount = 0;
			int trys = 0;

			sqql = "";
			SqlCommand cmd = null;
			while (true)
			{
				try
				{
					// When the request carries a "_transaction" field, the connection is looked up
					// by that value, so the delete joins the caller's transaction.
					connectionItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$AlroniaDBConnection$"), (info.containsField("_transaction") ? info.get("_transaction") : info));
					if (connectionItem == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$AlroniaDBConnection$.", null);
					
					// The retry limit is read on every pass from the connection just obtained.
					retryCount = connectionItem.retryCount;

					cmd = connectionItem.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;

					cmd.CommandTimeout = 10;
					// The command must carry the connection's transaction, or SqlClient refuses to
					// run it on a connection that has one open.
					cmd.Transaction = (SqlTransaction)connectionItem.ConnectionTrans;

					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;

					// The SQL text is written back only when the caller asked for it by supplying
					// a "_sqql" field.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);

                    pType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                    p = cmd.Parameters.Add("@id", pType);
                    val = info.get("id", "externalTrusted");

                    // Business objects and lists are sent as their XML, and a null id becomes
                    // DBNull.
                    cmd.Parameters["@id"].Value = (val is IBizObj ? ((IBizObj)val).Xml : (val is IBizObjList ? ((IBizObjList)val).Xml : val)) ?? DBNull.Value;

					try
					{
						return cmd.ExecuteNonQuery();
					}
					catch(Exception e)
					{
						// Only errors whose message starts with "General network error" are
						// retried; with a retry count of 2, the command runs at most 3 times
						// before giving up.
						if (e.Message.StartsWith("General network error"))
						{
							connectionItem.release();
							connectionItem = null;
							trys++;
							if (trys > retryCount)
								throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
							// The finally block still runs on continue, so the command is disposed
							// before the next pass gets a new connection and command.
							continue;
						}
						throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);
					}
				}
				catch(Exception exc)
				{
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, exc);
				}
				finally
				{
					if (cmd != null)
						cmd.Dispose();
					if (connectionItem != null)
						connectionItem.release();
				}

			} // while (true)

		}

		/// <summary>
		/// Other classes can use this method to quickly set up integer, string & date params.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType pType;
			object val;

			pType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter p = cmd.Parameters.Add("@" + dbName, pType);
			val = info.get(name, "externalTrusted");
					
			p.Value = (val is IBizObj ? ((IBizObj)val).Xml : (val is IBizObjList ? ((IBizObjList)val).Xml : val)) ?? DBNull.Value;
		}

		/// <summary>
		/// Builds the SQL that deletes the child count entry of the node given by @id.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj criteria = null;

			if (info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;

			sb.Append(@"
		DELETE FROM ObjectTreeCounts WHERE objectId=@id
	");
	
			// The SQL text is passed through the resource manager, which can substitute values
			// taken from the request.
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
	}
}
