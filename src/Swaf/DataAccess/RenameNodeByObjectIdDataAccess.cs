/*
 * Renames a node by updating the keyName and name columns of ObjectTreeCounts for the row whose
 * objectId matches, using values read from the caller's INameAddressSupport. execute gets a
 * connection item, builds the statement through createSql, binds three typed parameters and runs
 * the command. It retries when an error message marks a general network error. A value that is a
 * business object or list is bound as its Xml text. Each pass of the retry loop disposes its
 * command and releases its connection item in the finally block.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using Swaf.Container;
using Swaf.BizObj;
using System.Data;

using System.Runtime.CompilerServices;
using System.Xml;
using System.Web;
using Swaf;
using Swaf.DataAccess.AdoNet;
using Swaf.DataAccess;
namespace Swaf.DataAccess
{
    public class RenameNodeByObjectIdDataAccess : AdoNetDataAccess
    {
        public RenameNodeByObjectIdDataAccess()
        {
        }
        /// <summary>
        /// Returns the affected row count from ExecuteNonQuery, while sqql receives the SQL text
        /// and cmdx the command that ran.
        /// </summary>
        public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
        {
            IConnectionItem connectionItem = null;
            SqlDbType paramType;
            IDbDataParameter param;
            object paramValue;
            // retryCount is read from the connection item on each pass, and retries counts network
            // failures so far. With retryCount 2, the command runs at most three times before a
            // network failure is rethrown.
            int retryCount = 0;
            int retries = 0;
            sqql = "";
            SqlCommand cmd = null;
            while (true)
            {
                try
                {
                    // When info carries a _transaction field, that value is the context for
                    // looking up the connection item, so the command can join an open transaction.
                    // Otherwise info itself is used.
                    connectionItem = ((IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$AlroniaDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info));
                    if (connectionItem == null)
                        throw new DataRequestException("Unable to retrieve IConnectionItem DB.$AlroniaDBConnection$.");
                    retryCount = connectionItem.retryCount;
                    cmd = connectionItem.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;
                    // Each attempt gets a 10 second command timeout.
                    cmd.CommandTimeout = 10;
                    cmd.Transaction = (SqlTransaction)connectionItem.ConnectionTrans;
                    sqql = createSql(info, cmd);
                    cmd.CommandText = sqql;
                    // The SQL text is written back only when the caller already defined the _sqql
                    // field.
                    if (info.containsField("_sqql"))
                        info.put("_sqql", sqql);
                    // Parameter types are resolved by nickname through the SqlDbType factory
                    // rather than named as enum values.
                    paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                    param = cmd.Parameters.Add("@objectId", paramType);
                    paramValue = info.get("objectId", "externalTrusted");
                    if (paramValue is IBizObj)
                        paramValue = (paramValue as IBizObj).Xml;
                    else if (paramValue is IBizObjList)
                        paramValue = (paramValue as IBizObjList).Xml;
                    // A null value maps to DBNull.Value, so a missing objectId, keyName or name
                    // binds a database NULL.
                    param.Value = paramValue == null ? DBNull.Value : paramValue;

                    paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
                    param = cmd.Parameters.Add("@keyName", paramType);
                    paramValue = info.get("keyName", "externalTrusted");
                    if (paramValue is IBizObj)
                        paramValue = (paramValue as IBizObj).Xml;
                    else if (paramValue is IBizObjList)
                        paramValue = (paramValue as IBizObjList).Xml;
                    param.Value = paramValue == null ? DBNull.Value : paramValue;

                    paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
                    param = cmd.Parameters.Add("@name", paramType);
                    paramValue = info.get("name", "externalTrusted");
                    if (paramValue is IBizObj)
                        paramValue = (paramValue as IBizObj).Xml;
                    else if (paramValue is IBizObjList)
                        paramValue = (paramValue as IBizObjList).Xml;
                    param.Value = paramValue == null ? DBNull.Value : paramValue;

                    try
                    {
                        return cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        // Only errors whose message begins with this text are retried, and every
                        // other failure is wrapped in DataRequestException.
                        if (e.Message.StartsWith("General network error"))
                        {
                            connectionItem.release();
                            // Clearing the item after release keeps the finally block from
                            // releasing it again, before continue starts the next pass with a
                            // fresh connection.
                            connectionItem = null;
                            retries++;
                            if (retries > retryCount)
                                throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
                            else
                                continue;
                        }
                        else
                            throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);
                    }
                }
                catch (Exception e)
                {
                    throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, e);
                }
                finally
                {
                    // This runs on every exit from the try, including return and continue, so each
                    // attempt's command and connection are freed.
                    if (cmd != null)
               	        cmd.Dispose();
                    if (connectionItem != null)
                        connectionItem.release();
                }
            }
		}
        /// <summary>
        /// Binds one parameter the way execute does, except that the field name read from info may
        /// differ from the SQL parameter name, which gets an @ prefix.
        /// </summary>
        protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
        {
            SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
            IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
            object paramValue = info.get(name, "externalTrusted");
            if (paramValue is IBizObj)
                paramValue = (paramValue as IBizObj).Xml;
            else if (paramValue is IBizObjList)
                paramValue = (paramValue as IBizObjList).Xml;
            param.Value = paramValue == null ? DBNull.Value : paramValue;
        }
        protected string createSql(INameAddressSupport info, SqlCommand cmd)
        {
            StringBuilder sb = new StringBuilder(512);
            IBizObj criteria = null;
            if (info.containsField("criteria"))
                criteria = info.get("criteria") as IBizObj;

            sb.Append(@"
		UPDATE ObjectTreeCounts SET keyName=@keyName,name=@name WHERE objectId=@objectId
	");

            // The fixed UPDATE text is passed through App.resMgr.resolve with info wrapped as a
            // dictionary, and the resolved string is what execute assigns to the command.
            return App.resMgr.resolve(sb.ToString(), new Swaf.Container.NameAddressSupportDictionaryWrapper(info));
        }
    }
}
