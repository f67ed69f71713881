/*
 * Runs the sales-order listing query and turns its rows into a list of eComSalesOrder business
 * objects. execute gets a pooled connection, builds the SQL with createSql, binds the company id
 * and any filter values as parameters, and hands the open reader to eComSalesOrderFormatter. That
 * formatter walks the rows and, for each new order id, creates an order and then calls its child
 * formatters for customer (with a nested contact), status and orderContact. Each child fills the
 * matching sub-object already held by the parent order. The connection is released and the command
 * disposed after every attempt, so all rows are read before execute returns.
 */
namespace Swaf.DataAccess{
	using System;
	using System.Data;
	using System.Data.SqlTypes;
	using System.Text;
	using System.Text.RegularExpressions;
	using Swaf;
	using Swaf.Container;
	using Swaf.DataAccess;
	using Swaf.DataAccess.AdoNet;
	using Swaf.BizObj;
	
	using System.Data.SqlClient;
	
	/// <summary>
	/// Data access for the sales-order list. It supplies its own SQL and command setup and replaces
	/// the base formatter with eComSalesOrderFormatter.
	/// </summary>
	public class GetSalesOrdersDataAccess : AdoNetDataAccess
	{
		protected override AdoNetFormatter Formatter { get { return m_formatter; } }
		/// <summary>
		/// A single formatter instance is kept per data-access object, and every execute call
		/// reuses it along with the state it keeps between rows.
		/// </summary>
		protected eComSalesOrderFormatter m_formatter = new eComSalesOrderFormatter();
		
		public GetSalesOrdersDataAccess()
		{}

		/// <summary>
		/// Returns the formatted order list, or throws DataRequestException. sqql and cmdx pass the
		/// generated SQL and command back to the caller. Each loop pass is one attempt. Only a
		/// "General network error" causes another pass, and every other path either returns or
		/// throws.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem conn = null;
			SqlDbType sqlType;
			IDbDataParameter param1;
			object tempVal;
			int lockRetry = 0;
			// With conn.retryCount = 2, the first two network errors raise retryNum to 1 and 2 and
			// retry. The third error makes it 3, which is greater than 2, so the call gives up
			// after three attempts in all.
			int retryNum = 0;
			
			sqql = "";
			SqlCommand cmd = null;
			while (true)
			{
				IDataReader reader;
				try
				{
					//Get the connection and create the command.
					conn = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
					if(conn == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
					// The retry limit comes from the connection item. It is read again on each
					// attempt, because each attempt gets a new connection.
					lockRetry = conn.retryCount;
					cmd = conn.Connection.CreateCommand() as System.Data.SqlClient.SqlCommand;
					cmdx = cmd;
					// CommandTimeout is in seconds, so a query running longer than 10 seconds
					// fails and goes to the catch below.
					cmd.CommandTimeout = 10;
					// The command joins the connection's current transaction. The cast gives null
					// when no SqlTransaction is open.
					cmd.Transaction = conn.ConnectionTrans as SqlTransaction;

					//Create the SQL from the INamedAddressSupport
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					//watching sql
					if( info.containsField("_sqql") )
						info.put("_sqql", sqql);

					// The @companyId parameter is bound to the @companyId placeholder in the fixed
					// WHERE clause of createSql. That query always requires this parameter.
					sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param1 = cmd.Parameters.Add("@companyId", sqlType, 0);
					tempVal = info.get("customer.companyId", "externalTrusted");
					if (tempVal is IBizObj)
						tempVal = ((IBizObj)tempVal).Xml;
					else if (tempVal is IBizObjList)
						tempVal = ((IBizObjList)tempVal).Xml;
					// A null company id is sent as DBNull. The equality test in SQL is then never
					// true, so no rows come back.
					param1.Value = tempVal == null ? DBNull.Value : tempVal;
						

					//Execute the command to produce our datasource
					try
					{
						// The whole result set is formatted inside the using block, because the
						// finally below disposes the command and releases the connection as soon
						// as this returns.
						using (reader = cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					}
					catch(Exception e)
					{
						//If a general network error, try to execute again.
						if(e.Message.StartsWith("General network error"))
						{
							//Release the connection so a new one is obtained on retry
							conn.release();
							// conn is cleared after release so the finally block does not release
							// the same connection a second time before the retry gets a new one.
							conn = null;
							retryNum++;
							if(retryNum > lockRetry)
								throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, e);
							// continue still runs the finally, which disposes this attempt's
							// command before the next pass creates a new one.
							continue;
						}
						else
							throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, e);
					}
				}
				catch(Exception e)
				{
					// Every exception from the try is wrapped here with the SQL built so far,
					// including the DataRequestExceptions thrown inside it.
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
				}
				finally
				{
					// Runs on success, on error and before each retry, so each attempt's command
					// and connection are cleaned up.
					if (cmd != null)
						cmd.Dispose();
					if (conn != null)
						conn.release();
				}
			}
		}
		
