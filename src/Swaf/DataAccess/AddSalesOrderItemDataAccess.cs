/*
 * Inserts one sales order item row through ADO.NET, reading each column value from an
 * INameAddressSupport object. execute takes a pooled connection item, builds the INSERT text with
 * createSql, binds nine typed parameters and runs the command, retrying when the failure message
 * marks a network error. Each value goes through the same conversion: business objects and lists
 * become their Xml, and null becomes DBNull. The command and the connection item are given back in
 * a finally block on every pass of the retry loop.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using System.Text;

using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
    public class AddSalesOrderItemDataAccess : AdoNetDataAccess
    {
      public AddSalesOrderItemDataAccess()
      {
      }

      /// <summary>
      /// Returns the row count from ExecuteNonQuery, boxed as Object, and hands the SQL text and
      /// command back through sqql and cmdx.
      /// </summary>
      public override Object execute(INameAddressSupport info, out String sqql, out IDbCommand cmdx)
      {
        IConnectionItem ci = null;
        SqlDbType sqldt;
        IDbDataParameter param;
        object val;
        // retry is the retryCount of the connection item; cnt counts how many network-error
        // failures have been retried so far.
        int retry = 0;
        int cnt=0;
        sqql = "";

      SqlCommand cmd = null;
      while (true)
      {
        try
        {
          // When info has a _transaction field, that value is passed to the lookup in place of
          // info itself, so the insert can join a caller's transaction.
          ci = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction")?info.get("_transaction"):info);
          if (ci == null)
            throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
          retry = ci.retryCount;
          cmd = ci.Connection.CreateCommand() as SqlCommand;
          cmdx = cmd;
          cmd.CommandTimeout = 10;
          // The transaction from the connection item is bound to the command, so the insert runs
          // inside it.
          cmd.Transaction = (SqlTransaction)ci.ConnectionTrans;
          sqql = createSql(info, cmd);
          cmd.CommandText = sqql;
          // _sqql is only overwritten when the caller already put that field in info, so the
          // generated text is echoed back on request only.
          if(info.containsField("_sqql"))
            info.put("_sqql", sqql);


          // Each SqlDbType is obtained from its nickname through the factory, and each parameter
          // is added with size 0.
          sqldt = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
          param = cmd.Parameters.Add("@id", sqldt, 0);
          // The externalTrusted argument is passed to every read from info; here it fetches the
          // row key.
          val=info.get("id", "externalTrusted");
          if (val is IBizObj)
            val = ((IBizObj) val).Xml;
          else if (val is IBizObjList)
            val = ((IBizObjList) val).Xml;
          // A missing value is stored as DBNull, so the column receives SQL NULL.
          param.Value = val == null?System.DBNull.Value : val;




          sqldt = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Integer");
          param = cmd.Parameters.Add("@idx", sqldt, 0);
          val=info.get("idx", "externalTrusted");
          if (val is IBizObj)
            val = ((IBizObj) val).Xml;
          else if (val is IBizObjList)
            val = ((IBizObjList) val).Xml;
          param.Value = val == null?System.DBNull.Value : val;




          sqldt = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
          param = cmd.Parameters.Add("@orderId", sqldt, 0);
          val=info.get("orderId", "externalTrusted");
          if (val is IBizObj)
            val = ((IBizObj) val).Xml;
          else if (val is IBizObjList)
            val = ((IBizObjList) val).Xml;
          param.Value = val == null?System.DBNull.Value : val;




          sqldt = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
          param = cmd.Parameters.Add("@productId", sqldt, 0);
          // The dotted address product.id feeds @productId; status.id feeds @statusId in the same
          // way.
          val=info.get("product.id", "externalTrusted");
          if (val is IBizObj)
            val = ((IBizObj) val).Xml;
          else if (val is IBizObjList)
            val = ((IBizObjList) val).Xml;
          param.Value = val == null?System.DBNull.Value : val;




          sqldt = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
          param = cmd.Parameters.Add("@statusId", sqldt, 0);
          val=info.get("status.id", "externalTrusted");
          if (val is IBizObj)
            val = ((IBizObj) val).Xml;
          else if (val is IBizObjList)
            val = ((IBizObjList) val).Xml;
          param.Value = val == null?System.DBNull.Value : val;




          sqldt = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Integer");
          param = cmd.Parameters.Add("@quantity", sqldt, 0);
          val=info.get("quantity", "externalTrusted");
          if (val is IBizObj)
            val = ((IBizObj) val).Xml;
          else if (val is IBizObjList)
            val = ((IBizObjList) val).Xml;
          param.Value = val == null?System.DBNull.Value : val;




          sqldt = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Decimal");
          param = cmd.Parameters.Add("@price", sqldt, 0);
          val=info.get("price", "externalTrusted");
          if (val is IBizObj)
            val = ((IBizObj) val).Xml;
          else if (val is IBizObjList)
            val = ((IBizObjList) val).Xml;
          param.Value = val == null?System.DBNull.Value : val;




          sqldt = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
          param = cmd.Parameters.Add("@description", sqldt, 0);
          val=info.get("description", "externalTrusted");
          if (val is IBizObj)
            val = ((IBizObj) val).Xml;
          else if (val is IBizObjList)
            val = ((IBizObjList) val).Xml;
          param.Value = val == null?System.DBNull.Value : val;




          sqldt = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("VarChar");
          param = cmd.Parameters.Add("@calculatedProductPartId", sqldt, 0);
          val=info.get("calculatedProductPartId", "externalTrusted");
          if (val is IBizObj)
            val = ((IBizObj) val).Xml;
          else if (val is IBizObjList)
            val = ((IBizObjList) val).Xml;
          param.Value = val == null?System.DBNull.Value : val;


          try
          {
            // The try block is left only by this return or by a throw; a continue from the handler
            // starts a new attempt.
            return cmd.ExecuteNonQuery();
          }
          catch (Exception ex)
          {
            // Only failures whose message starts with this text are retried. With retryCount 2,
            // the first and second failures leave cnt at 1 and 2 and loop again, and the third
            // makes cnt 3 and throws, so there are three attempts in all.
            if (ex.Message.StartsWith("General network error"))
            {
              ci.release();
              // ci is released and set to null here, so the finally block does not release it a
              // second time before the next attempt takes a fresh one.
              ci = null;
              cnt++;
              if (cnt <= retry)
                continue;
              throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, ex);
            }
            throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, ex);
          }
        }
        catch (Exception ex)
        {
          // Any exception escaping the try block is wrapped here, including the
          // DataRequestException thrown by the inner handler.
          throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
        }
        finally
        {
          if (cmd != null)
            cmd.Dispose();
          if (ci != null)
            ci.release();
        }
      }
      }

      /// <summary>
      /// Binds one parameter in the same way as the inline blocks in execute: the value is read by
      /// name from info, and the database name gets an @ prefix.
      /// </summary>
      protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
      {
        SqlDbType sqldt = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
        IDbDataParameter param = cmd.Parameters.Add("@" + dbName, sqldt);
        object val=info.get(name, "externalTrusted");
        if (val is IBizObj)
          val = ((IBizObj) val).Xml;
        else if (val is IBizObjList)
          val = ((IBizObjList) val).Xml;
        param.Value = val == null?System.DBNull.Value : val;
      }


      /// <summary>
      /// Builds the INSERT text whose @ names match the parameters bound in execute.
      /// </summary>
      protected string createSql(INameAddressSupport info, SqlCommand cmd)
      {
        StringBuilder sql = new StringBuilder(512);
        IBizObj criteria=null;
        if (info.containsField("criteria"))
          criteria=info.get("criteria") as IBizObj;

        sql.Append(@"
		INSERT INTO eComSalesOrderItems(id,idx,orderId,productId,statusId,quantity,price,description,calculatedProductPartId)
		VALUES(@id,@idx,@orderId,@productId,@statusId,@quantity,@price,@description,@calculatedProductPartId)
	");
        // The text is passed with info wrapped as a dictionary to App.resMgr.resolve, and its
        // result becomes the command text.
        return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
      }
    }

}
