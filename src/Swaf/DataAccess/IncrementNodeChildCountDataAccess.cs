/*
 * Increments one per-level child counter on an ObjectTreeCounts row and stamps the last child
 * update date and user id. execute gets a pooled connection item, builds the UPDATE text through
 * createSql, binds @id, @lastChildUpdated and @lastChildUpdatedByUserId from info, and runs it as
 * a non-query. A "General network error" releases the connection and restarts the loop with a
 * fresh connection and command, up to the item's retryCount extra tries.
 */
using System;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	public class IncrementNodeChildCountDataAccess : AdoNetDataAccess
	{
		public IncrementNodeChildCountDataAccess():base()
		{
		}

		public override System.Object execute(Swaf.Container.INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem itm = null;
			int currRetry = 0;
			int maxRetry = 0;
			SqlDbType dbType;
			IDbDataParameter param;
			object val;
			sqql = "";
			SqlCommand cmd = null;

			while(true)
			{
				try
				{
					// The connection is looked up with the "_transaction" value as context when
					// info has one, so the update joins that caller's transaction; otherwise info
					// itself is the context.
					itm = (IConnectionItem) App.appData.get(App.resMgr.resolve("DB.$AlroniaDBConnection$"),info.containsField("_transaction") ? info.get("_transaction") : info);
					if (itm == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$AlroniaDBConnection$.",null);
					// Retries are counted against this value, so with retryCount 2 a network error
					// can trigger at most 3 attempts in total, since the check is currRetry >
					// maxRetry.
					maxRetry = itm.retryCount;
					cmd = itm.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction) itm.ConnectionTrans;
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					// The generated SQL is copied back only when the caller already defined a
					// "_sqql" field.
					if (info.containsField("_sqql"))
						info.put("_sqql",sqql);

					// Setup the Parameters
					dbType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Guid");
					param = cmd.Parameters.Add("@id",dbType,0);
					val = info.get("id","externalTrusted");
					// Business objects and lists are bound as their XML text, not as objects.
					if (val is IBizObj) val = ((INameAddressSupport) val).Xml; else if (val is IBizObjList) val = ((IBizObjList) val).Xml;
					param.Value = val == null ? DBNull.Value : val;
                    
					dbType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Date");
					param = cmd.Parameters.Add("@lastChildUpdated",dbType,0);
					val = info.get("lastChildUpdated","externalTrusted");
					if (val is IBizObj) val = ((INameAddressSupport) val).Xml; else if (val is IBizObjList) val = ((IBizObjList) val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					dbType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Guid");
					param = cmd.Parameters.Add("@lastChildUpdatedByUserId",dbType,0);
					val = info.get("lastChildUpdatedByUserId","externalTrusted");
					if (val is IBizObj) val = ((INameAddressSupport) val).Xml; else if (val is IBizObjList) val = ((IBizObjList) val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					try
					{
						// Returns the affected row count, boxed; 0 means no ObjectTreeCounts row
						// had that objectId.
						return cmd.ExecuteNonQuery();
					}
					catch(Exception e)
					{
						if (e.Message.StartsWith("General network error"))
						{
							// damn!  retry!
							itm.release();
							// Cleared after release so the finally block does not release the same
							// item a second time before the retry.
							itm = null;
							currRetry++;
							if (currRetry > maxRetry)
								throw new DataRequestException(GetType().Name,"General network error executing data command"+sqql,e);
							else
								continue;
						}
						throw new DataRequestException(GetType().Name,"Error executing data command"+sqql, e);
					}
				}
				catch (Exception e)
				{
					throw new DataRequestException(GetType().Name,"Failure setting up parameters for query: "+sqql,e);
				}
				finally
				{
					// Runs on every pass, including a retry, so each attempt gets a new command.
					if (cmd != null)
						cmd.Dispose();
					if (itm != null)
						itm.release();
				}
			}// end retry
		} // end execute

		protected void addParameter(SqlCommand cmd,string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType dbType;
			IDbDataParameter param;
			object val;
			// Same binding steps as in execute, but with the parameter type given by nickname and
			// the size left to the provider.
			dbType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			param = cmd.Parameters.Add("@"+dbName,dbType);
			val = info.get(name,"externalTrusted");
			if (val is IBizObj) val = ((INameAddressSupport) val).Xml; else if (val is IBizObjList) val=((IBizObjList) val).Xml;
			param.Value = val == null ? DBNull.Value : val;
		}

		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder retval = new StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;
			object level = info.get("level");
			// Only an all-digit level is accepted, so level 3 targets column totalL3, while null
			// or "3a" leaves the bare column name totalL.
			string levelText = level != null && Regex.IsMatch(level.ToString(), @"^\d+$") ? level.ToString() : "";
			retval.Append(@"
		UPDATE ObjectTreeCounts SET 
				totalL");
			retval.Append(levelText);
			retval.Append(" = totalL");
			retval.Append(levelText);
			retval.Append(@" +1,
				lastChildUpdated = @lastChildUpdated,
				lastchildUpdatedByUserId = @lastChildUpdatedByUserId
		WHERE objectId=@id
	");
			// Now do some additional follow up replacements.
			return App.resMgr.resolve(retval.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}//end createSql
	}
}
