/*
 * Inserts one credit-card payment row for a sales order into the eComPaymentInfo_CreditCard table
 * through ADO.NET. execute gets a pooled connection item, builds the INSERT text with createSql,
 * binds six typed parameters read from info, and runs the command. A "General network error"
 * releases the connection and starts the loop again, up to the connection item's retryCount. Every
 * other failure is wrapped in a DataRequestException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using Swaf;
using Swaf.DataAccess.AdoNet;
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.DataAccess
{
	[Serializable()]
	public class AddSalesOrderPaymentInfoDataAccess : AdoNetDataAccess
	{
		public AddSalesOrderPaymentInfoDataAccess()
		{
		}

		/// <summary>
		/// Returns the rows-affected count from ExecuteNonQuery, boxed as an object; sqql and cmdx
		/// expose the SQL text and the command to the caller.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
            IConnectionItem ci = null;
			SqlDbType type;
			IDbDataParameter p;
			object o;

            int retries = 0;
            int retryCount = 0;

			sqql ="";
			SqlCommand cmd = null;

			for(;;)
			{
				try
				{
					// The connection is looked up under the resolved name, using the
					// "_transaction" field as the key context when info has one, so the insert can
					// join that transaction.
					ci = (IConnectionItem)this.App.appData.get(this.App.resMgr.resolve("DB.$eComDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
					if (ci == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$eComDBConnection$.", null);
					retryCount = ci.retryCount;

					cmd = ci.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					// ADO.NET measures CommandTimeout in seconds.
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)ci.ConnectionTrans;

					sqql = createSql(info,cmd);	
					cmd.CommandText = sqql;
			        // The SQL is written back only when the caller has already created a "_sqql"
			        // field.
			        if (info.containsField("_sqql"))
				        info.put("_sqql", sqql);

					//00
					type = (SqlDbType)base.App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					// Each parameter type comes from the SqlDbType factory by nickname, and a size
					// of 0 is passed.
					p = cmd.Parameters.Add("@id", type, 0);
					o = info.get("order.id", "externalTrusted");
					// A business object or list is bound as its Xml string, and null becomes
					// DBNull so the column gets SQL NULL.
					if (o is IBizObj)
						o = ((IBizObj)o).Xml;
					else if (o is IBizObjList)
						o = ((IBizObjList)o).Xml;
					p.Value = o == null ? DBNull.Value : o;

					//01
					type = (SqlDbType)base.App.factories["System.Data.SqlDbType"].createFromNickName("VarChar");
					p = cmd.Parameters.Add("@cardType", type, 0);
					o = info.get("payment.cardType", "externalTrusted");
					if (o is IBizObj)
						o = ((IBizObj)o).Xml;
					else if (o is IBizObjList)
						o = ((IBizObjList)o).Xml;
					p.Value = o == null ? DBNull.Value : o;

					//02
					type = (SqlDbType)base.App.factories["System.Data.SqlDbType"].createFromNickName("VarChar");
					p = cmd.Parameters.Add("@cardNumber", type, 0);
					o = info.get("payment.cardNumber", "externalTrusted");
					if (o is IBizObj)
						o = ((IBizObj)o).Xml;
					else if (o is IBizObjList)
						o = ((IBizObjList)o).Xml;
					p.Value = o == null ? DBNull.Value : o;

					//03
					type = (SqlDbType)base.App.factories["System.Data.SqlDbType"].createFromNickName("VarChar");
					p = cmd.Parameters.Add("@nameOnCard", type, 0);
					o = info.get("payment.nameOnCard", "externalTrusted");
					if (o is IBizObj)
						o = ((IBizObj)o).Xml;
					else if (o is IBizObjList)
						o = ((IBizObjList)o).Xml;
					p.Value = o == null ? DBNull.Value : o;

					//04
					type = (SqlDbType)base.App.factories["System.Data.SqlDbType"].createFromNickName("VarChar");
					p = cmd.Parameters.Add("@securityCode", type, 0);
					o = info.get("payment.securityCode", "externalTrusted");
					if (o is IBizObj)
						o = ((IBizObj)o).Xml;
					else if (o is IBizObjList)
						o = ((IBizObjList)o).Xml;
					p.Value = o == null ? DBNull.Value : o;

					//05
					type = (SqlDbType)base.App.factories["System.Data.SqlDbType"].createFromNickName("DateTime");
					p = cmd.Parameters.Add("@expireDate", type, 0);
					o = info.get("payment.expireDate", "externalTrusted");
					if (o is IBizObj)
						o = ((IBizObj)o).Xml;
					else if (o is IBizObjList)
						o = ((IBizObjList)o).Xml;
					p.Value = o == null ? DBNull.Value : o;

					try
					{
						// Each loop pass runs the command once and returns on success.
						return cmd.ExecuteNonQuery();
					}
					catch(Exception e)
					{
						// Only errors whose message text starts with this phrase are retried. With
						// retryCount 2, the third such failure makes retries 3 > 2 and throws, so
						// there are at most three attempts.
						if (e.Message.StartsWith("General network error"))
						{
                            // The item is released here and set to null so the finally block does
                            // not release it again. The next pass fetches a fresh one.
                            ci.release();
                            ci = null;
							if (++retries > retryCount)
								throw new DataRequestException( GetType().Name, "General network error executing data command" + sqql, e);
							else
								continue;   // forever loop
						}

						throw new DataRequestException( GetType().Name, "Error executing data command" + sqql, e);
					}
				}

				catch(Exception e)
				{
					throw new DataRequestException( GetType().Name, "Failure setting up parameters for query: " + sqql, e);
				}
				finally
				{
                        // The finally block runs on every exit, including continue, so each
                        // attempt disposes its own command.
                        if (cmd != null)
                            cmd.Dispose();
                        if (ci != null)
                            ci.release();
				}
			}
		}

		/// <summary>
		/// Binds one named field from info as "@"+dbName, converting values the same way the inline
		/// blocks in execute do, but without passing a size.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType type = (SqlDbType)base.App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter p = cmd.Parameters.Add("@" + dbName, type);
			object o = info.get(name, "externalTrusted");
			if (o is IBizObj)
				o = ((IBizObj)o).Xml;
			else if (o is IBizObjList)
				o = ((IBizObjList)o).Xml;
			p.Value = o == null ? DBNull.Value : o;
		}

		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);

			IBizObj criteria = null;
			if (info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;
	
			sb.Append
			(@"
		INSERT INTO eComPaymentInfo_CreditCard
		(id, cardType, cardNumber, nameOnCard, securityCode, expireDate)
		VALUES
		(@id, @cardType, @cardNumber, @nameOnCard, @securityCode, @expireDate)
	");		
			// The INSERT text is resolved through the resource manager, with info wrapped as a
			// dictionary, before it is returned.
			return base.App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}

	}

}
