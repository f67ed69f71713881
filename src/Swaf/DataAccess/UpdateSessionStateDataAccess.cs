/*
 * Updates one row of the SessionState table in SQL Server, keyed by session id. The execute method
 * takes a connection item from application data and builds the statement through createSql, which
 * resolves placeholders against the request values. It then binds four named parameters read from
 * the same request, runs the command and returns the affected row count. Failures whose message
 * starts with "General network error" give up the connection and rerun the whole loop until the
 * connection's retry count is used up; other failures surface as DataRequestException.
 */
namespace Swaf.DataAccess
{
	using System;
	using System.Data;
	using System.Text;
	using System.Data.SqlClient;
	using Swaf.DataAccess.AdoNet;
	using Swaf.Container;
    using Swaf.BizObj;
	
	/// <summary>Implements the doing of updates against DBs for the SessionState</summary> 
	public class UpdateSessionStateDataAccess : AdoNetDataAccess
	{
        /// <summary> Constructor</summary> 
        public UpdateSessionStateDataAccess() : base()
        {}
            
       
        /// <summary>
        ///  Does an update execution and returns the number of rows affected
        /// </summary>
        /// 
        /// <param name="info">name value collection holding information for query</param>
        /// 
        public override Object execute(INameAddressSupport info, out String sqql, out IDbCommand cmdx)
        {
            IConnectionItem conn=null;
            SqlDbType paramType;
            IDbDataParameter param;
            Object val;
            // retryCount is reloaded from each connection item, and retriesTaken counts network
            // failures across loop passes.
            Int32 retryCount=0;
            Int32 retriesTaken=0;
            sqql = "";
            
            SqlCommand cmd=null;
            // Each pass builds a fresh connection and command, so a retry repeats setup as well as
            // execution.
            while (true)
            {
                try
                {
                    // The connection name is resolved as a macro. When the request carries a
                    // "_transaction" field, that value is the context for the lookup, so the
                    // update joins the caller's transaction; otherwise the request itself is
                    // passed.
                    conn = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$SessionStateDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
                    if (conn == null) 
                        throw new DataRequestException("Unable to retrieve IConnectionItem DB.$SessionStateDBConnection$.", null);

                    retryCount = conn.retryCount;

                    cmd = conn.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;
                    cmd.CommandTimeout = 130;
                    cmd.Transaction = conn.ConnectionTrans as SqlTransaction;

                    sqql = createSql(info,cmd);
                    cmd.CommandText = sqql;
                    // The final SQL is written back only when the caller put a "_sqql" field in
                    // the request.
                    if(info.containsField("_sqql")) info.put("_sqql",sqql);

                    paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
                    // Size 0 is passed, so the length is not fixed by this call.
                    param = cmd.Parameters.Add("@" + "sessionId", paramType, 0);
                    val = info.get("sessionId", "externalTrusted");
                    // Business objects and lists are bound as their XML text, and a missing value
                    // becomes DBNull.
                    if(val is IBizObj) val=((IBizObj)val).Xml;
                    else if(val is IBizObjList) val=((IBizObjList)val).Xml;
                    param.Value = val==null?System.DBNull.Value:val;

                    paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
                    param = cmd.Parameters.Add("@" + "userName", paramType, 0);
                    val = info.get("userName", "externalTrusted");
                    if(val is IBizObj) val=((IBizObj)val).Xml;
                    else if(val is IBizObjList) val=((IBizObjList)val).Xml;
                    param.Value = val==null?System.DBNull.Value:val;

                    paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("DateTime");
                    param = cmd.Parameters.Add("@" + "lastUpdated", paramType, 0);
                    val = info.get("lastUpdated", "externalTrusted");
                    if(val is IBizObj) val=((IBizObj)val).Xml;
                    else if(val is IBizObjList) val=((IBizObjList)val).Xml;
                    param.Value = val==null?System.DBNull.Value:val;

                    paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Binary");
                    param = cmd.Parameters.Add("@" + "sessionState", paramType, 0);
                    val = info.get("sessionState", "externalTrusted");
                    if(val is IBizObj) val=((IBizObj)val).Xml;
                    else if(val is IBizObjList) val=((IBizObjList)val).Xml;
                    param.Value = val==null?System.DBNull.Value:val;

                    try
                    {
                        return cmd.ExecuteNonQuery();
                    }
                    catch(Exception e)
                    {
                          // Network failures are recognised only by the message prefix. For
                          // example, with retryCount 2, the first and second failures continue the
                          // loop and the third throws, which allows three attempts in all.
                          if(e.Message.StartsWith("General network error"))
                          {
                              // The connection is released and nulled here, so the finally block
                              // does not release it a second time before the next pass.
                              conn.release();
                              conn = null;
                              retriesTaken++;
                              if(retriesTaken > retryCount) 
                                    throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql,e);
                              continue;
                          }
                          throw new DataRequestException(GetType().Name, "Error executing data command" + sqql,e);

                    }
                }
                catch(Exception e)
                {
                    // Exceptions from setup or execution end up here, including the
                    // DataRequestException raised in the inner handler, and are wrapped with the
                    // SQL text built so far.
                    throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: "+sqql,e);
                }
                finally
                {        
                    // This runs on return, on throw and on continue, so each pass disposes its own
                    // command.
                    if(cmd != null) cmd.Dispose();
                    if(conn != null) conn.release();
                }
            }
        }
        
        /// <summary>Adds a param to the sql command</summary>
        /// 
        /// <param name="name">Name of the field in the info object</param>
        /// <param name="dbName">Name of the param in the sql command</param>
        /// <param name="paramTypeStr">Type of param </param>
        /// <param name="info">name value collection holding information for query</param>
        /// <param name="cmd">Command to add param to </param>
        /// 
        protected void addParameter(SqlCommand cmd,String name,String dbName,String paramTypeStr,INameAddressSupport info)
        {
            // The same lookup, conversion and DBNull handling as in execute, but with the
            // parameter size left to the provider.
            SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
            IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
            
            Object val = info.get(name,"externalTrusted");
            if(val is IBizObj) val=((IBizObj)val).Xml;
            else if(val is IBizObjList) val=((IBizObjList)val).Xml;
            param.Value = val==null?System.DBNull.Value:val;;
        }

        /// <summary>
        ///   generate the sql
        /// </summary>
        /// 
        protected String createSql(INameAddressSupport info, SqlCommand cmd)
        {
            StringBuilder buff = new StringBuilder(512);
            IBizObj crit =null;
            if(info.containsField("criteria"))
                crit=info.get("criteria") as IBizObj;

            // The statement refers only to named parameters, which execute binds after this method
            // returns.
            buff.Append(
                @"
		UPDATE SessionState SET
			userName=@userName,lastUpdated=@lastUpdated,sessionState=@sessionState
		WHERE
			sessionId=@sessionId
	");
            // Placeholders in the text are resolved against the request values before the
            // statement is returned.
            return App.resMgr.resolve(buff.ToString(),new NameAddressSupportDictionaryWrapper(info));
        }   // end method
	}   // end class
}
