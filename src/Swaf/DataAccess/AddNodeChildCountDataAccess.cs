/*
 * Inserts one row into the ObjectTreeCounts table through SqlClient. execute looks up a connection
 * item in App.appData, creates a command bound to that connection's transaction, gets the INSERT
 * text from createSql and binds sixteen named parameters from fields of info, each loaded the same
 * way. It then runs the command and returns the count of affected rows. If the error message
 * starts with "General network error", the connection is released and the whole loop runs again,
 * up to the connection's retryCount. addParameter holds the same single-parameter binding in
 * reusable form.
 */
using System;
using Swaf.BizObj;
using Swaf.Container;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	/// <summary>  Insert a row into ObjectTreeCounts, recording the child counts of a node.
	/// </summary>
	public class AddNodeChildCountDataAccess : AdoNetDataAccess
	{
		#region Constructor
		/// <summary>  Constructor.  
		/// </summary>
		public AddNodeChildCountDataAccess()
		{
		}
		#endregion		

		#region execute
		/// <summary>  Do Add Node Child Count DataAccess.
		/// 
		/// </summary>
		/// <param name="info">      What to do.
		/// </param>
		/// <param name="sqql">      Placeholder for sql command.
		/// </param>
		/// <param name="cmdx">      placeholder for command.
		/// 
		/// </param>
		/// <returns>  rows affected.
		/// </returns>
		/// <exception cref="Swaf.DataAccess.DataRequestException">.
		/// </exception>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			// Starts null so the finally block can tell whether a connection was obtained in this
			// pass before releasing it.
			IConnectionItem conn = null;				
			SqlDbType dbType;
			IDbDataParameter dbParam;
			object valueObj;				
			// Filled from the connection item on each pass; together with retrysAttempted it
			// limits how many network-error retries the loop allows.
			int retryCount = 0;
			int retrysAttempted = 0;
			// Given a value up front so the out parameter is set and the error messages below can
			// include it even when createSql never ran.
			sqql = "";		
			SqlCommand cmd = null;
			while(true) 
			{
				try 
				{
					// The lookup key pairs the resolved connection name with the _transaction
					// field's value when info has one, and with info itself otherwise. A caller
					// running under a transaction therefore has its connection looked up by that
					// transaction object.
					conn = (IConnectionItem) App.appData[App.resMgr.resolve("DB.$AlroniaDBConnection$"), (info.containsField("_transaction") ? info.get("_transaction") : info)];
					if(conn == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$AlroniaDBConnection$.", null);	
					retryCount = conn.retryCount;
					// A new command is built on every pass of the loop, so parameters are added to
					// an empty collection each time rather than piling up across retries.
					cmd      = conn.Connection.CreateCommand() as SqlCommand;	
					cmdx     = cmd;
					cmd.CommandTimeout = 10; // # seconds of : command time
					// The cast requires the connection item's ConnectionTrans to be a
					// SqlTransaction or null. Null leaves the command outside any transaction.
					cmd.Transaction = (SqlTransaction) conn.ConnectionTrans;
					sqql = createSql(info, cmd);	
					cmd.CommandText = sqql;
					// Only the first SQL text is recorded, so a retry or a later call with the
					// same info does not overwrite an existing _sqql value.
					if(!info.containsField("_sqql"))
						info.put("_sqql", sqql);
					
	
					// handle parameters
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Guid");
					// Every parameter block follows one pattern: add the parameter with size 0,
					// read the field from info in "externalTrusted" mode, and pass business
					// objects and lists as their Xml. A null value becomes DBNull.Value so the
					// column receives SQL NULL.
					dbParam  = cmd.Parameters.Add("@objectId", dbType, 0);
					valueObj = info.get("objectId", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);
	
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Guid");
					dbParam  = cmd.Parameters.Add("@rootId", dbType, 0);
					valueObj = info.get("rootId", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);		
	
					
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("String");
					dbParam  = cmd.Parameters.Add("@treeName", dbType, 0);
					valueObj = info.get("treeName", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);
									
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("String");
					dbParam  = cmd.Parameters.Add("@keyName", dbType, 0);
					valueObj = info.get("keyName", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);
					
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("String");
					dbParam  = cmd.Parameters.Add("@name", dbType, 0);
					valueObj = info.get("name", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);
					
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Int");
					dbParam  = cmd.Parameters.Add("@depth", dbType, 0);
					valueObj = info.get("depth", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);
	
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Int");
					dbParam  = cmd.Parameters.Add("@totalL1", dbType, 0);
					// The dotted name reads totalL1 from the nested counts object inside info; the
					// other count and date parameters below read from the same object.
					valueObj = info.get("counts.totalL1", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);
	
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Int");
					dbParam  = cmd.Parameters.Add("@totalL2", dbType, 0);
					valueObj = info.get("counts.totalL2", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);			
	
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Int");
					dbParam  = cmd.Parameters.Add("@totalL3", dbType, 0);
					valueObj = info.get("counts.totalL3", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);	
					
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Int");
					dbParam  = cmd.Parameters.Add("@totalL4", dbType, 0);
					valueObj = info.get("counts.totalL4", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);	
					
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Int");
					dbParam  = cmd.Parameters.Add("@totalViews", dbType, 0);
					valueObj = info.get("counts.totalViews", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);	
					
					// The SqlDbType for the nick name "Date" comes from the factory, so whatever
					// that factory maps the name to sets how dateUpdated, dateCreated and
					// lastChildUpdated are sent.
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Date");
					dbParam  = cmd.Parameters.Add("@lastChildUpdated", dbType, 0);
					valueObj = info.get("counts.lastChildUpdated", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);			
	
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Guid");
					dbParam  = cmd.Parameters.Add("@luById", dbType, 0);
					// This value goes into the lastChildUpdatedByUserId column through the shorter
					// parameter name @luById used in the VALUES list.
					valueObj = info.get("counts.lastChildUpdatedBy.id", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);										
	
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Date");
					dbParam  = cmd.Parameters.Add("@dateUpdated", dbType, 0);
					valueObj = info.get("counts.dateUpdated", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);	
					
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Date");
					dbParam  = cmd.Parameters.Add("@dateCreated", dbType, 0);
					valueObj = info.get("counts.dateCreated", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);										
	
	
					dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Guid");
					dbParam  = cmd.Parameters.Add("@authorId", dbType, 0);
					valueObj = info.get("counts.author.id", "externalTrusted");
					if(valueObj is IBizObj)
						valueObj = ((IBizObj) valueObj).Xml;
					else if(valueObj is IBizObjList)
						valueObj = ((IBizObjList) valueObj).Xml;						
					dbParam.Value = (valueObj == null ? DBNull.Value : valueObj);	
					
	
					try	
					{
						// ExecuteNonQuery's count of affected rows is returned boxed as object.
						// The finally block still runs afterwards, so the command is disposed and
						// the connection released.
						return cmd.ExecuteNonQuery();
					}						
					catch (Exception e)
					{ 
						// Only errors whose message text begins with this phrase are retried.
						// Every other exception is wrapped at once with the SQL text appended.
						if(e.Message.StartsWith("General network error"))
						{							
							// The connection is released here and set to null so the finally block
							// does not release it a second time before the loop fetches a new one.
							conn.release();
							conn = null;
							retrysAttempted++;
							// With retryCount 2, the first and second failures raise
							// retrysAttempted to 1 and 2 and continue. The third failure makes it
							// 3, which is greater than 2, so it throws after three executions in
							// all.
							if(retrysAttempted > retryCount) 
							{
								throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
							}
							else
								continue;
						}
						else
							throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);
					}				
				}
				catch (Exception ex)
				{
					// Any exception raised inside the try block, including those thrown by the
					// inner handler above, ends up here and is wrapped in another
					// DataRequestException.
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				}
				finally
				{
					// Finally runs on return, on throw and on continue, so each pass's command is
					// disposed before the next pass builds a new one.
					if(cmd != null)
						cmd.Dispose();
					if(conn != null)
						conn.release();
				}
			}
		}
		#endregion

		#region Utility Methods
		/// <summary>  Add parameter.
		/// </summary>
		/// <param name="cmd">       Command.
		/// </param>
		/// <param name="name">      Parameter name.
		/// </param>
		/// <param name="dbName">    Parameter DB name.
		/// </param>
		/// <param name="paramTypeStr">    Parameter type str.
		/// </param>
		/// <param name="info">      The datasource.
		/// </param>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			// Unlike the inline blocks in execute, the lookup name and the SQL parameter name are
			// separate arguments, and "@" is added in front of dbName here.
			SqlDbType dbType   = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			// No size is given here, unlike the explicit size 0 in execute.
			IDbDataParameter dbParam  = cmd.Parameters.Add("@" + dbName, dbType);
			object   value = info.get(name, "externalTrusted");
			if(value is IBizObj)
				value = ((IBizObj) value).Xml;
			else if(value is IBizObjList)
				value = ((IBizObjList) value).Xml;						
			// Null becomes DBNull.Value so SQL NULL is stored; business objects and lists have
			// already been turned into their Xml text above.
			dbParam.Value = (value == null ? DBNull.Value : value);
		}

		/// <summary>  createSql.
		/// </summary>
		/// <param name="info">      The wrapped data-source info.
		/// </param>
		/// <param name="cmd">       Command.
		/// 
		/// </param>
		/// <returns>  the sql insert statement.
		///  
		/// </returns>
		/// <exception cref="DataRequestException">
		/// </exception>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder build = new StringBuilder(512);
			IBizObj criteria = null;
			if(info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;
			// The lastViewed column is set by the server's GetDate() rather than by a parameter,
			// so no lastViewed field is read from info.
			build.Append(@"
		INSERT INTO ObjectTreeCounts
		(objectId, treeName, keyName, name, rootId, depth, totalL1, totalL2, totalL3, totalL4, totalViews, lastViewed, lastChildUpdated, lastChildUpdatedByUserId,
			dateUpdated, dateCreated, authorId)
		VALUES
		(@objectId, @treeName, @keyName, @name, @rootId, @depth, @totalL1, @totalL2, @totalL3, @totalL4, @totalViews, GetDate(), @lastChildUpdated, @luById,
			@dateUpdated, @dateCreated, @authorId)
	");		
			
			// The statement passes through App.resMgr.resolve with info wrapped as a dictionary,
			// so any placeholders in the text can be resolved against info's fields before it
			// becomes the command text.
			return App.resMgr.resolve(build.ToString(), new NameAddressSupportDictionaryWrapper(info));	
		}
		#endregion
	}
}
