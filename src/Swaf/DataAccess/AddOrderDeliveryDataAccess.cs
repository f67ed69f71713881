/*
 * Inserts one delivery row for an order into eComOrderDeliveries. execute looks up the connection
 * item named DB.$ArticleDBConnection$ and builds a SqlCommand on its connection and transaction.
 * It takes the INSERT text from createSql, binds nine typed parameters read from info, and runs
 * the statement. When a failure's message starts with "General network error", the whole attempt
 * is repeated until the item's retry count is exceeded. The row count from ExecuteNonQuery is the
 * result.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess {
public class AddOrderDeliveryDataAccess: AdoNetDataAccess {
	public AddOrderDeliveryDataAccess() {
	}

	/// <summary>
	/// sqql receives the final SQL text and cmdx the command, which the finally block has disposed
	/// by the time the method returns.
	/// </summary>
	public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
		IConnectionItem connItemNode = null;
		SqlDbType paramType;
		IDbDataParameter param;
		object paramData;
		// With retryCount 2 the statement runs up to three times: the third network failure makes
		// retrysMade 3, which exceeds 2 and throws.
		int retrysAllowed = 0;
		int retrysMade = 0;
		sqql = "";

		SqlCommand cmd = null;
		// One pass is one full attempt; only the network-error branch loops again, and every other
		// path returns or throws.
		for (;;) {
			try {
				// When info holds a _transaction field, that value, not info itself, is passed to
				// the lookup along with the resolved name.
				connItemNode = (IConnectionItem) App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"),
					info.containsField("_transaction") ? info.get("_transaction") : info);
				if (connItemNode == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
			retrysAllowed = connItemNode.retryCount;
			
				cmdx = cmd = connItemNode.Connection.CreateCommand() as SqlCommand;
				// Timeout in seconds, the unit SqlCommand uses.
				cmd.CommandTimeout = 10;
				// A null transaction casts to null and the command runs without one.
				cmd.Transaction = (SqlTransaction) connItemNode.ConnectionTrans;
				
				sqql = createSql(info, cmd);
				cmd.CommandText = sqql;
				// The SQL is written back only when the caller already put a _sqql field in info.
				if (info.containsField("_sqql")) info.put("_sqql", sqql);
			
				// Each block maps an info field to a named parameter. The nickname resolves to a
				// SqlDbType, a business object or list is sent as its Xml, and null becomes DBNull
				// so the column gets SQL NULL.
				paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
				param = cmd.Parameters.Add("@id", paramType);
				paramData = info.get("delivery.id", "externalTrusted");
				if (paramData is IBizObj) paramData = ((IBizObj) paramData).Xml;
				else if (paramData is IBizObjList) paramData = ((IBizObjList) paramData).Xml;
				param.Value = paramData == null ? DBNull.Value : paramData;
			
				paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
				param = cmd.Parameters.Add("@orderId", paramType);
				paramData = info.get("order.id", "externalTrusted");
				if (paramData is IBizObj) paramData = ((IBizObj) paramData).Xml;
				else if (paramData is IBizObjList) paramData = ((IBizObjList) paramData).Xml;
				param.Value = paramData == null ? DBNull.Value : paramData;
			
				paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("DateTime");
				param = cmd.Parameters.Add("@pickupDate", paramType);
				paramData = info.get("pickupDate", "externalTrusted");
				if (paramData is IBizObj) paramData = ((IBizObj) paramData).Xml;
				else if (paramData is IBizObjList) paramData = ((IBizObjList) paramData).Xml;
				param.Value = paramData == null ? DBNull.Value : paramData;
			
				paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("DateTime");
				param = cmd.Parameters.Add("@calculatedDate", paramType);
				paramData = info.get("calculatedDate", "externalTrusted");
				if (paramData is IBizObj) paramData = ((IBizObj) paramData).Xml;
				else if (paramData is IBizObjList) paramData = ((IBizObjList) paramData).Xml;
				param.Value = paramData == null ? DBNull.Value : paramData;
			
				paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
				param = cmd.Parameters.Add("@trackingNumber", paramType);
				paramData = info.get("delivery.trackingNumber", "externalTrusted");
				if (paramData is IBizObj) paramData = ((IBizObj) paramData).Xml;
				else if (paramData is IBizObjList) paramData = ((IBizObjList) paramData).Xml;
				param.Value = paramData == null ? DBNull.Value : paramData;
			
				paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
				param = cmd.Parameters.Add("@deliveryProviderId", paramType);
				paramData = info.get("delivery.provider.id", "externalTrusted");
				if (paramData is IBizObj) paramData = ((IBizObj) paramData).Xml;
				else if (paramData is IBizObjList) paramData = ((IBizObjList) paramData).Xml;
				param.Value = paramData == null ? DBNull.Value : paramData;
			
				paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("String");
				param = cmd.Parameters.Add("@deliveryMethodName", paramType);
				paramData = info.get("delivery.deliveryMethodName", "externalTrusted");
				if (paramData is IBizObj) paramData = ((IBizObj) paramData).Xml;
				else if (paramData is IBizObjList) paramData = ((IBizObjList) paramData).Xml;
				param.Value = paramData == null ? DBNull.Value : paramData;
			
				paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Decimal");
				param = cmd.Parameters.Add("@shippingTotal", paramType);
				paramData = info.get("delivery.shippingTotal", "externalTrusted");
				if (paramData is IBizObj) paramData = ((IBizObj) paramData).Xml;
				else if (paramData is IBizObjList) paramData = ((IBizObjList) paramData).Xml;
				param.Value = paramData == null ? DBNull.Value : paramData;
			
				paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("Decimal");
				param = cmd.Parameters.Add("@handlingTotal", paramType);
				paramData = info.get("delivery.handlingTotal", "externalTrusted");
				if (paramData is IBizObj) paramData = ((IBizObj) paramData).Xml;
				else if (paramData is IBizObjList) paramData = ((IBizObjList) paramData).Xml;
				param.Value = paramData == null ? DBNull.Value : paramData;
			
				try {
					return cmd.ExecuteNonQuery();
				} catch (Exception exc) {
					// Only this message prefix is retried; any other error is wrapped and rethrown
					// at once.
					if (exc.Message.StartsWith("General network error")) {
						// Clearing the field stops the finally block from releasing this item a
						// second time; the next pass fetches a fresh one.
						connItemNode.release();
						connItemNode = null;
						retrysMade++;
						if (retrysMade > retrysAllowed) throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, exc);
						continue;
					} else {
						throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, exc);
					}
				}
			} catch (Exception exc) {
				// Exceptions from the steps above arrive here and are wrapped again with this
				// message, including the DataRequestException thrown by the inner handler.
				throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, exc);
			} finally {
				// This runs on every exit, including return and continue, so each pass frees its
				// command and any connection still held.
				if (cmd != null) cmd.Dispose();
				if (connItemNode != null) connItemNode.release();
			}
		}
	}
	
	/// <summary>
	/// Binds one field the same way each block in execute does: name is the info path, dbName the
	/// parameter name without its @.
	/// </summary>
	protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr,
			INameAddressSupport info) {
		SqlDbType paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
		IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
		object paramData = info.get(name, "externalTrusted");
		if (paramData is IBizObj) paramData = ((IBizObj) paramData).Xml;
		else if (paramData is IBizObjList) paramData = ((IBizObjList) paramData).Xml;
		param.Value = paramData == null ? DBNull.Value : paramData;
	}
	
	protected string createSql(INameAddressSupport info, SqlCommand cmd) {
		StringBuilder buffer = new StringBuilder(512);
		IBizObj criteria = null;
		if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;

		buffer.Append(@"
		INSERT INTO eComOrderDeliveries
			(id, orderId, pickupDate,calculatedDate, trackingNumber, deliveryProviderId, deliveryMethodName, shippingTotal, handlingTotal)
		VALUES
			(@id, @orderId, @pickupDate, @calculatedDate, @trackingNumber, @deliveryProviderId, @deliveryMethodName, @shippingTotal, @handlingTotal)
	");
		// The text goes through the resource manager with info wrapped as a dictionary, and the
		// resolved string becomes the command text.
		return App.resMgr.resolve(buffer.ToString(), new NameAddressSupportDictionaryWrapper(info));
	}
}

}