		/// <summary>
		/// Adds a parameter named "@" + dbName and sets its value from the info field name. The
		/// type is looked up from a SqlDbType nickname. A business object or list is sent as its
		/// Xml, and a null value is sent as DBNull.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
			
			object tempVal = info.get(name, "externalTrusted");
			if (tempVal is IBizObj)
				tempVal = ((IBizObj)tempVal).Xml;
			else if (tempVal is IBizObjList)
				tempVal = ((IBizObjList)tempVal).Xml;
			param.Value = tempVal == null ? DBNull.Value : tempVal; 
		}
		
		/// <summary>
		/// Accepts a filter only if the field contains just word characters, dots and square
		/// brackets (for example Users.userName or [statusId]). The operator must also be one of
		/// the listed comparisons, with case ignored. A null op fails the check. These strings go
		/// straight into the SQL text, unlike the values, which are bound as parameters.
		/// </summary>
		private static bool isSafeFilter(string field, string op)
		{
			return Regex.IsMatch(field, @"^[\w\.\[\]]+$") && op != null
				&& Regex.IsMatch(op, @"^(=|<>|!=|<|>|<=|>=|like|not like)$", RegexOptions.IgnoreCase);
		}
		
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sqlBuilder = new StringBuilder(512);
			IBizObj crit = null;
			string startComp = "";
			string endComp = "";
			string op = "x";
			
			//Get the optional criteria
			if (info.containsField("criteria")) crit = info.get("criteria") as IBizObj;
			
			//Start creating the SQL query
			sqlBuilder.Append(@"
		SELECT        
			eComSalesOrders.id, eComSalesOrders.createdDate, eComSalesOrders.statusId, eComSalesOrders.seqNumber,
			Users.id AS customerid, Users.userName AS customeruserName,
			Contacts.id AS contactid, Contacts.lastName AS contactlastName, Contacts.firstName AS contactfirstName, Articles.baseTitle AS statusbaseTitle,
			Articles.uniqueTitle AS statusuniqueTitle, Articles.translatedTitles, Articles.id AS statusid,
			Contacts_1.id AS orderContactid, Contacts_1.lastName as orderContactlastName,	Contacts_1.firstName as orderContactfirstName
		FROM
			Contacts AS Contacts_1 RIGHT OUTER JOIN
		eComSalesOrders ON Contacts_1.id = eComSalesOrders.contactId LEFT OUTER JOIN
		Articles ON eComSalesOrders.statusId = Articles.id LEFT OUTER JOIN
		Contacts RIGHT OUTER JOIN
		Users ON Contacts.id = Users.id ON eComSalesOrders.userId = Users.id
		WHERE        (eComSalesOrders.companyId = @companyId) 
			AND Articles.uniqueTitle <> 'ecom_sysStatus_Open'
		");
			
			//Restrict to the customer's own orders
			if(info.get("personalOnly") is bool && (bool)info.get("personalOnly"))
			{
				// Applies only when personalOnly is a bool set to true. A missing value, false, or
				// a value of another type leaves the query open to all of the company's orders.
				sqlBuilder.Append(" AND eComSalesOrders.userId = @customerid ");
				addParameter(cmd, "customer.id", "customerid", "UniqueIdentifier", info);
			}
		
			//Create SQL filter dynamically
			if (crit != null)
			{
				// filterOptions is a list of items, each read for "field", "criteria" and "value".
				// A missing or empty list adds no filter text at all.
				IBizObjList critFilters = (crit ["filterOptions"]) as IBizObjList;
				// Records where the filter group starts, so the opening " AND (" can be cut off
				// again if none of the filters passes the checks.
				int filterStart = sqlBuilder.Length;
				bool filterAdded = false;
				
				if ((critFilters != null) && (critFilters.numElements > 0))
					sqlBuilder.Append(" AND (");
				
				//For every <filter> in <criteria>
				for (int i = 0; critFilters != null && i < critFilters.numElements; i++)
				{
					// criteria holds either a SQL operator or one of the codes s, e or c, compared
					// without regard to case.
					op = critFilters[i]["criteria"] as string;
					// startComp and endComp are cleared for each filter, so only an s, e or c
					// filter uses like with wildcards.
					startComp = endComp = "";
					// For a value of "abc", s binds "%abc", e binds "abc%" and c binds "%abc%".
					// Each of these switches op to like.
					if (string.Compare((string)op, "s", true) == 0) startComp = "%";
					else if (string.Compare((string)op, "e", true) == 0) endComp = "%";
					else if (string.Compare((string)op, "c", true) == 0) 
						startComp = endComp = "%";
					if ((startComp.Length > 0) || (endComp.Length > 0))
						op = "like";
					// A filter with a null or empty field, or one that fails isSafeFilter, is
					// skipped without an error. The remaining filters are still added.
					if ((critFilters[i]["field"] != null) && (((string)critFilters[i]["field"]) != "") && isSafeFilter((string)critFilters[i]["field"], op))
					{
						// The parameter name uses the loop index, so names stay unique even when
						// filters are skipped. For example, if filter 1 is skipped, the names are
						// @filter0 and @filter2.
						string paramName = "@filter" + i;
						// The joiner is chosen by filterIsAnd, which must equal boolean true to
						// give AND; anything else gives OR. It is added before every filter
						// written after the first, so the last filter is followed by none.
						if (filterAdded)
							sqlBuilder.Append(crit["filterIsAnd"].Equals(true) ? " AND " : "  OR ");
						// For two passing filters with filterIsAnd true, this gives " AND ( a =
						// @filter0 AND  b like @filter2 )" once the closing bracket is added.
						sqlBuilder.AppendFormat(" {0} {1} {2}", critFilters[i]["field"], op, paramName);
						// The value is sent as a parameter with the wildcards already added. A
						// null value becomes an empty string through the concatenation.
						cmd.Parameters.AddWithValue(paramName, startComp + critFilters[i]["value"] + endComp);
						filterAdded = true;
					}
				}
				
				// If no filter passed, cutting the builder back to filterStart removes the
				// dangling " AND (" so the SQL stays valid.
				if (filterAdded)
					sqlBuilder.Append(" )");
				else
					sqlBuilder.Length = filterStart;
			}
			
			// Newest orders come first. Rows are not otherwise grouped by order id.
			sqlBuilder.Append(@"
		ORDER BY createdDate desc
	");
			
			//Lets get sqql
			return App.resMgr.resolve(sqlBuilder.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
		
		/// <summary>
		/// This class is a helper class for the GetSalesOrdersDataAccess.
		/// </summary>
		public class eComSalesOrderFormatter : AdoNetFormatter
		{
			/// <summary>
			/// The list being filled by the current format call. populateBizObj adds to it, so
			/// populateBizObj must only run after format has created the list.
			/// </summary>
			private IBizObjList m_list;
			protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition = null;
	
			public eComSalesOrderFormatter() : base()
			{
				this.m_bizObjType = @"{0}";
				this.m_childNodes["customer"] = new customerFormatter(this);
				this.m_childNodes["status"] = new statusFormatter(this);
				this.m_childNodes["orderContact"] = new orderContactFormatter(this);
			}
	
			/// <summary>
			/// Reads every row, or up to _maxRows rows when that value is positive. Each row is
			/// passed to populateBizObj, and the list of distinct orders is returned. An empty
			/// result gives an empty list.
			/// </summary>
			public object format(INameAddressSupport info, IDataReader reader)
			{
				int maxLinesToFormat = -1;
				bool firstRow = false;
				// _maxRows must be stored as an int, since it is unboxed directly. Zero or a
				// negative value means no limit.
				if (info.containsField("_maxRows")) maxLinesToFormat = (int)info.get("_maxRows");
				firstRow = false;
				m_list = App.bizObjMgr.createList("eComSalesOrder");
				// The definition is taken from the first list created and then kept for the life
				// of the formatter.
				if (this.m_bizObjDefinition == null) this.m_bizObjDefinition = m_list.objectType;
				int linesFormatted = 0;
				while (reader.Read())
				{
					if (!firstRow)
					{
						// Column mapping is done once, from the first row's schema. With no rows,
						// nothing is mapped and the loop body never runs.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						firstRow = true;
					}
					// The populateBizObj methods shown here always return true, so this break is
					// never taken by them.
					if (!this.populateBizObj(reader, false, info)) break;
					linesFormatted++;
					// The limit counts rows read, not orders produced. Several rows with the same
					// id use up several rows of the limit.
					if (maxLinesToFormat > 0 && linesFormatted >= maxLinesToFormat) break;
				}
				return m_list;
			}
	
			protected override bool RequiresParentName { get { return false; } }
			
			/// <summary>
			/// Called once per row. A new order is started only when this row's id differs from the
			/// previous row's id, and the child formatters are always called so they can fill their
			/// part of the current order.
			/// </summary>
			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				// Nothing was mapped from the schema, so the row is skipped but reading goes on.
				if(this.m_dataReaderFields.Count == 0)
					return true;
					
				IComparable nodekey = this.makeNodeKey(reader);
				// True on the first row, when the parent reports a key change, or when the id
				// differs from LastNodeKey. With ids A, A, B, the result is true, false, true. A
				// row with a null id after the first row counts as a continuation of the previous
				// order.
				bool childOfParent = (this.LastNodeKey == null || parentKeyChanged == true) || (nodekey != null && nodekey.CompareTo(this.LastNodeKey) != 0);
				if (childOfParent == true)
				{
					// A null id on the first row starts no new order, so the children and the list
					// see only whatever m_currentBizObj already holds.
					if (nodekey != null)
					{
						//This is a new biz object because we have an ID and our parents did not have one
						this.LastNodeKey = nodekey;
						this.m_currentBizObj = this.createBizObj(info, reader);
						//Now lets populate the BizObjs fields with the parsed fields so far
						processFields(reader);
					}
				}
	
				if(this.m_currentBizObj != null)
				{
					//Now lets call out to our children with the dataReader so they can create and populate their own BizObj fields
					foreach(AdoNetFormatter node in this.ChildNodes.Values)
					{
						// childOfParent is passed down so each child reloads its sub-object
						// whenever this order changes.
						node.populateBizObj(reader, childOfParent, info);
					}
				}
					
				// An order is added once, on the row where it starts. The child formatters have
				// already filled it with that row's data.
				if(childOfParent == true && this.m_currentBizObj != null)
					m_list.Add(this.m_currentBizObj);
	
				if(childOfParent == true && this.m_currentBizObj != null)
				{
					// Clearing the dirty flags and isNew makes the loaded order look like an
					// unchanged, existing record, not a pending insert.
					this.m_currentBizObj.clearDirtyFlags();
					this.m_currentBizObj.isNew = false;
				}
				
				return true;
			}
			
			/// <summary>
			/// Reads the mapped ID column, converts it with the field factory for that field's
			/// type, and returns null for a database null. This key drives the new-order test.
			/// </summary>
			protected IComparable makeNodeKey(IDataReader reader)
			{
				object val = reader.GetValue(this.getField("ID").ReaderIndex);
				val = BaseBizObj.BizObjFieldFactory.createFromNickName(this.getField("ID").FieldType.FactoryType, val);
				return (val is DBNull ? null : (IComparable)val);
	
			}
			
			protected override string UpperName { get { return "ECOMSALESORDER"; } }
			protected override IBizObjDefinition BizObjType
			{
				get
				{
					// The definition is cached after the first lookup. format may already have set
					// it from the list's type.
					if (this.m_bizObjDefinition == null) this.m_bizObjDefinition = App.bizObjMgr.getDefinition("eComSalesOrder");
					return this.m_bizObjDefinition;
				}
			}
	
			protected void customProcessBizObj(IBizObj obj, IDataReader reader)
			{
			}
		
			/// <summary>
			/// Creates a new, empty eComSalesOrder. Its fields are filled afterwards by
			/// processFields.
			/// </summary>
			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
			{
				IBizObj objectToReturn = null;
				objectToReturn = App.bizObjMgr.create("eComSalesOrder");
				return objectToReturn;
			}
	     
			/// <summary>
			/// This class is a helper class for the GetSalesOrdersDataAccess.
			/// </summary>
			public class customerFormatter : AdoNetFormatter
			{
				/// <summary>
				/// The order formatter whose current object holds the "customer" sub-object that
				/// this formatter fills.
				/// </summary>
				private eComSalesOrderFormatter m_parent;
				protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
				protected IBizObjDefinition m_bizObjDefinition = null;
		
				/// <summary>
				/// A customer formatter owns a contact formatter, so contact columns are processed
				/// under the customer on every row.
				/// </summary>
				public customerFormatter(eComSalesOrderFormatter parent) : base()
				{
					this.m_bizObjType = @"{0}";
					this.m_childNodes["contact"] = new contactFormatter(this);
					this.m_parent = parent;
				}
	
				/// <summary>
				/// Reads rows directly when used on its own. It creates one User on the first row
				/// and returns it, or null when no row was read. It is not the entry point used by
				/// execute.
				/// </summary>
				public object format(INameAddressSupport info, IDataReader reader)
				{
					int maxLinesToFormat = -1;
					bool firstRow = false;
					if (info.containsField("_maxRows")) maxLinesToFormat = (int)info.get("_maxRows");
					firstRow = false;
					int linesFormatted = 0;
					while (reader.Read())
					{
						if (!firstRow)
						{
							mapFieldsFromDataReader(reader.GetSchemaTable());
							m_currentBizObj = createBizObj(info, reader);
							if (this.m_bizObjDefinition == null) this.m_bizObjDefinition = m_currentBizObj.type;
							firstRow = true;
						}
						if (!this.populateBizObj(reader, false, info)) break;
						linesFormatted++;
						if (maxLinesToFormat > 0 && linesFormatted >= maxLinesToFormat) break;
					}
					return linesFormatted > 0 ? m_currentBizObj : null;
				}
	
				/// <summary>
				/// The query aliases these columns with matching prefixes, such as customerid and
				/// customeruserName.
				/// </summary>
				protected override bool RequiresParentName { get { return true; } }
				
				/// <summary>
				/// Does not create objects. When the parent order changes or the customer id
				/// changes, it takes the customer sub-object from the parent's current order, fills
				/// it from the row, and passes the change flag on to the contact formatter.
				/// </summary>
				public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
				{
					if(this.m_dataReaderFields.Count == 0)
						return true;
						
					IComparable nodekey = this.makeNodeKey(reader);
					bool childOfParent = (this.LastNodeKey == null || parentKeyChanged == true) || (nodekey != null && nodekey.CompareTo(this.LastNodeKey) != 0);
					if (childOfParent == true)
					{
						// If the parent order has no customer sub-object, m_currentBizObj becomes
						// null. The contact child and the flag reset below are then skipped for
						// this row.
						if (m_parent != null) m_currentBizObj = m_parent.CurrentBizObj ["customer"] as IBizObj;
						this.LastNodeKey = nodekey;
						//Now lets populate the BizObjs fields with the parsed fields so far
						processFields(reader);
					}
		
					if(this.m_currentBizObj != null)
					{
						//Now lets call out to our children with the dataReader so they can create and populate their own BizObj fields
						foreach(AdoNetFormatter node in this.ChildNodes.Values)
						{
							node.populateBizObj(reader, childOfParent, info);
						}
					}
						
					if(childOfParent == true && this.m_currentBizObj != null)
					{
						this.m_currentBizObj.clearDirtyFlags();
						this.m_currentBizObj.isNew = false;
					}
					
					return true;
				}
				
				/// <summary>
				/// A null key can come from the outer joins when an order has no user row. It still
				/// counts as a change whenever the parent order changes.
				/// </summary>
				protected IComparable makeNodeKey(IDataReader reader)
				{
					object val = reader.GetValue(this.getField("ID").ReaderIndex);
					val = BaseBizObj.BizObjFieldFactory.createFromNickName(this.getField("ID").FieldType.FactoryType, val);
					return (val is DBNull ? null : (IComparable)val);
		
				}
				
				protected override string UpperName { get { return "CUSTOMER"; } }
				protected override IBizObjDefinition BizObjType
				{
					get
					{
						if (this.m_bizObjDefinition == null) this.m_bizObjDefinition = App.bizObjMgr.getDefinition("User");
						return this.m_bizObjDefinition;
					}
				}
		
				protected void customProcessBizObj(IBizObj obj, IDataReader reader)
				{
				}
			
				protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
				{
					IBizObj objectToReturn = null;
					objectToReturn = App.bizObjMgr.create("User");
					return objectToReturn;
				}
		     
				/// <summary>
				/// This class is a helper class for the GetSalesOrdersDataAccess.
				/// </summary>
				public class contactFormatter : AdoNetFormatter
				{
					/// <summary>
					/// The customer formatter whose current User holds the "contact" sub-object
					/// filled here.
					/// </summary>
					private customerFormatter m_parent;
					protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
					protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
					protected IBizObjDefinition m_bizObjDefinition = null;
			
					public contactFormatter(customerFormatter parent) : base()
					{
						this.m_bizObjType = @"{0}";
						this.m_parent = parent;
					}
		
					public object format(INameAddressSupport info, IDataReader reader)
					{
						int maxLinesToFormat = -1;
						bool firstRow = false;
						if (info.containsField("_maxRows")) maxLinesToFormat = (int)info.get("_maxRows");
						firstRow = false;
						int linesFormatted = 0;
						while (reader.Read())
						{
							if (!firstRow)
							{
								mapFieldsFromDataReader(reader.GetSchemaTable());
								m_currentBizObj = createBizObj(info, reader);
								if (this.m_bizObjDefinition == null) this.m_bizObjDefinition = m_currentBizObj.type;
								firstRow = true;
							}
							if (!this.populateBizObj(reader, false, info)) break;
							linesFormatted++;
							if (maxLinesToFormat > 0 && linesFormatted >= maxLinesToFormat) break;
						}
						return linesFormatted > 0 ? m_currentBizObj : null;
					}
		
					protected override bool RequiresParentName { get { return true; } }
					
					public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
					{
						if(this.m_dataReaderFields.Count == 0)
							return true;
							
						IComparable nodekey = this.makeNodeKey(reader);
						bool childOfParent = (this.LastNodeKey == null || parentKeyChanged == true) || (nodekey != null && nodekey.CompareTo(this.LastNodeKey) != 0);
						if (childOfParent == true)
						{
							// The contact is reloaded on every row where the customer was
							// reloaded, because childOfParent from the customer arrives here as
							// parentKeyChanged.
							if (m_parent != null) m_currentBizObj = m_parent.CurrentBizObj ["contact"] as IBizObj;
							this.LastNodeKey = nodekey;
							//Now lets populate the BizObjs fields with the parsed fields so far
							processFields(reader);
						}
			
						if(this.m_currentBizObj != null)
						{
							//Now lets call out to our children with the dataReader so they can create and populate their own BizObj fields
							foreach(AdoNetFormatter node in this.ChildNodes.Values)
							{
								node.populateBizObj(reader, childOfParent, info);
							}
						}
							
						if(childOfParent == true && this.m_currentBizObj != null)
						{
							this.m_currentBizObj.clearDirtyFlags();
							this.m_currentBizObj.isNew = false;
						}
						
						return true;
					}
					
					protected IComparable makeNodeKey(IDataReader reader)
					{
						object val = reader.GetValue(this.getField("ID").ReaderIndex);
						val = BaseBizObj.BizObjFieldFactory.createFromNickName(this.getField("ID").FieldType.FactoryType, val);
						return (val is DBNull ? null : (IComparable)val);
			
					}
					
					protected override string UpperName { get { return "CONTACT"; } }
					protected override IBizObjDefinition BizObjType
					{
						get
						{
							if (this.m_bizObjDefinition == null) this.m_bizObjDefinition = App.bizObjMgr.getDefinition("Contact");
							return this.m_bizObjDefinition;
						}
					}
			
					protected void customProcessBizObj(IBizObj obj, IDataReader reader)
					{
					}
				
					protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
					{
						IBizObj objectToReturn = null;
						objectToReturn = App.bizObjMgr.create("Contact");
						return objectToReturn;
					}
			     
				}
			
			}
			/// <summary>
			/// This class is a helper class for the GetSalesOrdersDataAccess.
			/// </summary>
			public class statusFormatter : AdoNetFormatter
			{
				/// <summary>
				/// The order formatter whose current order holds the "status" sub-object. It is
				/// filled from the Articles columns aliased with the status prefix.
				/// </summary>
				private eComSalesOrderFormatter m_parent;
				protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
				protected IBizObjDefinition m_bizObjDefinition = null;
		
				public statusFormatter(eComSalesOrderFormatter parent) : base()
				{
					this.m_bizObjType = @"{0}";
					this.m_parent = parent;
				}
	
				public object format(INameAddressSupport info, IDataReader reader)
				{
					int maxLinesToFormat = -1;
					bool firstRow = false;
					if (info.containsField("_maxRows")) maxLinesToFormat = (int)info.get("_maxRows");
					firstRow = false;
					int linesFormatted = 0;
					while (reader.Read())
					{
						if (!firstRow)
						{
							mapFieldsFromDataReader(reader.GetSchemaTable());
							m_currentBizObj = createBizObj(info, reader);
							if (this.m_bizObjDefinition == null) this.m_bizObjDefinition = m_currentBizObj.type;
							firstRow = true;
						}
						if (!this.populateBizObj(reader, false, info)) break;
						linesFormatted++;
						if (maxLinesToFormat > 0 && linesFormatted >= maxLinesToFormat) break;
					}
					return linesFormatted > 0 ? m_currentBizObj : null;
				}
	
				protected override bool RequiresParentName { get { return true; } }
				
				public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
				{
					if(this.m_dataReaderFields.Count == 0)
						return true;
						
					IComparable nodekey = this.makeNodeKey(reader);
					bool childOfParent = (this.LastNodeKey == null || parentKeyChanged == true) || (nodekey != null && nodekey.CompareTo(this.LastNodeKey) != 0);
					if (childOfParent == true)
					{
						// The status Article is taken from the current order, not created, so the
						// data that is read lands directly in the order being built.
						if (m_parent != null) m_currentBizObj = m_parent.CurrentBizObj ["status"] as IBizObj;
						this.LastNodeKey = nodekey;
						//Now lets populate the BizObjs fields with the parsed fields so far
						processFields(reader);
					}
		
					if(this.m_currentBizObj != null)
					{
						//Now lets call out to our children with the dataReader so they can create and populate their own BizObj fields
						foreach(AdoNetFormatter node in this.ChildNodes.Values)
						{
							node.populateBizObj(reader, childOfParent, info);
						}
					}
						
					if(childOfParent == true && this.m_currentBizObj != null)
					{
						this.m_currentBizObj.clearDirtyFlags();
						this.m_currentBizObj.isNew = false;
					}
					
					return true;
				}
				
				protected IComparable makeNodeKey(IDataReader reader)
				{
					object val = reader.GetValue(this.getField("ID").ReaderIndex);
					val = BaseBizObj.BizObjFieldFactory.createFromNickName(this.getField("ID").FieldType.FactoryType, val);
					return (val is DBNull ? null : (IComparable)val);
		
				}
				
				protected override string UpperName { get { return "STATUS"; } }
				protected override IBizObjDefinition BizObjType
				{
					get
					{
						if (this.m_bizObjDefinition == null) this.m_bizObjDefinition = App.bizObjMgr.getDefinition("Article");
						return this.m_bizObjDefinition;
					}
				}
		
				protected void customProcessBizObj(IBizObj obj, IDataReader reader)
				{
				}
			
				protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
				{
					IBizObj objectToReturn = null;
					objectToReturn = App.bizObjMgr.create("Article");
					return objectToReturn;
				}
		     
			}
			/// <summary>
			/// This class is a helper class for the GetSalesOrdersDataAccess.
			/// </summary>
			public class orderContactFormatter : AdoNetFormatter
			{
				/// <summary>
				/// The order formatter whose current order holds the "orderContact" sub-object. It
				/// is filled from the Contacts_1 columns.
				/// </summary>
				private eComSalesOrderFormatter m_parent;
				protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
				protected IBizObjDefinition m_bizObjDefinition = null;
		
				public orderContactFormatter(eComSalesOrderFormatter parent) : base()
				{
					this.m_bizObjType = @"{0}";
					this.m_parent = parent;
				}
	
				public object format(INameAddressSupport info, IDataReader reader)
				{
					int maxLinesToFormat = -1;
					bool firstRow = false;
					if (info.containsField("_maxRows")) maxLinesToFormat = (int)info.get("_maxRows");
					firstRow = false;
					int linesFormatted = 0;
					while (reader.Read())
					{
						if (!firstRow)
						{
							mapFieldsFromDataReader(reader.GetSchemaTable());
							m_currentBizObj = createBizObj(info, reader);
							if (this.m_bizObjDefinition == null) this.m_bizObjDefinition = m_currentBizObj.type;
							firstRow = true;
						}
						if (!this.populateBizObj(reader, false, info)) break;
						linesFormatted++;
						if (maxLinesToFormat > 0 && linesFormatted >= maxLinesToFormat) break;
					}
					return linesFormatted > 0 ? m_currentBizObj : null;
				}
	
				protected override bool RequiresParentName { get { return true; } }
				
				public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
				{
					if(this.m_dataReaderFields.Count == 0)
						return true;
						
					IComparable nodekey = this.makeNodeKey(reader);
					bool childOfParent = (this.LastNodeKey == null || parentKeyChanged == true) || (nodekey != null && nodekey.CompareTo(this.LastNodeKey) != 0);
					if (childOfParent == true)
					{
						// When an order has no linked contact, the join gives a null id. The
						// sub-object is still taken and processed, because the parent's key change
						// forces childOfParent to be true.
						if (m_parent != null) m_currentBizObj = m_parent.CurrentBizObj ["orderContact"] as IBizObj;
						this.LastNodeKey = nodekey;
						//Now lets populate the BizObjs fields with the parsed fields so far
						processFields(reader);
					}
		
					if(this.m_currentBizObj != null)
					{
						//Now lets call out to our children with the dataReader so they can create and populate their own BizObj fields
						foreach(AdoNetFormatter node in this.ChildNodes.Values)
						{
							node.populateBizObj(reader, childOfParent, info);
						}
					}
						
					if(childOfParent == true && this.m_currentBizObj != null)
					{
						this.m_currentBizObj.clearDirtyFlags();
						this.m_currentBizObj.isNew = false;
					}
					
					return true;
				}
				
				/// <summary>
				/// Same key rule as the other formatters. The ID is read through this formatter's
				/// own field mapping for the order contact columns.
				/// </summary>
				protected IComparable makeNodeKey(IDataReader reader)
				{
					object val = reader.GetValue(this.getField("ID").ReaderIndex);
					val = BaseBizObj.BizObjFieldFactory.createFromNickName(this.getField("ID").FieldType.FactoryType, val);
					return (val is DBNull ? null : (IComparable)val);
		
				}
				
				protected override string UpperName { get { return "ORDERCONTACT"; } }
				protected override IBizObjDefinition BizObjType
				{
					get
					{
						if (this.m_bizObjDefinition == null) this.m_bizObjDefinition = App.bizObjMgr.getDefinition("Contact");
						return this.m_bizObjDefinition;
					}
				}
		
				protected void customProcessBizObj(IBizObj obj, IDataReader reader)
				{
				}
			
				protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
				{
					IBizObj objectToReturn = null;
					objectToReturn = App.bizObjMgr.create("Contact");
					return objectToReturn;
				}
		     
			}
		
		}
	}
}
