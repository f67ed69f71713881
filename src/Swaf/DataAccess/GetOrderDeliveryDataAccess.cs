/*
 * Loads the delivery rows for one order from the article database and returns them as a single
 * eComDeliveryInfo business object. execute gets a connection item, which is bound to the caller's
 * transaction when "_transaction" is present. It builds the SELECT through createSql, binds
 * orderId as a UniqueIdentifier parameter and passes the open reader to the nested formatter. On
 * the first row the formatter maps the reader's columns and creates the object, then fills it from
 * each row. Errors whose message starts with "General network error" are retried on a fresh
 * connection up to the item's retryCount.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Summary description for GetOrderDeliveryDataAccess.
	/// </summary>
	public class GetOrderDeliveryDataAccess : AdoNetDataAccess
	{
		protected override AdoNetFormatter Formatter
		{
			get
			{
				return m_formatter;
			}
		}
		protected eComDeliveryInfoFormatter m_formatter = new eComDeliveryInfoFormatter();
		public GetOrderDeliveryDataAccess()
		{
		}

		/// <summary>
		/// Returns the formatted object, or null when the order has no delivery rows. The generated
		/// SQL text and the command are handed back through the out parameters.
		/// </summary>
		public override object execute(  INameAddressSupport info,
										 out string sqql,
										 out IDbCommand cmdx)
        {
			IConnectionItem	item = null;
			SqlDbType 		paramType;
			IDbDataParameter param;
			object 			val;
			// retryCount is read from the connection item on each pass. retryAttempts counts
			// network failures across passes; for example, with retryCount 2 the third failure
			// throws, so the query runs at most three times.
			int				retryCount = 0;
			int				retryAttempts = 0;
			sqql = "";

			SqlCommand cmd = null;

			while (true)
			{
				try
				{
					// The connection is looked up by its resolved resource name, using the
					// transaction object as context when one is supplied. This lets the query join
					// the caller's transaction.
					item = (IConnectionItem)(App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"),
														   info.containsField("_transaction")
														   		? info.get("_transaction")
																: info));

					if (item == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.");
					retryCount = item.retryCount;

					cmd = item.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					// CommandTimeout is in seconds.
					cmd.CommandTimeout = 10;
        			cmd.Transaction = (SqlTransaction)item.ConnectionTrans;
        
					sqql = createSql(info, cmd);
        			cmd.CommandText = sqql;
					// The SQL is written back only when the caller has already placed an "_sqql"
					// field in info.
					if (info.containsField("_sqql")) info.put("_sqql", sqql);

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@orderId", paramType);
					val = info.get("orderId", "externalTrusted");
					// Business objects and lists are sent as their XML form, and a null value
					// becomes DBNull.
					if (val is IBizObj) val = ((IBizObj)val).Xml;
					else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
					param.Value = (val == null) ? (object)DBNull.Value : (object)val;
        
					try
					{
						using (IDataReader reader = cmd.ExecuteReader())
						{
							return m_formatter.format(info, reader);
						}
					}
					catch (Exception e)
					{
						if (e.Message.StartsWith("General network error")) 
						{
							// item is set to null after release so that the finally block does not
							// release it a second time when continue leaves the try.
							item.release();
							item = null;
							retryAttempts++;
							if (retryAttempts > retryCount) throw new DataRequestException(GetType().Name,
                                                                                      "General network error executing data command" + sqql,
                                                                                      e);
							// The finally block below still runs on continue, so the command is
							// disposed before the next pass.
							continue;
						}
						throw new DataRequestException(GetType().Name,
                                                       "Error executing data command" + sqql,
                                                       e);
					}
				}
				catch (Exception e)
				{
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, e);
				}
				finally
				{
					if (cmd != null) cmd.Dispose();
					if (item != null) item.release();
				}
			}
        }
        
		/// <summary>
		/// Adds the parameter "@" + dbName using the type nickname paramTypeStr. Its value is read
		/// from info under name, converted the same way as orderId in execute.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType 		paramType;
			IDbDataParameter param;
			object 			val;

			paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			param = cmd.Parameters.Add("@" + dbName, paramType);
			val = info.get(name, "externalTrusted");
			if (val is IBizObj) val = ((IBizObj)val).Xml;
			else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
			param.Value = (val == null) ? (object)DBNull.Value : (object)val;
		}
        
        /// <summary>
        /// The query text is passed through the resource manager with info wrapped as a dictionary,
        /// so any resolvable tokens in the text are filled from info's fields.
        /// </summary>
        protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sql = new StringBuilder(512);
			IBizObj conds = null;

			if (info.containsField("criteria")) conds = info.get("criteria") as IBizObj;

			sql.Append(@"
		SELECT 
			od.id ,pickupDate,calculatedDate,trackingNumber,deliveryMethodName, shippingTotal, handlingTotal,
			deliveryProviderId as provider_id, dp.name as provider_name
		FROM 
			eComOrderDeliveries AS od
			JOIN eComDeliveryProviders AS dp ON od.deliveryProviderId = dp.id
		WHERE 
			orderId = @orderId
	");
			return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}


		/// <summary>
		/// BizObj formatter
		/// </summary>
		public class eComDeliveryInfoFormatter : AdoNetFormatter
		{
			protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition = null;

			public eComDeliveryInfoFormatter() 
			{
				m_bizObjType = "{0}";
			}
				public object format(INameAddressSupport info, IDataReader reader)
				{
					// With "_maxRows" set above zero, reading stops after that many rows. A value
					// of zero or below leaves the row count unlimited.
					int maxRows = -1;
					if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");
                
					bool mappedKeys = false;
					int rowCount = 0;

					while (reader.Read())
					{
						// Column mapping and object creation happen once, on the first row. Every
						// later row populates the same m_currentBizObj.
						if (!mappedKeys)
						{
							/* Map Fields to columns from the supplied DataReader */
							mapFieldsFromDataReader(reader.GetSchemaTable());
                    
							m_currentBizObj = createBizObj(info, reader);
                    
							// The definition of the first created object is cached, so BizObjType
							// skips the manager lookup afterwards.
							if (m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;
							mappedKeys = true;
						}
                
						/* Populate the new record */
						if (!populateBizObj(reader, false, info)) break;

						rowCount++;
						if (maxRows > 0 && rowCount >= maxRows) break;
					}
					return (rowCount > 0) ? m_currentBizObj : null;
				}
			protected override bool RequiresParentName { get { return false; } }
			/// <summary>
			/// Fields are copied only when the row's ID differs from the last one seen, when it is
			/// the first row, or when the parent key changed. Child formatters are then told
			/// whether this row began a new object.
			/// </summary>
			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				IComparable keyVal = null;
				bool objChanged;

				/* If our bizobj has no data of interest, exit */
				if (m_dataReaderFields.Count == 0) return true;
        
				keyVal = makeNodeKey(reader);
				objChanged = (LastNodeKey == null || parentKeyChanged)
								|| (keyVal != null && keyVal.CompareTo(LastNodeKey) != 0);

				if (objChanged)
				{
					LastNodeKey = keyVal;
					processFields(reader);
				}
        
				/* Now extract our referenced child bizobjs */
				if (m_currentBizObj != null)
				{
					foreach (AdoNetFormatter child in ChildNodes.Values)
					{
						child.populateBizObj(reader, objChanged, info);
					}
				}

				if (objChanged && m_currentBizObj != null)
				{
					// A freshly filled object is marked clean and not new, since it reflects
					// stored data rather than pending edits.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
			}
			/// <summary>
			/// The key is the "ID" column converted through the field factory for the field's
			/// declared type. A DBNull value gives null, which on its own never counts as a changed
			/// key once a key has been set.
			/// </summary>
			protected IComparable makeNodeKey(IDataReader reader)
			{
				object val = reader.GetValue(getField("ID").ReaderIndex);
				val = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
				return (val is DBNull) ? null : (IComparable)val;
			}

			protected override string UpperName { get { return "ECOMDELIVERYINFO"; } }
			protected override IBizObjDefinition BizObjType
			{
				get 
				{ 
					// The definition is fetched from the manager on first use and then cached.
					if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("eComDeliveryInfo");
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj(IBizObj obj, IDataReader reader)
			{
			}

			/// <summary>
			/// The result does not depend on info or reader; each call creates a new empty
			/// eComDeliveryInfo.
			/// </summary>
			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
			{
				IBizObj bizObj = null;
                
				bizObj = App.bizObjMgr.create("eComDeliveryInfo");
				return bizObj;
			}
		}
	}
}
