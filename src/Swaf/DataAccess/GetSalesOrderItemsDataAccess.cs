/*
 * Loads the line items of one sales order as a list of "eComSalesOrderItem" business objects, each
 * with a filled "product" object. execute gets a connection item, builds the SQL through
 * createSql, binds @orderId and passes the reader to eComSalesOrderItemFormatter.format. format
 * walks the rows and calls populateBizObj for each one, which forwards the same row to
 * productFormatter to fill the item's "product" field. When an error message starts with "General
 * network error", the loop releases the connection and tries again, up to the connection item's
 * retryCount. A single formatter instance is shared by every call on this object and keeps its
 * list and current object between rows.
 */
using System;
using System.Data;
using Swaf.BizObj;
using Swaf;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;
using System.Data.SqlClient;
using System.Text;


namespace Swaf.DataAccess
{
	public class GetSalesOrderItemsDataAccess : AdoNetDataAccess
	{
		protected override AdoNetFormatter Formatter
		{
			get { return m_formatter; }
		}

		/// <summary>
		/// format replaces m_list on each call, so the formatter holds only the most recent result.
		/// </summary>
		protected eComSalesOrderItemFormatter m_formatter = new eComSalesOrderItemFormatter();

		public GetSalesOrderItemsDataAccess(){}

		public override object execute(
						INameAddressSupport info
						,out string sqql
						,out IDbCommand cmdx)
		{
			IConnectionItem connItem = null;
			SqlDbType paramType;
			IDbDataParameter parameter;
			object parameterValue;
			int retryCount = 0, retryNum=0;
			sqql = "";
			SqlCommand cmd = null;
			while(true)
			{
				try
				{
					// When info has a "_transaction" field, that value is the lookup key for the
					// connection; otherwise info itself is the key.
					connItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
					if(connItem == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
					// retryCount is read again on each pass; with retryCount 2, the third network
					// failure throws, since retryNum 3 > 2.
					retryCount = connItem.retryCount;
					cmd = connItem.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 10;
					cmd.Transaction = connItem.ConnectionTrans as SqlTransaction;
					sqql = createSql(info,cmd);
					cmd.CommandText = sqql;
					// The final SQL is written back only when the caller already supplied an
					// "_sqql" field.
					if(info.containsField("_sqql"))info.put("_sqql",sqql);

					paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					parameter = cmd.Parameters.Add("@orderId",paramType,0);
					// The value is read with "externalTrusted" access, and business objects and
					// lists are sent as their Xml.
					parameterValue = info.get("orderId", "externalTrusted");
					if(parameterValue is IBizObj) parameterValue = ((IBizObj)parameterValue).Xml;
					else if(parameterValue is IBizObjList) parameterValue = ((IBizObjList)parameterValue).Xml;
					parameter.Value = (parameterValue == null) ?DBNull.Value:parameterValue;

					try
					{
						// The using block closes the reader before the finally block disposes the
						// command and releases the connection.
						using(IDataReader reader = cmd.ExecuteReader())
							return m_formatter.format(info,reader);
					}
					catch (System.Exception ex)
					{
						// Retries are chosen only by this message prefix; every other error is
						// wrapped and thrown.
						if (ex.Message.StartsWith("General network error"))
						{
							// Nulling connItem stops the finally block from releasing it a second
							// time, and the next pass fetches a fresh connection.
							connItem.release();
							connItem = null;
							retryNum++;
							if (retryNum > retryCount)
								throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, ex);
							else
								continue;
						}
						else
							throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, ex);
					}
				}
				catch(System.Exception ex)
				{
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql,ex);
				}
				finally
				{
					// The finally block also runs on continue, so each failed attempt disposes its
					// command before the retry.
					if(cmd != null) cmd.Dispose();
					if(connItem != null) connItem.release();
				}
			}
		}

		/// <summary>
		/// Adds parameter "@" + dbName typed from a nickname, reading info field name and
		/// converting business objects the same way execute does.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name,string dbName,string paramTypeStr,INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter parameter = cmd.Parameters.Add("@"+dbName,paramType);
			object value = info.get(name, "externalTrusted");
			if(value is IBizObj) value = ((IBizObj)value).Xml;
			else if(value is IBizObjList) value = ((IBizObjList)value).Xml;
			parameter.Value = (value == null) ?DBNull.Value:value;
		}

		/// <summary>
		/// Left outer joins keep order items whose article or product row is missing, leaving null
		/// product columns; aliases beginning with "product" carry the joined values.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sbQuery = new StringBuilder(512);
			IBizObj criteria = null;
			if(info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;


			sbQuery.Append(@"
		SELECT 
			o.id,o.idx,o.orderId,o.productId as productId,o.statusId,o.quantity,o.price, o.description, o.calculatedProductPartId
			,a.baseTitle as productBaseTitle,a.summary AS productBaseSummary, a.metaType as productMetaType
			,a.body as productBaseBody,a.translatedBodies as productTranslatedBodies
			,a.translatedTitles as productTranslatedTitles,a.translatedSummaries as productTranslatedSummaries
			,a.translationDetails as productTranslationDetails,a.translatedCaptions as productTranslatedCaptions
			,a.primaryMediaName as productprimaryPicture_name
			,p.sellPrice as productSellPrice,p.sellPriceDescription as productSellPriceDescription,p.partId as productpartId, p.shippingBoxOption as productshippingBoxOption
		FROM 
			eComSalesOrderItems o 
			LEFT OUTER JOIN Articles a ON o.productId = a.id
			LEFT OUTER JOIN eComProducts p on o.productId=p.id
		WHERE 
			orderId=@orderId 
		ORDER BY idx
	");
			// The resource manager resolves the text against info, wrapped as a dictionary, before
			// it becomes the command text.
			return App.resMgr.resolve(sbQuery.ToString(),new NameAddressSupportDictionaryWrapper(info));
		}

		public class eComSalesOrderItemFormatter : AdoNetFormatter
		{
			protected override NodeInfoDictionary ChildNodes
			{
				get { return m_childNodes; }
			}

			IBizObjList m_list;
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition=null;
			public eComSalesOrderItemFormatter() : 
				base()
			{
				m_bizObjType = "{0}";

				// Registering the child makes populateBizObj forward every row to
				// productFormatter.
				m_childNodes["product"] = (AdoNetFormatter) new productFormatter(this);
			}
			/// <summary>
			/// A "_maxRows" field must hold an int; with 5, reading stops after 5 rows, and 0 or a
			/// negative value means no limit. An empty reader yields an empty list.
			/// </summary>
			public object format(
						INameAddressSupport info,
						IDataReader reader)
			{
				int maxRows=-1;
				bool fieldsMapped;
				int count;
				if (info.containsField("_maxRows")) maxRows = (int) info.get("_maxRows");
				fieldsMapped = false;
				m_list = App.bizObjMgr.createList("eComSalesOrderItem");
				if(m_bizObjDefinition==null) m_bizObjDefinition = m_list.objectType;
				count = 0;

				while(reader.Read())
				{
					if(!fieldsMapped)
					{
						// Columns are mapped once, from the schema of the first row.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						fieldsMapped=true;
					}
					if(!populateBizObj(reader, false,info)) break;
					count++;
					if(maxRows > 0 && count >= maxRows) break;
				}
				return m_list;
			}
			protected override bool RequiresParentName
			{
				get { return false;}
			}
			public override bool populateBizObj(
								IDataReader reader,
								bool parentKeyChanged,
								INameAddressSupport info)
			{
				
					
				// With no mapped fields there is nothing to copy; returning true keeps format
				// reading.
				if(m_dataReaderFields.Count==0) return true;

				IComparable nodeKey = makeNodeKey(reader);
				// A new item starts when there is no previous key, the parent key changed, or the
				// row's ID differs from the last one. Because format always passes false, rows
				// that repeat an ID merge into one item, and a null ID after a previous key starts
				// nothing.
				bool handled = !(LastNodeKey != null && !parentKeyChanged) || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);
				if(handled)
				{
					if(nodeKey != null)
					{
						LastNodeKey = nodeKey;
						// The new object must exist before processFields copies the row's columns
						// into it.
						m_currentBizObj = createBizObj(info,reader);

						processFields(reader);			
					}
				}

				if(m_currentBizObj != null)
				{
					foreach(AdoNetFormatter child in ChildNodes.Values)
					{
						// handled is passed as the child's parentKeyChanged, so the product is
						// refilled whenever a new item starts.
						child.populateBizObj(reader,handled,info);
					}
				}
				// The item is added only after its children are filled; clearing dirty flags and
				// isNew then marks it as loaded rather than edited.
				if(handled && m_currentBizObj != null)m_list.Add(m_currentBizObj);

				if(handled && m_currentBizObj != null)
				{
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}
				return true;

			}
			
			protected IComparable makeNodeKey(IDataReader reader)
			{
				// The ID column is converted through the field factory for the ID field's type,
				// and DBNull becomes a null key.
				object nodeKey = reader.GetValue(getField("ID").ReaderIndex);
				nodeKey = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType,nodeKey);
				return (nodeKey is DBNull) ? null : (IComparable)nodeKey;
			}

			protected override string UpperName
			{
				get{ return "ECOMSALESORDERITEM";}
			}
			protected override IBizObjDefinition BizObjType
			{
				get
				{
					if(m_bizObjDefinition==null) m_bizObjDefinition = App.bizObjMgr.getDefinition("eComSalesOrderItem");
					return m_bizObjDefinition;
				}
			}
			protected void customProcessBizObj(IBizObj obj, IDataReader reader)
			{
			}

			protected IBizObj createBizObj(INameAddressSupport info,IDataReader reader)
			{
				IBizObj obj = null;
				obj = App.bizObjMgr.create("eComSalesOrderItem");
				return obj;
			}
			/// <summary>
			/// productFormatter does not create objects while populating; it writes into the
			/// "product" object of the parent's current item.
			/// </summary>
			public class productFormatter : AdoNetFormatter
			{
				private eComSalesOrderItemFormatter m_parent;
				protected override NodeInfoDictionary ChildNodes
				{
					get { return m_childNodes; }
				}

				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
				protected IBizObjDefinition m_bizObjDefinition=null;
				public productFormatter(eComSalesOrderItemFormatter parent) : 
					base()
				{
					m_bizObjType = "{0}";

					m_parent = parent;
				}
				public object format(
							INameAddressSupport info,
							IDataReader reader)
				{
					int maxRows=-1;
					bool fieldsMapped;
					int count;
					if (info.containsField("_maxRows")) maxRows = (int) info.get("_maxRows");
					fieldsMapped = false;

					count = 0;

					while(reader.Read())
					{
						if(!fieldsMapped)
						{
							mapFieldsFromDataReader(reader.GetSchemaTable());
							m_currentBizObj = createBizObj(info,reader);
							if(m_bizObjDefinition==null) m_bizObjDefinition = m_currentBizObj.type;
							fieldsMapped=true;
						}
						if(!populateBizObj(reader, false,info)) break;
						count++;
						if(maxRows > 0 && count >= maxRows) break;
					}
					// Returns null when the reader had no rows.
					return (count > 0) ? m_currentBizObj : null;
				}
				protected override bool RequiresParentName
				{
					get { return true;}
				}
				public override bool populateBizObj(
									IDataReader reader,
									bool parentKeyChanged,
									INameAddressSupport info)
				{
					
						
					if(m_dataReaderFields.Count==0) return true;

					IComparable nodeKey = makeNodeKey(reader);
					bool handled = !(LastNodeKey != null && !parentKeyChanged) || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);
					if(handled)
					{
						// Taking the product from the parent item means the copied fields land
						// inside that item.
						if(m_parent!=null) m_currentBizObj = m_parent.CurrentBizObj.get("product") as IBizObj;
						LastNodeKey = nodeKey;
						processFields(reader);			
					}

					if(m_currentBizObj != null)
					{
						foreach(AdoNetFormatter child in ChildNodes.Values)
						{
							child.populateBizObj(reader,handled,info);
						}
					}
					if(handled)
					{
						try
						{
							// Text up to and including the first "~!" is dropped, so "abc~!Widget"
							// becomes "Widget". An empty mediaCacheName takes info's
							// "defaultCacheName".
							string title = (string)CurrentBizObj.get("baseTitle");
							int pos = title.IndexOf("~!");
							if(pos != -1) CurrentBizObj.put("baseTitle",title.Substring(pos+2));
							if(CurrentBizObj.get("mediaCacheName").ToString().Length==0) CurrentBizObj.put("mediaCacheName",info.get("defaultCacheName"));
						}
						catch(System.Exception)
						{
						}
					}
					if(handled && m_currentBizObj != null)
					{
						// Marks the product as loaded so later change tracking starts from these
						// values.
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}
					return true;

				}
				
				protected IComparable makeNodeKey(IDataReader reader)
				{
					object nodeKey = reader.GetValue(getField("ID").ReaderIndex);
					nodeKey = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType,nodeKey);
					return (nodeKey is DBNull) ? null : (IComparable)nodeKey;

				}

				protected override string UpperName
				{
					get{ return "PRODUCT";}
				}
				protected override IBizObjDefinition BizObjType
				{
					get
					{
						if(m_bizObjDefinition==null) m_bizObjDefinition = App.bizObjMgr.getDefinition("eComProduct");
						return m_bizObjDefinition;
					}
				}
				protected void customProcessBizObj(IBizObj obj, IDataReader reader)
				{
				}

				protected IBizObj createBizObj(INameAddressSupport info,IDataReader reader)
				{
					IBizObj obj = null;
					obj = App.bizObjMgr.create("eComProduct");
					return obj;
				}
			}
		}//class eComSalesOrderItemFormatter
	}
}
