/*
 * Inserts one row into the eComSalesOrderItemTaxes table, linking an order item, a tax, an order
 * and a tax total, and returns the affected-row count from ExecuteNonQuery. execute gets a pooled
 * connection item, builds a command bound to that connection's transaction, asks createSql for the
 * statement and fills four parameters from info. A failure whose message starts with "General
 * network error" releases the connection and loops to try again, up to the connection item's
 * retryCount. Any other error is wrapped in a DataRequestException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using BizObj=Swaf.BizObj;
using Container=Swaf.Container;
using DataAccess=Swaf.DataAccess;
using AdoNet=Swaf.DataAccess.AdoNet;
using Text=System.Text;
using Collections=System.Collections;
namespace Swaf.DataAccess
{
	public class AddOrderItemTaxDataAccess:AdoNet.AdoNetDataAccess
	{

		public AddOrderItemTaxDataAccess():base()
	{}

		public override object execute( Container.INameAddressSupport info,out string sqql,out IDbCommand cmdx)
		{
			IConnectionItem DB=null;
			SqlDbType pType;
			IDbDataParameter param;
			object pValue;
			int retryCount=0;
			int attemptCount=0;
			sqql="";
			SqlCommand cmd=null;
			while(true)
			try
			{
				// The connection is looked up under the resolved name and scoped by the caller's
				// "_transaction" object when one is supplied, otherwise by info itself.
				DB =(IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$eComDBConnection$"), (info.containsField("_transaction"))?info.get("_transaction"):info);
				if(DB==null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$eComDBConnection$.",null);
				retryCount=DB.retryCount;

				cmd = DB.Connection.CreateCommand() as SqlCommand;
				cmdx=cmd;
				cmd.CommandTimeout=10;
				// Binding the command to the connection's transaction lets this insert commit or
				// roll back together with the other work in that transaction.
				cmd.Transaction =(SqlTransaction) DB.ConnectionTrans;
				sqql=createSql(info,cmd);
				cmd.CommandText = sqql;
				// The SQL text is written back only when the caller has already put a "_sqql"
				// field, so the caller can read the executed statement afterwards.
				if(info.containsField("_sqql")) info.put("_sqql",sqql);

				// Add SqlParameter objects.
				pType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
				param = cmd.Parameters.Add("@itemId", pType,0);
				// Business objects and lists are sent as their Xml text, and null becomes DBNull
				// so the column receives SQL NULL.
				pValue=info.get("itemId","externalTrusted");
				if(pValue is BizObj.IBizObj) pValue=((BizObj.IBizObj) pValue).Xml;
				else if(pValue is BizObj.IBizObjList) pValue=((BizObj.IBizObjList) pValue).Xml;
				param.Value = (pValue==null)?DBNull.Value:pValue;

				pType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
				param = cmd.Parameters.Add("@taxId", pType,0);
				pValue=info.get("taxId","externalTrusted");
				if(pValue is BizObj.IBizObj) pValue=((BizObj.IBizObj) pValue).Xml;
				else if(pValue is BizObj.IBizObjList) pValue=((BizObj.IBizObjList) pValue).Xml;
				param.Value = (pValue==null)?DBNull.Value:pValue;

				pType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
				param = cmd.Parameters.Add("@orderId", pType,0);
				pValue=info.get("orderId","externalTrusted");
				if(pValue is BizObj.IBizObj) pValue=((BizObj.IBizObj) pValue).Xml;
				else if(pValue is BizObj.IBizObjList) pValue=((BizObj.IBizObjList) pValue).Xml;
				param.Value = (pValue==null)?DBNull.Value:pValue;

				// The total is sent as Money, while the three ids above are UniqueIdentifier.
				pType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Money");
				param = cmd.Parameters.Add("@total", pType,0);
				pValue=info.get("total","externalTrusted");
				if(pValue is BizObj.IBizObj) pValue=((BizObj.IBizObj) pValue).Xml;
				else if(pValue is BizObj.IBizObjList) pValue=((BizObj.IBizObjList) pValue).Xml;
				param.Value = (pValue==null)?DBNull.Value:pValue;


				try
				{
					return cmd.ExecuteNonQuery();
				}
				catch(Exception qEx)
				{
					if(qEx.Message.StartsWith("General network error"))
					{
						DB.release();
						// Setting DB to null after release stops the finally block from releasing
						// it again, and the next pass fetches a fresh connection item. With
						// retryCount 2, the first and second failures retry and the third throws,
						// so the statement runs at most three times.
						DB = null;
						attemptCount+=1;
						if(attemptCount>retryCount) throw new DataRequestException(this.GetType().Name,"General network error executing data command" + sqql,qEx);
						// The continue passes through the finally block first, so the current
						// command is disposed before the retry.
						continue;
					}
					throw new DataRequestException(this.GetType().Name,"Error executing data command" + sqql,qEx);
				}
			}
			catch(Exception ex)
			{
				throw new DataRequestException(this.GetType().Name,"Failure setting up parameters for query: " + sqql,ex);
			}
			finally
			{
				// This runs on every exit, including the retry continue, so each attempt's command
				// is disposed.
				if(cmd!=null) cmd.Dispose();
				if(DB!=null) DB.release();
			}
		}


		/// <summary>
		/// Uses the same lookup and value conversion as the inline blocks in execute, but prefixes
		/// dbName with "@" and passes no size.
		/// </summary>
		protected void addParameter(SqlCommand cmd,string name, string dbName, string paramTypeStr,Container.INameAddressSupport info)
		{
			SqlDbType pType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add("@" + dbName, pType);
			object pValue=info.get(name,"externalTrusted");
			if(pValue is BizObj.IBizObj) pValue=((BizObj.IBizObj) pValue).Xml;
			else if(pValue is BizObj.IBizObjList) pValue=((BizObj.IBizObjList) pValue).Xml;
			param.Value = (pValue==null)?DBNull.Value:pValue;
		}

		protected string createSql(Container.INameAddressSupport info, SqlCommand cmd)
		{
			System.Text.StringBuilder topSql=new Text.StringBuilder(512);
			BizObj.IBizObj criteria=null;
			if(info.containsField("criteria")) criteria=info.get("criteria") as BizObj.IBizObj;

			// The parameter names must match those added in execute; @itemId fills the orderItemId
			// column.
			topSql.Append(@"
		INSERT INTO eComSalesOrderItemTaxes
		(orderItemId, taxId, total, orderId)
		VALUES
		(@itemId, @taxId, @total, @orderId)
	");

			// The statement is passed through App.resMgr.resolve with a wrapper over info, and the
			// result is both the text that runs and the text quoted in error messages.
			return App.resMgr.resolve(topSql.ToString(),new Container.NameAddressSupportDictionaryWrapper(info));
		}

	}
}
