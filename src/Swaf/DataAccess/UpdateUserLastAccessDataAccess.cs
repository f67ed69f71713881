/*
 * Sets the last access time, user id and anonymous flag on the UserLogins row whose sessionId
 * matches a value read from the request info. execute gets a connection item, takes its SQL from
 * createSql, binds four parameters and runs the statement, returning the affected row count. When
 * running the statement fails with a message starting "General network error", it releases the
 * connection and loops for another attempt. The number of repeats is capped by the connection
 * item's retryCount.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess {
	public class UpdateUserLastAccessDataAccess : AdoNetDataAccess {
		public UpdateUserLastAccessDataAccess() {
		}


		#region IDataAccess Members
		public override object execute(INameAddressSupport info, out string sqql,  out System.Data.IDbCommand cmdx) {
			 IConnectionItem ici = null;
		   SqlDbType idbType;
			 IDbDataParameter idbParam;
			 object par;
			 int retryCount = 0;
			 int retryAttempts = 0;
			 sqql = "";
			 SqlCommand cmd = null;
			 while (true) {
				 try {
					 // When info holds a "_transaction" field, that value is the lookup context,
					 // so the command joins that transaction's connection; otherwise info itself
					 // is passed.
					 ici = (IConnectionItem) App.appData.get(App.resMgr.resolve( "DB.$UserLoginDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info );
					 if (ici == null)
						 throw new DataRequestException("Unable to retrieve IConnectionItem DB.$UserLoginDBConnection$.", null);
					 retryCount = ici.retryCount;
					 cmd = ici.Connection.CreateCommand() as SqlCommand;
					 cmdx = cmd;
					 cmd.CommandTimeout = 130;
					 // The command is given the connection item's transaction so that it runs
					 // inside it.
					 cmd.Transaction = (SqlTransaction) ici.ConnectionTrans;
					 sqql = createSql(info,cmd);
					 cmd.CommandText = sqql;
					 // The resolved SQL is written back only if the caller already put an "_sqql"
					 // field there.
					 if (info.containsField("_sqql")) info.put("_sqql", sqql);
					 //parameter sessionId
					 idbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					 idbParam = cmd.Parameters.Add("@" + "sessionId" , idbType, 0);
					 par =  info.get("sessionId", "externalTrusted");
					 // A business object or list is bound as its Xml text, and a null value
					 // becomes DBNull so the column is set to SQL NULL.
					 if (par is IBizObj) par = ((IBizObj) par).Xml;
					 else if (par is IBizObjList) par = ((IBizObjList) par).Xml;
					 idbParam.Value = par == null ? (object) DBNull.Value : par ;

					 //parameter userId
					 idbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					 idbParam = cmd.Parameters.Add("@" + "userId" , idbType, 0);
					 par =  info.get("user.id", "externalTrusted");
					 if (par is IBizObj) par = ((IBizObj) par).Xml;
					 else if (par is IBizObjList) par = ((IBizObjList) par).Xml;
					 idbParam.Value = par == null ? (object) DBNull.Value : par ;
					 //parameter lastAccessTime
					 idbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Date");
					 idbParam = cmd.Parameters.Add("@" + "lastAccessTime" , idbType, 0);
					 par =  info.get("lastAccessTime", "externalTrusted");
					 if (par is IBizObj) par = ((IBizObj) par).Xml;
					 else if (par is IBizObjList) par = ((IBizObjList) par).Xml;
					 idbParam.Value = par == null ? (object) DBNull.Value : par ;

					 //parameter anonUser
					 idbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Boolean");
					 idbParam = cmd.Parameters.Add("@" + "anonUser" , idbType, 0);
					 par =  info.get("anonUser", "externalTrusted");
					 if (par is IBizObj) par = ((IBizObj) par).Xml;
					 else if (par is IBizObjList) par = ((IBizObjList) par).Xml;
					 idbParam.Value = par == null ? (object) DBNull.Value : par ;
					 try {
						 return cmd.ExecuteNonQuery();
		
					 } catch (Exception execEx) {
						 // Only this message prefix leads to a retry. With retryCount 2, the first
						 // two such failures loop again and the third throws.
						 if (execEx.Message.StartsWith("General network error")) {
							 ici.release();
							 ici = null;
							 retryAttempts++;
							 if (retryAttempts > retryCount) {
								 throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, execEx);
							 }
							 // ici was released and nulled above, so the finally block only
							 // disposes the command before the next pass.
							 continue;
		
						 } else
							 throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, execEx);
					 }

			 } catch (Exception e) {
					 // This catch also wraps the DataRequestException thrown from the inner catch,
					 // adding this message around it.
					 throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
				 } finally {

					 // This runs on every pass, including before a retry, so each attempt creates
					 // a new command.
					 if (cmd != null)
						 cmd.Dispose();
					 if (ici != null)
						 ici.release();

				 }
		   }
		}	 
		#endregion


		/// <summary>
		/// Binds one parameter the way execute does. name is the info lookup key and dbName is the
		/// SQL parameter name, and no size is given.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info) {
			     SqlDbType idbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
					 IDbDataParameter idbParam = cmd.Parameters.Add("@" + dbName , idbType);


					 object par =  info.get(name, "externalTrusted");

					 if (par is IBizObj) par = ((IBizObj) par).Xml;
					 else if (par is IBizObjList) par = ((IBizObjList) par).Xml;

					 idbParam.Value = par == null ? (object) DBNull.Value : par ;
		
		}
		protected string createSql(INameAddressSupport info, SqlCommand cmd) {
			StringBuilder sb = new StringBuilder(512);
		  IBizObj criteria = null;
			
			if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;

			sb.Append(@"
    UPDATE UserLogins 
    SET 
      lastAccessTime=@lastAccessTime, userId=@userId, anonUser=@anonUser
    WHERE 
      sessionId=@sessionId;
  ");

			// The SQL text goes through the same resource resolver as the connection key, with
			// info wrapped as a dictionary for the lookups.
			return (string) App.resMgr.resolve(sb.ToString(),new NameAddressSupportDictionaryWrapper(info));
			}

	}
}
