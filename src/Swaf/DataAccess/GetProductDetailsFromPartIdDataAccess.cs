/*
 * Looks up eComProducts rows by part id and company id on the article database connection and
 * returns them as a single eComProduct business object, or null when no row matches. execute gets
 * a connection, builds the SQL with createSql, binds the two parameters and passes the open reader
 * to the nested formatter. The formatter creates the object on the first row and fills its fields.
 * A "General network error" releases the connection and runs the whole loop again, up to the
 * connection's retry count.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;


using Swaf;


namespace Swaf.DataAccess
{
    public class GetProductDetailsFromPartIdDataAccess : AdoNetDataAccess
	{
        protected override AdoNetFormatter Formatter
        {
            get { return m_formatter; }
        }

		/// <summary>
		/// One formatter instance belongs to this data-access object and is reused on every execute
		/// call, so its row state carries over between calls.
		/// </summary>
		protected eComProductFormatter m_formatter = new eComProductFormatter();

		public GetProductDetailsFromPartIdDataAccess() 
		{
		}

		
		/// <summary>
		/// Returns the formatter's result, or throws DataRequestException. The loop only repeats
		/// through the network-error branch; every other path returns or throws.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem connection = null;
            int retriedCount = 0;
			int retries = 0;
			sqql = "";
			SqlCommand cmd = null;

			while (true)
			{	
				try
				{
					// When info has a "_transaction" field, that object is the lookup context
					// instead of info itself.
					connection = App.appData.get(App.resMgr.resolve(@"DB.$ArticleDBConnection$"), 
						(info.containsField("_transaction")) ? info.get("_transaction") : info) as IConnectionItem;
					
					if (connection == null) throw new DataRequestException("Unable to retrieve IConnectionItem " + "DB.$ArticleDBConnection$.", null);
					// Re-read on every pass, so the retry limit follows the connection currently
					// in use.
					retries = connection.retryCount;
					cmd = connection.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					// The timeout is in seconds, so a slow query fails after 10 seconds.
					cmd.CommandTimeout=10;
					cmd.Transaction = connection.ConnectionTrans as SqlTransaction;
					
					sqql = createSql(info, cmd);  
					
					cmd.CommandText = sqql;
					// The SQL is only written back when the caller already declared an "_sqql"
					// field.
					if (info.containsField("_sqql")) info.put("_sqql", sqql);

				    // Create a parameter for each argument to the query

                    // partId
                    SqlDbType partIdSqlDbType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					// Size 0 is passed for the variable-length Unicode type. A business object or
					// list is sent as its Xml, and null becomes DBNull.
					IDbDataParameter partIdParam = cmd.Parameters.Add("@partId", partIdSqlDbType, 0);
					object partIdParamVal = info.get("partId", "externalTrusted");
					if (partIdParamVal is IBizObj) partIdParamVal = ((IBizObj)partIdParamVal).Xml;
					else if (partIdParamVal is IBizObjList) partIdParamVal = ((IBizObjList)partIdParamVal).Xml;
					partIdParam.Value = (partIdParamVal == null) ? (object)DBNull.Value : partIdParamVal;

                    // companyId
                    SqlDbType companyIdSqlDbType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					// companyId is bound as a UniqueIdentifier, so the value must convert to a
					// Guid when the command runs.
					IDbDataParameter companyIdParam = cmd.Parameters.Add("@companyId", companyIdSqlDbType, 0);
					object companyIdParamVal = info.get("companyId", "externalTrusted");
					if (companyIdParamVal is IBizObj) companyIdParamVal = ((IBizObj)companyIdParamVal).Xml;
					else if (companyIdParamVal is IBizObjList) companyIdParamVal = ((IBizObjList)companyIdParamVal).Xml;
					companyIdParam.Value = (companyIdParamVal == null) ? (object)DBNull.Value : companyIdParamVal;

                    try
                    {
					    // The reader is disposed before the method returns.
					    using (System.Data.IDataReader reader = cmd.ExecuteReader())
					        return m_formatter.format(info, reader);
                    }
                    catch (Exception ex)
                    {
                        // The retry is chosen by message prefix only. With retryCount 2: the first
                        // failure makes retriedCount 1 and continues, the second makes it 2 and
                        // continues, and the third makes it 3, which exceeds 2 and throws. That
                        // gives three attempts in total.
                        if (ex.Message.StartsWith("General network error"))
                        {
                            // Setting connection to null stops the finally block from releasing
                            // the same connection a second time.
                            connection.release();
                            connection = null;
                            retriedCount++;
                            if (retriedCount > retries)
                                throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, ex);
                            else
                                continue;
                        }
                        else
                            throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, ex);
                    }
				}
				catch (Exception ex)
				{
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				}
				finally
				{
					// This runs on every pass, including before a retry, so each attempt gets a
					// fresh command.
					if (cmd != null) cmd.Dispose();
					if (connection != null) connection.release();
				}
			}
		}


		/// <summary>
		/// Binds one named value from info with the same rules as the inline bindings in execute:
		/// Xml for business objects and DBNull for null. The value comes from field name and is
		/// bound to the parameter "@" + dbName.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param =cmd.Parameters.Add("@" + dbName, paramType);
			object paramVal = info.get(name, "externalTrusted");
			if (paramVal is IBizObj) paramVal = ((IBizObj)paramVal).Xml;
			else if (paramVal is IBizObjList) paramVal = ((IBizObjList)paramVal).Xml;
			param.Value = (paramVal == null) ? (object)DBNull.Value : paramVal;
		}


		/// <summary>
		/// The column aliases use underscore-separated names such as dimensions_width_amount. The
		/// text is passed through resMgr.resolve with info wrapped as a dictionary, while the
		/// values themselves are still sent as parameters.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sqlSB = new StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;

            sqlSB.Append(
                @"
		SELECT
		id,partId,supplierPartId,supplierId,
		avgCostPrice,listPrice,sellPrice, sellPriceDescription,
		weight as weight_amount,weightUnit as weight_unit,
		width as dimensions_width_amount,widthUnit as dimensions_width_unit,
		length as dimensions_length_amount,lengthUnit as dimensions_length_unit,
		depth as dimensions_depth_amount,depthUnit as dimensions_depth_unit,
		pricingId, checkoutWizard
		FROM
		eComProducts
		WHERE
		partId = @partId and companyId = @companyId;
	" );

			return App.resMgr.resolve(sqlSB.ToString(), new Swaf.Container.NameAddressSupportDictionaryWrapper(info));
		}

		/// <summary>
		/// Turns reader rows into an eComProduct. It tracks the last row key so that a repeated key
		/// does not refill the object.
		/// </summary>
		public class eComProductFormatter : AdoNetFormatter
		{
            protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
            protected IBizObjDefinition m_bizObjDefinition = null;

			public eComProductFormatter()
			{
                m_bizObjType = "{0}";
			}

			/// <summary>
			/// A positive "_maxRows" caps the rows read. For example, a value of 1 stops after the
			/// first row.
			/// </summary>
			public object format(INameAddressSupport info, IDataReader reader)
			{
				int maxRows = -1;
				if (info.containsField("_maxRows")) maxRows = (int) info.get("_maxRows");

				bool schemaTableFormatted = false;
				int count = 0;
				while (reader.Read())
				{
					if (!schemaTableFormatted)
					{
						// Schema mapping and object creation happen once, on the first row only.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						m_currentBizObj = createBizObj(info, reader);
						
						// store the bizObjDefinition to use when creating a new current biz object for subsequent rows.
						if (m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;
						schemaTableFormatted = true;
					}
					if (!populateBizObj(reader, false, info)) break;
					count++;
					if (maxRows > 0 && count >= maxRows) break;
				}
				return (count > 0) ? m_currentBizObj : null;
			}
			
            protected override bool RequiresParentName { get { return false; } }

			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				// With no mapped fields, the row is accepted without touching the object.
				if (m_dataReaderFields.Count == 0) return true;
                
                IComparable newNodeKey = makeNodeKey(reader);
                // A row counts as new when there is no previous key, the parent changed, or its
                // key differs. A null key after an earlier key is not new.
                bool newNode = ((LastNodeKey == null || parentKeyChanged) || (newNodeKey != null && newNodeKey.CompareTo(LastNodeKey) != 0)) ? true : false;

				if (newNode)
				{
					LastNodeKey = newNodeKey;
					processFields(reader);
				}
				
                if (m_currentBizObj != null)
                {
                    // Child formatters get newNode as their parentKeyChanged flag.
                    foreach (AdoNetFormatter childAgent in ChildNodes.Values)
                    {
                        childAgent.populateBizObj(reader, newNode, info);
                    }
                }
				
                if (newNode && m_currentBizObj != null)
				{
					// Clearing the dirty flags keeps the loaded values from counting as pending
					// changes.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}
				return true;
			}

			protected IComparable makeNodeKey(IDataReader reader)
			{
				// The key is read from the mapped "ID" column and converted to that field's type.
				// DBNull gives a null key.
				object keyVal = reader.GetValue(getField("ID").ReaderIndex);
				keyVal = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, keyVal);
				return (keyVal is DBNull) ? null : (IComparable)keyVal;
			}

            protected override string UpperName { get { return "ECOMPRODUCT"; } }
			protected override IBizObjDefinition BizObjType
			{ 
				get 
                {
                    // Fetched lazily here, unless format already stored the created object's
                    // definition.
                    if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("eComProduct");
                    return m_bizObjDefinition;
				}
			}

            protected void customProcessBizObj(IBizObj obj, IDataReader reader)
            {

            }

			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
			{
				IBizObj obj = null;
                // info and reader are not used, so every object starts as an empty eComProduct.
                obj = App.bizObjMgr.create("eComProduct");
                return obj;
            }
		}
	}
}
