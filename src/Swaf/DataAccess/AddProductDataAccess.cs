/*
 * Inserts one product row into the eComProducts table on SQL Server and returns the affected-row
 * count. execute looks up a pooled connection item, gets the INSERT text from createSql, and binds
 * seventeen typed parameters from fields of info. It then runs the command inside a loop that
 * retries on a "General network error", up to the connection's retryCount. The connection is
 * scoped to the caller's "_transaction" field when one exists, so the insert can join an open
 * transaction. addParameter does the same per-field conversion that execute spells out inline for
 * each parameter.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf.BizObj;
using Swaf.Container;
namespace Swaf.DataAccess {
	/// <summary>
	/// Data access command whose whole job is one parameterised INSERT; connection handling and
	/// parameter binding sit in execute.
	/// </summary>
	public class AddProductDataAccess : Swaf.DataAccess.AdoNet.AdoNetDataAccess {
		public AddProductDataAccess() : base() {
		}
		/// <summary>
		/// Returns the ExecuteNonQuery result boxed as object, and hands back through sqql and cmdx
		/// the SQL text and the command that was built. Failures surface as DataRequestException.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
			IConnectionItem conn = null;
			SqlDbType sqlType;
			IDbDataParameter p;
			object dataParam;
			 {
				 {
					 {
						 {
							 // tryCount counts network failures so far; retryCount is filled from
							 // the connection item on each pass. The loop below ends only by
							 // return or throw.
							 int tryCount = 0;
							 int retryCount = 0;
							 sqql = "";
							 SqlCommand sqlCmd = null;
							 // Each pass fetches a fresh connection item and rebuilds the command,
							 // so a retry never reuses the released connection.
							 while(true)  {
							 try {
								 {
									 {
										 {
											 // The resolved resource name selects the connection
											 // item. The second argument is the "_transaction"
											 // field's value when info has that field, otherwise
											 // info itself.
											 conn = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction") == true ? info.get("_transaction") : info);
											 // A missing connection item fails at once; the outer
											 // catch then wraps it again.
											 if(conn == null == true)  {
												 {
													 throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
												 }

											 }

											 // Taken per attempt, so the retry limit follows
											 // whichever connection item was returned.
											 retryCount = conn.retryCount;
											 sqlCmd = conn.Connection.CreateCommand() as SqlCommand;
											 cmdx = sqlCmd;
											 // Timeout is in seconds, so a slow insert fails after
											 // 10 s and lands in the inner catch.
											 sqlCmd.CommandTimeout = 10;
											 // The command must carry the connection's
											 // transaction; SqlClient rejects a command without it
											 // when that connection has a pending transaction.
											 sqlCmd.Transaction = (SqlTransaction)conn.ConnectionTrans;
											 // The SQL is built before any parameter is added, and
											 // its @names must match the ones added below.
											 sqql = createSql(info, sqlCmd);
											 sqlCmd.CommandText = sqql;
											 // The generated SQL is written back only when the
											 // caller already placed a "_sqql" field in info.
											 if(info.containsField("_sqql") == true)  {
												 {
													 info.put("_sqql", sqql);
												 }

											 }

											 // The SqlDbType comes from the factory by nickname. A
											 // size of 0 leaves SqlClient to infer the length from
											 // the value.
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
											 p = sqlCmd.Parameters.Add("@id", sqlType, 0);
											 // Values are read from info by field name. A business
											 // object or list is sent as its Xml text, anything
											 // else as is.
											 dataParam = info.get("id", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 // Null becomes DBNull.Value so the column gets SQL
											 // NULL, since ADO.NET treats a null Value as a
											 // parameter never supplied.
											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
											 p = sqlCmd.Parameters.Add("@companyId", sqlType, 0);
											 dataParam = info.get("companyId", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
											 p = sqlCmd.Parameters.Add("@supplierId", sqlType, 0);
											 // The dotted path reads id from the nested supplier
											 // object, not a top-level field.
											 dataParam = info.get("supplier.id", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 // Part numbers are bound as Unicode strings, not
											 // identifiers.
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
											 p = sqlCmd.Parameters.Add("@partId", sqlType, 0);
											 dataParam = info.get("partId", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
											 p = sqlCmd.Parameters.Add("@supplierPartId", sqlType, 0);
											 dataParam = info.get("supplierPartId", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 // The three price columns are all bound as Money.
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Money");
											 p = sqlCmd.Parameters.Add("@avgCostPrice", sqlType, 0);
											 dataParam = info.get("avgCostPrice", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Money");
											 p = sqlCmd.Parameters.Add("@listPrice", sqlType, 0);
											 dataParam = info.get("listPrice", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Money");
											 p = sqlCmd.Parameters.Add("@sellPrice", sqlType, 0);
											 dataParam = info.get("sellPrice", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Decimal");
											 p = sqlCmd.Parameters.Add("@weight", sqlType, 0);
											 // A weight is split into two columns: the numeric
											 // amount from weight.amount and its unit text from
											 // weight.unit.
											 dataParam = info.get("weight.amount", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
											 p = sqlCmd.Parameters.Add("@weightUnit", sqlType, 0);
											 dataParam = info.get("weight.unit", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Decimal");
											 p = sqlCmd.Parameters.Add("@width", sqlType, 0);
											 // Each of width, length and depth is read from
											 // dimensions.<axis>.amount and dimensions.<axis>.unit
											 // into a Decimal column and a Unicode unit column.
											 dataParam = info.get("dimensions.width.amount", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
											 p = sqlCmd.Parameters.Add("@widthUnit", sqlType, 0);
											 dataParam = info.get("dimensions.width.unit", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Decimal");
											 p = sqlCmd.Parameters.Add("@length", sqlType, 0);
											 dataParam = info.get("dimensions.length.amount", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
											 p = sqlCmd.Parameters.Add("@lengthUnit", sqlType, 0);
											 dataParam = info.get("dimensions.length.unit", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Decimal");
											 p = sqlCmd.Parameters.Add("@depth", sqlType, 0);
											 dataParam = info.get("dimensions.depth.amount", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
											 p = sqlCmd.Parameters.Add("@depthUnit", sqlType, 0);
											 dataParam = info.get("dimensions.depth.unit", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 // pricingId is the only parameter bound as
											 // fixed-length Char.
											 sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("Char");
											 p = sqlCmd.Parameters.Add("@pricingId", sqlType, 0);
											 dataParam = info.get("pricingId", "externalTrusted");
											 if(dataParam is IBizObj == true)  {
												 {
													 dataParam = ((IBizObj)dataParam).Xml;
												 }

											 }
											  else  {
												 if(dataParam is IBizObjList == true)  {
													 {
														 dataParam = ((IBizObjList)dataParam).Xml;
													 }

												 }

											 }

											 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
											 // The inner try separates execution errors from setup
											 // errors, so only a network failure here can lead to
											 // a retry.
											 try {
												 {
													 // Returning passes through the finally below, which
													 // disposes the command and releases the connection.
													 return sqlCmd.ExecuteNonQuery();
												 }

											 }
											 catch(Exception e2)  {
												 {
													 // A network failure is recognised only by the
													 // exception message starting with this text. Any
													 // other error ends the call.
													 if(e2.Message.StartsWith("General network error") == true)  {
														 {
															 // The connection is released and nulled here so the
															 // finally block does not release it a second time.
															 conn.release();
															 conn = null;
															 tryCount++;
															 // Example: with retryCount 2, failures one and two
															 // retry, and the third failure throws, for three
															 // attempts in total.
															 if(tryCount <= retryCount == false)  {
																 {
																	 // The SQL text is appended straight after the
																	 // message with no separator.
																	 throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, e2);
																 }

															 }

															 // continue runs the finally first, disposing this
															 // command before the next pass builds a new one.
															 continue;
														 }

													 }
													  else  {
														 {
															 // Non-network execution errors are wrapped with the
															 // SQL text and not retried.
															 throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, e2);
														 }

													 }

												 }

											 }

										 }

									 }

								 }

							 }
							 catch(Exception e)  {
								 {
									 // Every exception from the try ends up here, including the
									 // DataRequestException thrown at 407 and 418, so callers see
									 // it wrapped once more under this message.
									 throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
								 }

							 }
							  finally  {
								 {
									 // Runs after a return, a continue and a throw alike. Each
									 // command is disposed on every pass, and the connection is
									 // released unless the retry path already did that.
									 if(sqlCmd != null)
										 sqlCmd.Dispose();
									 if(conn != null)
										 conn.release();
								 }

							 }
							 }

						 }
					 }

				 }

			 }

		}
		 /// <summary>
		 /// Binds one parameter named "@" + dbName. Its type comes from the factory nickname and
		 /// its value from the field name read from info. Business objects and lists become their
		 /// Xml, and null becomes DBNull.Value.
		 /// </summary>
		 protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		 {
			 SqlDbType sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			 // Unlike the inline blocks in execute, no size argument is passed here.
			 IDbDataParameter p = cmd.Parameters.Add("@" + dbName, sqlType);
			 object dataParam = info.get(name, "externalTrusted");
			 if(dataParam is IBizObj == true)  {
				 {
					 dataParam = ((IBizObj)dataParam).Xml;
				 }

			 }
			  else  {
				 if(dataParam is IBizObjList == true)  {
					 {
						 dataParam = ((IBizObjList)dataParam).Xml;
					 }

				 }

			 }

			 p.Value = dataParam == null == true ? DBNull.Value : dataParam;
		 }

		 /// <summary>
		 /// Builds the INSERT statement. The cmd argument is not touched in this body.
		 /// </summary>
		 protected string createSql(INameAddressSupport info, SqlCommand cmd)
		 {
			 StringBuilder sb = new StringBuilder(512);
			 IBizObj criteriaObj = null;
			 // as yields null when the criteria field holds something other than an IBizObj.
			 if(info.containsField("criteria") == true)  {
				 {
					 criteriaObj = info.get("criteria") as IBizObj;
				 }

			 }

			 // The column list and the VALUES list run in the same order, so they pair up by
			 // position. Each @name here must match a parameter that execute adds.
			 sb.Append("\r\n\t\tINSERT INTO eComProducts\r\n\t\t(id,companyId,partId,supplierPartId,supplierId,avgCostPrice,listPrice,sellPrice,weight,weightUnit,width,widthUnit,length,lengthUnit,depth,depthUnit,pricingId)\r\n\t\tVALUES\r\n\t\t(@id,@companyId,@partId,@supplierPartId,@supplierId,@avgCostPrice,@listPrice,@sellPrice,@weight,@weightUnit,@width,@widthUnit,@length,@lengthUnit,@depth,@depthUnit,@pricingId)\r\n\t");
			 // The text is run through the same App.resMgr.resolve used for the connection name,
			 // with info wrapped as a dictionary for the resolver to draw names from.
			 return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		 }

	}

}
