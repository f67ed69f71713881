/*
 * Runs a SQL Server query for the quantity discounts linked to one product and returns them as a
 * list of ProductQuantityDiscount business objects, largest quantity first. execute gets a
 * connection, joining the caller's "_transaction" object when one is given. It builds the SQL with
 * createSql, binds @productId and passes the open reader to the nested formatter. The formatter
 * maps the reader's columns once, then turns rows into business objects, starting a new object
 * whenever the ID column changes. A "General network error" releases the connection and retries,
 * up to the connection's retryCount.
 */
using System;
using System.Text;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess{
    public class GetProductQuantityDiscountsDataAccess : AdoNetDataAccess {
        #region Constructors

        public GetProductQuantityDiscountsDataAccess() : base() { }

        #endregion
    

        #region Properties
        protected override AdoNetFormatter Formatter {
            get { return m_formatter; }
        }
        /// <summary>
        /// A single formatter is reused for every execute call on this instance; format replaces
        /// its result list on each call.
        /// </summary>
        protected ProductQuantityDiscountFormatter m_formatter = new ProductQuantityDiscountFormatter();

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the formatter's list, sets sqql to the resolved SQL text and cmdx to the
        /// command. The loop only repeats after a network error.
        /// </summary>
        public override object execute(INameAddressSupport info, out string sqql, out System.Data.IDbCommand cmdx) {
            IConnectionItem conn = null;
            System.Data.SqlDbType paramType;
            System.Data.IDbDataParameter parm;
            object obj;
            int retryCount = 0, retries = 0;
            sqql = "";
            System.Data.SqlClient.SqlCommand cmd = null;
            while (true) {
                try {
                    // When info holds _transaction, that object is passed instead of info, so the
                    // command can share the caller's connection and transaction.
                    conn = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$eComDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
                    if (conn == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$eComDBConnection$.", null);
                    // retryCount bounds the retries: with retryCount 2, network errors raise
                    // retries to 1 and 2 and retry each time, and the third raises it to 3, which
                    // is over 2, so it throws.
                    retryCount = conn.retryCount;
                    cmdx = cmd = conn.Connection.CreateCommand() as System.Data.SqlClient.SqlCommand;
                    cmd.CommandTimeout = 10;
                    cmd.Transaction = (System.Data.SqlClient.SqlTransaction)conn.ConnectionTrans;
                    sqql = createSql(info, cmd);
                    cmd.CommandText = sqql;
                    // The SQL is written back only when the caller already put a _sqql field in
                    // info.
                    if (info.containsField("_sqql")) info.put("_sqql", sqql);
					paramType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					parm = cmd.Parameters.Add("@productId", paramType, 0);
					// A business object or list is sent as its Xml, and null becomes DBNull. A
					// NULL productId matches no rows under an = comparison, so the result is an
					// empty list.
					obj = info.get("productId", "externalTrusted");
					if (obj is IBizObj) obj = ((IBizObj)obj).Xml;
					else if (obj is IBizObjList) obj = ((IBizObjList)obj).Xml;
					parm.Value = obj ?? DBNull.Value;

                    System.Data.IDataReader reader;
                    try {
                        reader = cmd.ExecuteReader();
                        // The using disposes the reader once formatting ends, before the finally
                        // disposes the command and releases the connection.
                        using (reader) return m_formatter.format(info, reader);
                    }
                    catch (Exception e) {
                        // The error is recognised by its message prefix. The connection is
                        // released and set to null here so the finally does not release it again,
                        // and continue passes through the finally, which disposes the command
                        // before the next attempt.
                        if (e.Message.StartsWith("General network error")) {
                            conn.release();
                            conn = null;
                            if (++retries > retryCount) throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
                            continue; 
                        }
                        throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);
                    }
                }
                catch (Exception e) {
                    // Any exception from the try is wrapped here, including the
                    // DataRequestException thrown by the inner catch, so it reaches the caller
                    // wrapped twice.
                    throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, e);
                }
                finally {
                    // These run on the return path as well, after format has built the list.
                    if (cmd != null) cmd.Dispose(); 
                    if (conn != null) conn.release();
                }
            }
        }

        /// <summary>
        /// Convenience method to add a parameter from a name.
        /// </summary>
        /// <param name="cmd">Command to add parameter to.</param>
        /// <param name="name">The name in the info that contains the parameter value.</param>
        /// <param name="dbName">The name of the parameter in the database script.</param>
        /// <param name="paramTypeStr">One of the valid System.Data.SqlDbType enumerators.</param>
        /// <param name="info">The name info with the data.</param>
        protected void addParameter(System.Data.SqlClient.SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info) {
            System.Data.SqlDbType paramType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
            // The @ prefix is added here, so dbName is given without it; no size is passed, unlike
            // the @productId binding in execute.
            System.Data.IDbDataParameter parm = cmd.Parameters.Add("@" + dbName, paramType);
            object obj = info.get(name, "externalTrusted");
            if (obj is IBizObj) obj = ((IBizObj)obj).Xml;
            else if (obj is IBizObjList) obj = ((IBizObjList)obj).Xml;
            parm.Value = obj ?? DBNull.Value;
        }

        /// <summary>
        /// The join goes from the product link table to the discount rows through pricingId. The
        /// text then passes through resMgr.resolve with info wrapped as a dictionary, so
        /// placeholders in it can be filled from info.
        /// </summary>
        protected string createSql(INameAddressSupport info, System.Data.SqlClient.SqlCommand cmd) {
            StringBuilder sb = new StringBuilder(512);
            IBizObj criteria = null;
            if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;
            sb.Append(@"
		SELECT
			qd.id, qd.companyId, qd.name, qd.quantity, qd.baseDiscount, qd.percentCost, qd.bizRuleCalculator
		FROM
			eComProductQuantityDiscounts INNER JOIN
			eComQuantityDiscounts qd ON eComProductQuantityDiscounts.pricingId = qd.id	
		WHERE
			eComProductQuantityDiscounts.productId = @productId
		ORDER BY qd.quantity DESC;
	");
            return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
        }
        #endregion

        #region Private and protected methods
        public class ProductQuantityDiscountFormatter : AdoNetFormatter {
            #region Constructors

            public ProductQuantityDiscountFormatter() {
                m_bizObjType = "{0}";
            }
            #endregion

            #region Properties
            protected override NodeInfoDictionary ChildNodes {
                get { return m_childNodes; } 
            }
            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
            protected IBizObjDefinition m_bizObjDefinition = null;
            private IBizObjList m_list;

            #endregion
            #region Public Methods
            /// <summary>
            /// Using the reader, format an object.
            /// </summary>
            /// <param name="reader"></param>
            /// <returns></returns>
            public object format(INameAddressSupport info, System.Data.IDataReader reader) {
                // -1 means no limit, and only a positive _maxRows stops early: with _maxRows 3,
                // reading stops after the third row that was handled.
                int maxRows = -1;
                if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");
                bool mapped = false;
                // A new list is made on each call, and the object definition is taken from it
                // once, then cached for BizObjType.
                m_list = App.bizObjMgr.createList("ProductQuantityDiscount");
                if (m_bizObjDefinition == null) m_bizObjDefinition = m_list.objectType;
                for (int count = 0; reader.Read(); ) {
                    if (!mapped) {
                        // Columns are mapped on the first row only, so an empty result returns an
                        // empty list and nothing is mapped.
                        mapFieldsFromDataReader(reader.GetSchemaTable());
                        mapped = true;
                    }
                    // Populate the stuffs.
                    if (!populateBizObj(reader, false, info)) break;
                    count++;
                    if (maxRows > 0 && count >= maxRows) break;
                }
                return m_list;
            }
            protected override bool RequiresParentName{
                get {return false;}
            }

            public override bool populateBizObj(System.Data.IDataReader reader, bool parentKeyChanged, INameAddressSupport info) {
                // With no mapped fields each row is skipped while still reporting success.
                if (m_dataReaderFields.Count == 0) return true;
                IComparable nodeKey = makeNodeKey(reader);
                // Only the previous row's key is compared, so rows with IDs A, A, B give two
                // objects, and A then B then A would give three.
                bool isNew = (LastNodeKey == null || parentKeyChanged) || ((nodeKey != null) && (nodeKey.CompareTo(LastNodeKey) != 0));
                if (isNew) {
                    if (nodeKey != null)  {
                        LastNodeKey = nodeKey;
                        // A null key creates no object for that row.
                        m_currentBizObj = createBizObj(info, reader);
                        processFields(reader); 
                    }
                }
                if (m_currentBizObj != null) {
                    // Child formatters get isNew as their parentKeyChanged, so each object change
                    // restarts their own grouping.
                    foreach (AdoNetFormatter childFormatter in ChildNodes.Values) { childFormatter.populateBizObj(reader, isNew, info); }
                }
                if (isNew && m_currentBizObj != null) m_list.Add(m_currentBizObj);
                // Clearing dirty flags and isNew leaves each loaded object marked as unchanged and
                // already stored.
                if (isNew && m_currentBizObj != null) { m_currentBizObj.clearDirtyFlags(); m_currentBizObj.isNew = false; }
                return true;
            }
            #endregion
    
            #region Private and protected methods
            /// <summary>
            /// Create a key uniquely identifying the current row.
            /// </summary>
            /// <param name='reader'></param>
            /// <returns></returns>
            protected IComparable makeNodeKey(System.Data.IDataReader reader) {
                object nodeKey = reader.GetValue(getField("ID").ReaderIndex);
                // The raw ID value is converted through the field factory using the ID field's
                // factory type; a DBNull value gives a null key.
                nodeKey = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, nodeKey);
                return nodeKey is DBNull ? null : (IComparable)nodeKey;
            }

            protected override string UpperName{
                get {return "PRODUCTQUANTITYDISCOUNT";}
            }

            protected override IBizObjDefinition BizObjType {
                get {
                    // The definition is fetched on first use and cached; format may already have
                    // filled it from the list's objectType.
                    if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("ProductQuantityDiscount");
                    return m_bizObjDefinition;
                }
            }

            protected void customProcessBizObj(IBizObj obj, System.Data.IDataReader reader) { }

            /// <summary>
            /// info and reader are not read here; processFields fills the fields after creation.
            /// </summary>
            protected IBizObj createBizObj(INameAddressSupport info, System.Data.IDataReader reader) {
                IBizObj obj = null;
                obj = App.bizObjMgr.create("ProductQuantityDiscount");
                return obj;
            }
            #endregion
         }
        #endregion
    }
}
