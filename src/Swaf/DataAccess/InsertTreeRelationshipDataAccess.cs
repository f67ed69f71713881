/*
 * Inserts one row into ObjectTreeNodes that links a node id to its parent id, its parent host id
 * and its object id. execute gets a connection from application data, builds the SQL through
 * createSql, binds four GUID parameters read from the info and runs ExecuteNonQuery, returning the
 * affected row count. If the error message starts with "General network error", it releases the
 * connection and loops to try again with a fresh connection, up to the connection's retryCount.
 * Any other failure is wrapped in a DataRequestException.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Inserts a relationship node into the object tree.
	/// </summary>
	public class InsertTreeRelationshipDataAccess:AdoNetDataAccess
	{
		public InsertTreeRelationshipDataAccess()
		{
		}

		/// <summary>
		/// The boxed row count is the result. sqql receives the resolved SQL text and cmdx the
		/// command object, which the finally block disposes before the caller receives it.
		/// </summary>
		public override object execute(INameAddressSupport info,out string sqql,out IDbCommand cmdx)
		{
			IConnectionItem conn = null;
			System.Data.SqlDbType dbType;
			System.Data.IDbDataParameter param;
			object val;
			// retrys is refreshed from each connection. retryCnt persists across loop passes and
			// counts network-error retries.
			int retrys = 0;
			int retryCnt = 0;
			sqql="";

			System.Data.SqlClient.SqlCommand sqlCmd = null;
			
			// Only the network-error branch loops. Every other path returns or throws.
			while (true)
			{
				try
				{
					// Retrieve the IDbConnection
					conn = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$AlroniaDBConnection$"),(info.containsField("_transaction"))? info.get("_transaction"):info);
					if (conn == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$AlroniaDBConnection$.",null);

					retrys = conn.retryCount;

					// Create the command
					sqlCmd = conn.Connection.CreateCommand() as SqlCommand;
					cmdx = sqlCmd;
					sqlCmd.CommandTimeout = 10;

					// Set the command transaction if the connection has one
					sqlCmd.Transaction = (SqlTransaction)conn.ConnectionTrans;
					// createSql resolves any tags in the SQL against the info before the text is
					// assigned to the command.
					sqql = createSql(info,sqlCmd);
					sqlCmd.CommandText = sqql;
					// The SQL is written back only when the caller has already placed an _sqql
					// field in the info.
					if (info.containsField("_sqql"))
						info.put("_sqql",sqql);

					// Turn the arguments into data parameters for this command
					dbType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					// Each of the four parameters is bound the same way. The value is read with
					// "externalTrusted", a business object or list is replaced by its XML, and
					// null becomes DBNull.
					param = sqlCmd.Parameters.Add("@id",dbType,0);
					val = info.get("id","externalTrusted");
					if (val is IBizObj)
						val = ((IBizObj)val).Xml;
					else
					{
						if (val is IBizObjList)
							val = ((IBizObjList)val).Xml;
					}
					param.Value = (val==null)?DBNull.Value:val;
					dbType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = sqlCmd.Parameters.Add("@parentHostId",dbType,0);
					val = info.get("parentHostId","externalTrusted");
					if (val is IBizObj)
						val = ((IBizObj)val).Xml;
					else
					{
						if (val is IBizObjList)
							val = ((IBizObjList)val).Xml;
					}
					param.Value = (val==null)?DBNull.Value:val;
					dbType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = sqlCmd.Parameters.Add("@parentId",dbType,0);
					val = info.get("parentId","externalTrusted");
					if (val is IBizObj)
						val = ((IBizObj)val).Xml;
					else
					{
						if (val is IBizObjList)
							val = ((IBizObjList)val).Xml;
					}
					param.Value = (val==null)?DBNull.Value:val;
					dbType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = sqlCmd.Parameters.Add("@objectId",dbType,0);
					val = info.get("objectId","externalTrusted");
					if (val is IBizObj)
						val = ((IBizObj)val).Xml;
					else
					{
						if (val is IBizObjList)
							val = ((IBizObjList)val).Xml;
					}
					param.Value = (val==null)?DBNull.Value:val;

					// Execute the insert
					try
					{
						// Return the rows affected by execution
						return sqlCmd.ExecuteNonQuery();
					}
					catch (Exception x)
					{
						// Only this message prefix counts as retryable. The connection is nulled
						// so finally does not release it twice. With retryCount 2, the third
						// network error makes retryCnt 3 > 2 and throws, so at most three attempts
						// run.
						if (x.Message.StartsWith("General network error"))
						{
							conn.release();
							conn = null;
							retryCnt++;
							if (retryCnt > retrys)
								throw new DataRequestException(this.GetType().Name,"General network error executing data command"+sqql,x);

							continue;
						}
						throw new DataRequestException(this.GetType().Name,"Error executing data command"+sqql,x);
					}
				}
				catch (Exception x)
				{
					throw new DataRequestException(this.GetType().Name,"Failure setting up parameters for query: " + sqql,x);
				}
				finally
				{
					// This block runs on every exit, including continue, so each pass disposes its
					// own command.
					if (sqlCmd != null)
						sqlCmd.Dispose();
					if (conn != null)
						conn.release();
				}
			}
		}

		/// <summary>
		/// Binds one parameter named "@"+dbName. The value is looked up by name with the same XML
		/// and DBNull conversion as execute, and no size is given.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr,INameAddressSupport info)
		{
			System.Data.SqlDbType dbType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			System.Data.IDbDataParameter param = cmd.Parameters.Add("@"+dbName,dbType);

			object val = info.get(name,"externalTrusted");
			if (val is IBizObj)
				val = ((IBizObj)val).Xml;
			else
			{
				if (val is IBizObjList)
					val = ((IBizObjList)val).Xml;
			}
			param.Value = (val==null)?DBNull.Value:val;
		}

		/// <summary>
		/// Builds the fixed INSERT and resolves tags in it against the info, which is wrapped as a
		/// dictionary.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sqlSb = new StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;

			sqlSb.Append(@"
		INSERT INTO ObjectTreeNodes(id,parentId,parentHostId,objectId)
		VALUES(@id,@parentId,@parentHostId,@objectId)
	");

			// Resolve any tags in the sql against the info values
			return App.resMgr.resolve(sqlSb.ToString(),new NameAddressSupportDictionaryWrapper(info));
		}
	}
}
