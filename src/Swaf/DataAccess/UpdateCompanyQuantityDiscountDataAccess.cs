/*
 * Runs a parameterized UPDATE of one eComQuantityDiscounts row, matched by id, on a connection
 * item looked up from application data. execute gets a connection, builds the SQL through
 * createSql, binds six values read from the request, and returns the rows affected. If a command
 * fails with a message starting "General network error", execute releases the connection and loops
 * to try again, up to the connection's retry count. The command is disposed after every attempt. A
 * connection item that is still held is released in the finally block.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	public class UpdateCompanyQuantityDiscountDataAccess : AdoNetDataAccess
	{
		public UpdateCompanyQuantityDiscountDataAccess()
		{
		}
		/// <summary>
		/// Returns the boxed int from ExecuteNonQuery. sqql and cmdx hand the final SQL text and
		/// the command back to the caller, but the command has already been disposed by then.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			#region Variable Declarations
			IConnectionItem ci = null;
			SqlDbType sqlType;
			IDbDataParameter param;
			object val;
			int retryCount = 0;
			int tryAttempts = 0;
			sqql = "";
			System.Data.SqlClient.SqlCommand cmd = null;
			#endregion Variable Declarations
			while (true)
			{
				#region try
				try
				{
					// When the request carries a "_transaction" field, that value is the lookup
					// context, so the update joins the caller's connection and transaction.
					// Otherwise the request itself is the context.
					ci = (IConnectionItem)(App.appData.get(App.resMgr.resolve("DB.$eComDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info));
					if(ci == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$eComDBConnection$.", null);
					// tryAttempts counts network failures across loop passes. With a retryCount of
					// 2, failures one and two retry, and the third throws, giving at most three
					// executions.
					retryCount = ci.retryCount;
					cmd = ci.Connection.CreateCommand() as System.Data.SqlClient.SqlCommand;
					cmdx = cmd;
					// ADO.NET reads CommandTimeout in seconds.
					cmd.CommandTimeout = 10;
					cmd.Transaction = (System.Data.SqlClient.SqlTransaction)ci.ConnectionTrans;
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					// The SQL is written back only when the caller already has a "_sqql" field; no
					// new field is added.
					if(info.containsField("_sqql"))
						info.put("_sqql", sqql);
				#region id = Char Param
				// Each parameter is added with size 0. A business object or list is bound as its
				// Xml text, and null is bound as DBNull.
				sqlType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
				param = cmd.Parameters.Add("@id", sqlType, 0);
				val = info.get("id", "externalTrusted");
				if(val is IBizObj)
					val = ((IBizObj)val).Xml;
				else if(val is IBizObjList)
					val = ((IBizObjList)val).Xml;
				param.Value = (val == null) ? DBNull.Value : (object)val;
				#endregion id = Char Param
				#region name = Char Param
				sqlType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
				param = cmd.Parameters.Add("@name", sqlType, 0);
				val = info.get("name", "externalTrusted");
				if(val is IBizObj)
					val = ((IBizObj)val).Xml;
				else if(val is IBizObjList)
					val = ((IBizObjList)val).Xml;
				param.Value = (val == null) ? DBNull.Value : (object)val;
				#endregion name = Char Param
				#region quantity = Int Param
				sqlType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Integer");
				param = cmd.Parameters.Add("@quantity", sqlType, 0);
				val = info.get("quantity", "externalTrusted");
				if(val is IBizObj)
					val = ((IBizObj)val).Xml;
				else if(val is IBizObjList)
					val = ((IBizObjList)val).Xml;
				param.Value = (val == null) ? DBNull.Value : (object)val;
				#endregion quantity = Int Param
				#region baseDiscount = Decimal Param
				sqlType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Money");
				param = cmd.Parameters.Add("@baseDiscount", sqlType, 0);
				val = info.get("baseDiscount", "externalTrusted");
				if(val is IBizObj)
					val = ((IBizObj)val).Xml;
				else if(val is IBizObjList)
					val = ((IBizObjList)val).Xml;
				param.Value = (val == null) ? DBNull.Value : (object)val;
				#endregion baseDiscount = Decimal Param
				#region percentCost = Decimal Param
				sqlType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Decimal");
				param = cmd.Parameters.Add("@percentCost", sqlType, 0);
				val = info.get("percentCost", "externalTrusted");
				if(val is IBizObj)
					val = ((IBizObj)val).Xml;
				else if(val is IBizObjList)
					val = ((IBizObjList)val).Xml;
				param.Value = (val == null) ? DBNull.Value : (object)val;
				#endregion percentCost = Decimal Param
				#region bizRuleCalculator = Char Param
				sqlType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
				param = cmd.Parameters.Add("@bizRuleCalculator", sqlType, 0);
				val = info.get("bizRuleCalculator", "externalTrusted");
				if(val is IBizObj)
					val = ((IBizObj)val).Xml;
				else if(val is IBizObjList)
					val = ((IBizObjList)val).Xml;
				param.Value = (val == null) ? DBNull.Value : (object)val;
				#endregion bizRuleCalculator = Char Param
				#region catch (network error only)
					try
					{
						// The count of affected rows is 0 when no row has the given id.
						return cmd.ExecuteNonQuery();
					}
					catch(Exception e)
					{
						// Only this message prefix leads to a retry. Any other execution error is
						// wrapped and thrown at once.
						if(e.Message.StartsWith("General network error"))
						{
							// ci is set to null after release so that the finally block, which
							// still runs on continue, does not release it a second time.
							ci.release();
							ci = null;
							tryAttempts++;
							if(tryAttempts > retryCount)
								throw new DataRequestException(this.GetType().Name,"General network error executing data command" + sqql, e);
							continue;
						}
						else
							throw new DataRequestException(this.GetType().Name,"Error executing data command" + sqql, e);
					}
				#endregion catch (network error only)
				}
				catch(Exception e)
				{
					// This catch also receives the DataRequestExceptions thrown by the inner
					// catch, so those reach the caller wrapped a second time.
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
				}
				finally
				{
					// The finally block runs on return, throw and continue alike, so every
					// attempt's command is disposed before the next one is built.
					if(cmd != null)
						cmd.Dispose();
					if(ci != null)
						ci.release();
				}
				#endregion try
			}
		} // end object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)

		/// <summary>
		/// Binds one named request value as "@"+dbName, using the same conversion of Xml objects
		/// and nulls as the inline blocks in execute.
		/// </summary>
		protected void addParameter(System.Data.SqlClient.SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType sqlType	= (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add("@" + dbName, sqlType);
			var val = info.get(name, "externalTrusted");
			if(val is IBizObj)
				val = ((IBizObj)val).Xml;
			else if(val is IBizObjList)
				val = ((IBizObjList)val).Xml;
			param.Value = (val == null) ? DBNull.Value : (object)val;
		}

		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			#region Variable Declarations
			IBizObj criteria = null;
			#endregion Variable Declarations
			#region Deal with Criteria Object
			if(info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;
			#endregion Deal with Criteria Object
			// The SET list and the WHERE clause use only named parameters, so no request value is
			// pasted into the SQL text.
			sb.Append(@"
		UPDATE eComQuantityDiscounts
		SET 
		name=@name, quantity=@quantity, baseDiscount=@baseDiscount, percentCost=@percentCost, bizRuleCalculator=@bizRuleCalculator
		WHERE id=@id;
	");
			// The text is passed through the resource manager with the request as the name source
			// before it is returned.
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		} // end string createSql(INameAddressSupport info)		
	} // end Class UpdateCompanyQuantityDiscountDataAccess
} // end NameSpace
