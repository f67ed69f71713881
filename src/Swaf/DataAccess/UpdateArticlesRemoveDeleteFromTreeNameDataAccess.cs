/*
 * Runs one UPDATE against the article database that shortens ObjectTreeCounts.treeName for rows
 * whose name equals a given tree name and whose object node has a given parent host id. execute
 * gets a connection, joining the caller's transaction when "_transaction" is present, builds the
 * SQL with createSql, binds @id and @deletedTreeName, and returns the affected row count. Failures
 * whose message starts with "General network error" release the connection and loop again, bounded
 * by the connection's retryCount; other failures are wrapped in DataRequestException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	public class UpdateArticlesRemoveDeleteFromTreeNameDataAccess : Swaf.DataAccess.AdoNet.AdoNetDataAccess
	{
		public UpdateArticlesRemoveDeleteFromTreeNameDataAccess()
		: base()
		{
		}

		public override object execute(Swaf.Container.INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem connItem = null;
			
			int retryCount = 0;
			int retries = 0;
			sqql = "";

			SqlCommand cmd = null;
			
			while (true)
				try
				{
					// The connection key is resolved through the resource manager; passing the
					// "_transaction" value makes the command share the caller's open transaction
					// instead of using its own.
					connItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction")?info.get("_transaction"):info);

					if (connItem == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);

					retryCount = connItem.retryCount;

					//context of transaction
					cmd = connItem.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 10;
					// Enlisting the command in the connection's transaction lets the update commit
					// or roll back with the rest of the caller's work.
					cmd.Transaction = (SqlTransaction) connItem.ConnectionTrans;
					
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;

					// The generated SQL is written back only when the caller has already put a
					// "_sqql" field in info.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);
					
					//set the parameter list
					SqlDbType parameterType;
					IDbDataParameter newParam;
					object paramVal;
					
					parameterType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					newParam = cmd.Parameters.Add("@id", parameterType, 0);
					paramVal = info.get("id", "externalTrusted");
					// Business objects and lists are bound as their Xml text, and a missing value
					// becomes DBNull so the parameter is still sent.
					paramVal = 	(paramVal is IBizObj)?((IBizObj)paramVal).Xml:paramVal;
					paramVal = 	(paramVal is IBizObjList)?((IBizObjList)paramVal).Xml:paramVal;
					newParam.Value = paramVal==null?DBNull.Value:paramVal;

					parameterType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("String");
					newParam = cmd.Parameters.Add("@deletedTreeName", parameterType, 0);
					paramVal = info.get("deletedTreeName", "externalTrusted");
					paramVal = 	(paramVal is IBizObj)?((IBizObj)paramVal).Xml:paramVal;
					paramVal = 	(paramVal is IBizObjList)?((IBizObjList)paramVal).Xml:paramVal;
					newParam.Value = paramVal==null?DBNull.Value:paramVal;

					
					//return the number of affected rows
					try
					{
						return cmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						//if general network error, then retry
						if (ex.Message.StartsWith("General network error"))
						{
							// Setting connItem to null after releasing it stops the finally block
							// from releasing it a second time. With retryCount 2, the second and
							// third network failures run at retries 2 and 3, so the third attempt
							// throws.
							connItem.release();
							connItem = null;
							retries++;
							if (retries > retryCount)
								throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, ex);
					
							continue;
						}
						
						throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, ex);
					}
				}
				catch (Exception ex)
				{
					// This also catches the DataRequestExceptions thrown above and wraps them once
					// more.
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				}
				finally
				{
					// The finally block runs on return, continue and throw, so each pass through
					// the loop starts with a fresh command and connection.
					if (cmd != null)
						cmd.Dispose();
					if (connItem != null)
						connItem.release();
				}
		}

		/// <summary>
		/// Binds one named value from info the same way execute does, but under "@" plus dbName and
		/// without an explicit size.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, Swaf.Container.INameAddressSupport info)
		{
			SqlDbType parameterType;
			IDbDataParameter newParam;
			object paramVal;
			
			parameterType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			newParam = cmd.Parameters.Add("@" + dbName, parameterType);
			paramVal = info.get(name, "externalTrusted");
			paramVal = 	(paramVal is IBizObj)?((IBizObj)paramVal).Xml:paramVal;
			paramVal = 	(paramVal is IBizObjList)?((IBizObjList)paramVal).Xml:paramVal;
			newParam.Value = paramVal==null?DBNull.Value:paramVal;
		}

		protected string createSql(Swaf.Container.INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj criteria=null;

			if (info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;

			// SUBSTRING from position 8 drops the first seven characters, so a 10-character name
			// keeps its last three.
			sb.Append(@"
		UPDATE ObjectTreeCounts SET
			treeName = SUBSTRING(treeName, 8,1000)
		FROM ObjectTreeCounts
			INNER JOIN  ObjectTreeNodes ON ObjectTreeCounts.objectId = ObjectTreeNodes.objectId
		WHERE
			treeName = @deletedTreeName and
			(ObjectTreeNodes.parentHostId = @id)
	");

			// Placeholders in the SQL text are resolved against info's fields before the text is
			// returned.
			return App.resMgr.resolve(sb.ToString(), new Swaf.Container.NameAddressSupportDictionaryWrapper(info));
		}
	}
}
