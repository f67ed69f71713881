/*
 * Inserts one row into the UserLogins table from fields read out of an INameAddressSupport.
 * execute gets a connection item, builds the INSERT text with createSql, binds eight parameters
 * whose SQL types come from the SqlDbType factory by nickname, and runs the command. A failure
 * whose message starts with "General network error" releases the connection and restarts the loop,
 * up to the connection item's retry count. Any other failure is wrapped in DataRequestException.
 * addParameter performs the same binding steps as each inline block in execute.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using Swaf.Container;
using Swaf.BizObj;

namespace Swaf.DataAccess
{
	public class AddNewUserLoginDataAccess:Swaf.DataAccess.AdoNet.AdoNetDataAccess
	{

    public AddNewUserLoginDataAccess() : base () {}
    
		/// <summary>
		/// info.user.id
		/// info.sessionId
		/// info.anonUser
		/// info.loginTime
		/// info.lastAccessTime
		/// info.browserInfo
		/// info.referrer
		/// info.userIPAddresses
		/// </summary>
		public override object execute(Swaf.Container.INameAddressSupport info, out string sqql, out System.Data.IDbCommand cmdx) {
			// Set back to null after a release so the finally block does not release the same item
			// twice.
			IConnectionItem dbInfo=null;
      int retryCnt=0;
      // Counts network-error failures across loop passes and is compared with retryCnt.
      int ret=0;
      
			SqlDbType dbType;
			IDbDataParameter parm;
			object val;
			SqlCommand cmd=null;
      sqql="";
      do {
        try {
          // When info carries a "_transaction" field, that value rather than info is passed as the
          // second argument to appData.get.
          dbInfo = (IConnectionItem) App.appData.get(App.resMgr.resolve("DB.$UserLoginDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : (object) info);
          if (dbInfo == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$UserLoginDBConnection$.", null);
          // Read again from each freshly obtained item, so the limit comes from the latest
          // connection.
          retryCnt = dbInfo.retryCount;
          
          cmd = dbInfo.Connection.CreateCommand() as SqlCommand;
          cmdx = cmd;
          
          cmd.CommandTimeout = 130;	// Default to 130 seconds
          // The as-cast gives null when ConnectionTrans is not a SqlTransaction, leaving the
          // command without a transaction.
          cmd.Transaction= dbInfo.ConnectionTrans as SqlTransaction;
          
          sqql = createSql(info, cmd);
          cmd.CommandText=sqql;
          // The generated SQL is written back only when the caller supplied a "_sqql" field.
          if (info.containsField("_sqql")) info.put("_sqql", sqql);

					// The SQL type is looked up by nickname through the factory keyed by the
					// SqlDbType type name.
					dbType = (System.Data.SqlDbType) App.factories[typeof(System.Data.SqlDbType).FullName].createFromNickName("String");
          parm = cmd.Parameters.Add("@sessionId", dbType);
          val = info.get("sessionId", "externalTrusted");
          // A business object or list is bound as its Xml text rather than as the object itself.
          if (val is IBizObj) val = ((IBizObj) val).Xml;
          else if (val is IBizObjList) val = ((IBizObjList) val).Xml;

          // A missing value becomes DBNull.Value, so the column receives SQL NULL.
          parm.Value = val == null ? DBNull.Value : val;
        
					dbType = (System.Data.SqlDbType) App.factories[typeof(System.Data.SqlDbType).FullName].createFromNickName("UniqueIdentifier");
          parm = cmd.Parameters.Add("@userId", dbType);
          // The dotted address reads the id of the user entry in info.
          val = info.get("user.id", "externalTrusted");
          if (val is IBizObj) val = ((IBizObj) val).Xml;
          else if (val is IBizObjList) val = ((IBizObjList) val).Xml;

          parm.Value = val == null ? DBNull.Value : val;
        
					dbType = (System.Data.SqlDbType) App.factories[typeof(System.Data.SqlDbType).FullName].createFromNickName("Boolean");
          parm = cmd.Parameters.Add("@anonUser", dbType);
          val = info.get("anonUser", "externalTrusted");
          if (val is IBizObj) val = ((IBizObj) val).Xml;
          else if (val is IBizObjList) val = ((IBizObjList) val).Xml;

          parm.Value = val == null ? DBNull.Value : val;

					dbType = (System.Data.SqlDbType) App.factories[typeof(System.Data.SqlDbType).FullName].createFromNickName("Date");
          parm = cmd.Parameters.Add("@loginTime", dbType);
          val = info.get("loginTime", "externalTrusted");
          if (val is IBizObj) val = ((IBizObj) val).Xml;
          else if (val is IBizObjList) val = ((IBizObjList) val).Xml;

          parm.Value = val == null ? DBNull.Value : val;

					dbType = (System.Data.SqlDbType) App.factories[typeof(System.Data.SqlDbType).FullName].createFromNickName("Date");
          parm = cmd.Parameters.Add("@lastAccessTime", dbType);
          val = info.get("lastAccessTime", "externalTrusted");
          if (val is IBizObj) val = ((IBizObj) val).Xml;
          else if (val is IBizObjList) val = ((IBizObjList) val).Xml;

          parm.Value = val == null ? DBNull.Value : val;

					dbType = (System.Data.SqlDbType) App.factories[typeof(System.Data.SqlDbType).FullName].createFromNickName("String");
          parm = cmd.Parameters.Add("@browserInfo", dbType);
          val = info.get("browserInfo", "externalTrusted");
          if (val is IBizObj) val = ((IBizObj) val).Xml;
          else if (val is IBizObjList) val = ((IBizObjList) val).Xml;

          parm.Value = val == null ? DBNull.Value : val;
        
					dbType = (System.Data.SqlDbType) App.factories[typeof(System.Data.SqlDbType).FullName].createFromNickName("String");
          parm = cmd.Parameters.Add("@referrer", dbType);
          val = info.get("referrer", "externalTrusted");
          if (val is IBizObj) val = ((IBizObj) val).Xml;
          else if (val is IBizObjList) val = ((IBizObjList) val).Xml;

          parm.Value = val == null ? DBNull.Value : val;
        
					dbType = (System.Data.SqlDbType) App.factories[typeof(System.Data.SqlDbType).FullName].createFromNickName("String");
          parm = cmd.Parameters.Add("@userIPAddresses", dbType);
          val = info.get("userIPAddresses", "externalTrusted");
          if (val is IBizObj) val = ((IBizObj) val).Xml;
          else if (val is IBizObjList) val = ((IBizObjList) val).Xml;

          parm.Value = val == null ? DBNull.Value : val;

          try {
            // Returns the affected row count from ExecuteNonQuery, normally 1 for this single-row
            // INSERT.
            return cmd.ExecuteNonQuery();
          } catch (Exception ex) {
            // Only this message prefix triggers a retry. With retryCnt 2, failures one and two
            // retry (ret 1 and 2), and the third gives ret 3 > 2 and throws, so there are at most
            // three attempts.
            if (ex.Message.StartsWith("General network error")) {
              dbInfo.release();
              dbInfo = null;

              ret++;
              if (ret>retryCnt) throw new DataRequestException(GetType().Name, "General network error executing data command"+sqql, ex);
              // The finally block runs before the next pass, disposing this command, and each pass
              // then obtains a new connection item and command.
              continue;
            }
            throw new DataRequestException(GetType().Name, "Error executing data command"+sqql, ex);
          }
        } catch (Exception ex) {
          // Exceptions thrown from the inner catch also land here and are wrapped again under this
          // message.
          throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: "+sqql, ex);
        } finally {
          // Runs on return, throw and continue alike, so every attempt disposes its command and
          // releases any connection item still held.
          if (cmd != null) cmd.Dispose();
          if (dbInfo != null) dbInfo.release();
        }
      } while (true);
		}
	
		/// <summary>
		/// Binds one named parameter: name is the address read from info, dbName becomes the "@"
		/// parameter name, and paramTypeStr is the factory nickname for the SQL type.
		/// </summary>
		protected void addParameter(SqlCommand cmd, String name, String dbName, string paramTypeStr, INameAddressSupport info) {
			SqlDbType dbType;
			IDbDataParameter parm;
			Object val;
			    
      dbType = (System.Data.SqlDbType) App.factories[typeof(System.Data.SqlDbType).FullName].createFromNickName(paramTypeStr);
      parm = cmd.Parameters.Add("@"+dbName, dbType);
      val = info.get(name, "externalTrusted");
      if (val is IBizObj) val = ((IBizObj) val).Xml;
      else if (val is IBizObjList) val = ((IBizObjList) val).Xml;

      parm.Value = val == null ? DBNull.Value : val;
		}

		protected string createSql(INameAddressSupport info, SqlCommand cmd) {
      System.Text.StringBuilder sql = new System.Text.StringBuilder(512);
      IBizObj criteria=null;
      if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;
			
      sql.Append(@"
    INSERT INTO UserLogins
    (sessionId,userId,anonUser,loginTime,lastAccessTime,browserInfo,referrer,userIPAddresses)
    VALUES
    (@sessionId,@userId,@anonUser,@loginTime,@lastAccessTime,@browserInfo,@referrer,@userIPAddresses)
  ");
      
      // The INSERT text goes through the resource manager with info wrapped as a dictionary, so
      // any resolvable tokens are expanded from info's fields before the text becomes CommandText.
      return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
    }

	}
}
