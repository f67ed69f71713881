/*
 * Loads one sales order by id and builds an eComSalesOrder business object from the joined result,
 * with nested customer (and that customer's contact), status, order contact and payment method
 * objects. execute gets a connection item, builds the query through createSql, binds @id, and
 * passes the open reader to eComSalesOrderFormatter.format. It retries while the failure message
 * starts with "General network error". format creates the root object on the first row, then calls
 * populateBizObj for each row. populateBizObj fills the root and then walks the child formatters,
 * each of which fills the object held under its key in its parent's current object. The SQL column
 * aliases carry those same keys as prefixes, such as customerid or statusbaseTitle.
 */
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;

using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;


namespace Swaf.DataAccess
{
    /// <summary>
    /// Data access for a single sales order. Every execute call on an instance goes through the one
    /// eComSalesOrderFormatter held in m_formatter, so the formatter's fields stay set from one
    /// call to the next.
    /// </summary>
    public class GetSalesOrderDataAccess : AdoNetDataAccess
	{
		protected override AdoNetFormatter Formatter
		{
			get{return m_formatter;}
		}
        /// <summary>
        /// Created once with the data-access object and returned by the Formatter override, so the
        /// base class and execute use the same instance.
        /// </summary>
        protected eComSalesOrderFormatter m_formatter = new eComSalesOrderFormatter();

	
        public GetSalesOrderDataAccess() 
        {
        }


	    /// <summary>
	    /// Returns the object built by the formatter, or null when the query yields no row. sqql
	    /// receives the SQL text, and cmdx receives the command created on the last pass. The loop
	    /// only repeats after a network error; every other path either returns or throws a
	    /// DataRequestException.
	    /// </summary>
	    public override object execute(INameAddressSupport info, out String sqql, out IDbCommand cmdx) 
	    {
            IConnectionItem connection = null;
            SqlDbType paramDataType;
            IDbDataParameter paramItem;
            Object paramValue;
            // retryCount is refreshed from each connection item obtained, while i counts network
            // failures across all passes.
            int retryCount = 0;
            int i = 0;
            sqql = "";
            SqlCommand cmd = null;

            // Each pass gets a new connection item and a new command, because the previous ones
            // were released and disposed after the failure.
            for (; ; ) {
                try {
                    // The connection name goes through the resource manager before lookup. The
                    // second argument is the request's _transaction entry when it has one,
                    // otherwise the request itself.
                    connection = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), (info.containsField("_transaction") ? info.get("_transaction") : info));
                    if (connection == null)
                        throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
                
                    // This is the retry limit for the loop below. For example, with retryCount 2
                    // the command is tried at most three times.
                    retryCount = connection.retryCount;
                    cmd = connection.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;
                    // SqlCommand.CommandTimeout is in seconds, so a query running longer than 10
                    // seconds fails. That failure reaches the inner catch like any other error.
                    cmd.CommandTimeout = 10;
                    // The as cast yields null when the item holds no SqlTransaction, and then the
                    // command runs outside any transaction.
                    cmd.Transaction = connection.ConnectionTrans as SqlTransaction;

                    sqql = createSql(info, cmd);
                    cmd.CommandText = sqql;

	                // The SQL is written back only when the caller already put a _sqql field into
	                // the request, so callers opt in by declaring it.
	                if (info.containsField("_sqql"))
		                info.put("_sqql", sqql);

        			
                    // The SqlDbType comes from the factory by nickname, so @id is bound as a GUID.
                    // Size 0 leaves the size to the provider.
                    paramDataType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                    paramItem = cmd.Parameters.Add("@id", paramDataType, 0);
                    // Business objects and lists are sent as their Xml text. A missing value
                    // becomes DBNull, because ADO.NET treats a null Value as "not supplied" rather
                    // than as SQL NULL.
                    paramValue = info.get("id", "externalTrusted");
                    if (paramValue is IBizObj)
                        paramValue = ((IBizObj)paramValue).Xml;
                    else if (paramValue is IBizObjList)
                        paramValue = ((IBizObjList)paramValue).Xml;
                    paramItem.Value = ( paramValue == null ? DBNull.Value : paramValue); 
                    try {
                        // The using disposes the reader before the finally block disposes the
                        // command and releases the connection. The formatter must therefore finish
                        // all reading inside format.
                        using (IDataReader result = cmd.ExecuteReader())
                            return m_formatter.format(info, result);
                    } catch (Exception ex) {
                        // Only errors whose message starts with this text are retried. Worked case
                        // with retryCount 1: the first failure makes i 1 and the loop continues;
                        // the second failure makes i 2, which is greater than 1, so the call
                        // throws.
                        if (ex.Message.StartsWith("General network error")) {
                            // The item is released here and set to null, so the finally block does
                            // not release it a second time.
                            connection.release();
                            connection = null;
                            i++;
                            if (i > retryCount)
                                throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, ex);
                            // The continue passes through the finally block, so the command is
                            // disposed before the next pass
                            // fetches a fresh connection from App.appData.
                            continue;
                        }
                         
                        // Any other execution error ends the call at once with the SQL text
                        // appended to the message.
                        throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, ex);
                    }
                } catch (Exception ex) {
                    // This catch also receives the DataRequestExceptions thrown by the inner
                    // catch. Callers see those as the inner exception of this one.
                    throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
                } finally {
                    // The finally block runs on return, on throw and on continue alike, so each
                    // pass frees its own command and connection item.
                    if (cmd != null)
                        cmd.Dispose();
                    if (connection != null)
                        connection.release();
                }

	        }
	    }

        protected  void addParameter(SqlCommand cmd, String name, String dbName, String paramTypeStr, INameAddressSupport info) {
            SqlDbType paramDataType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
            IDbDataParameter paramItem = cmd.Parameters.Add("@" + dbName, paramDataType);
            Object paramValue = info.get(name, "externalTrusted");
            if (paramValue is IBizObj)
                paramValue = ((IBizObj)paramValue).Xml;
            else if (paramValue is IBizObjList)
                paramValue = ((IBizObjList)paramValue).Xml;
            paramItem.Value = ( paramValue == null ? DBNull.Value : paramValue); 
        }

        protected String createSql(INameAddressSupport info, SqlCommand cmd) {
        
            StringBuilder sql = new StringBuilder(512);
            IBizObj criteria = null;

            // criteria stays null when the request has no criteria field or when that field is not
            // an IBizObj.
            if (info.containsField("criteria")) 
                criteria = info.get("criteria") as IBizObj;

            // The LEFT OUTER joins keep the order row even when a payment term, user, contact or
            // status article is missing; the missing parts come back as NULL columns. Contacts is
            // joined twice: orderCon via so.contactId and userCon via the user's id. Aliases are
            // prefixed with the child node keys, so each formatter's fields line up with its node.
            sql.Append(@"
		SELECT
		so.id, so.createdDate, so.statusId, so.seqNumber, so.lastItemChangeDate, so.discountCode,
		pay.id AS paymentMethodid, pay.bizObjType AS paymentMethodbizObjTypeName,
		Users.id AS customerid, Users.userName AS customeruserName,	Users.companyId as customercompanyId,
		userCon.id AS contactid, userCon.lastName AS contactlastName, userCon.firstName AS contactfirstName,
		Articles.id AS statusid, Articles.baseTitle AS statusbaseTitle, Articles.uniqueTitle AS statusuniqueTitle, Articles.translatedTitles,
		orderCon.id AS orderContactid, orderCon.lastName as orderContactlastName,	orderCon.firstName as orderContactfirstName
		FROM
			eComSalesOrders AS so
			LEFT OUTER JOIN eComPaymentTerms AS pay ON so.paymentTermsId = pay.id
			LEFT OUTER JOIN Users ON so.userId = Users.id
			LEFT OUTER JOIN Contacts AS orderCon ON so.contactId = orderCon.id
			LEFT OUTER JOIN Articles ON so.statusId = Articles.id 
			LEFT OUTER JOIN Contacts As userCon ON Users.id = userCon.id
		WHERE 
			so.id= @id
	");
           // The text goes through the resource manager's resolve with the request wrapped as a
           // name lookup, the same resolve used for the connection name.
           return this.App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
        }
	
        /// <summary>
        /// Maps reader rows onto one eComSalesOrder object. The ID column is the node key, and the
        /// four child formatters are driven from populateBizObj on every row.
        /// </summary>
        public class eComSalesOrderFormatter : AdoNetFormatter
        {
            protected override NodeInfoDictionary ChildNodes
		    {
			    get{return m_childNodes;}
		    }

            /// <summary>
            /// Child formatters keyed by the sales order field each one fills. populateBizObj
            /// visits them in this dictionary's enumeration order.
            /// </summary>
            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

            /// <summary>
            /// Cached definition, set by format from the first created object or lazily by
            /// BizObjType, whichever runs first.
            /// </summary>
            protected IBizObjDefinition m_bizObjDefinition = null;


            /// <summary>
            /// Each key here is also the field name a child reads from this formatter's current
            /// object. The keys also match the column prefixes in the SQL, for example customer for
            /// customerid.
            /// </summary>
            public eComSalesOrderFormatter() {
                m_bizObjType = "{0}";

                m_childNodes["customer"] = new customerFormatter(this);
                m_childNodes["status"] = new statusFormatter(this);
                m_childNodes["orderContact"] = new orderContactFormatter(this);
                m_childNodes["paymentMethod"] = new paymentMethodFormatter(this);

	        }

            /// <summary>
            /// Reads rows until the reader is exhausted or the _maxRows limit is reached. It
            /// returns the root object when at least one row was read, otherwise null.
            /// </summary>
            public Object format(INameAddressSupport info, IDataReader reader)  {
                int max = -1;
                bool firstTime;
                int retVal;

                // _maxRows must be stored as an int, because a boxed value of another type fails
                // this cast. With no entry, max stays -1, which means no limit.
                if (info.containsField("_maxRows"))
                    max = (int)info.get("_maxRows");

                firstTime = false;
                retVal = 0;

                // The root never replaces m_currentBizObj after the first row. Every row with a
                // new key is therefore written into the one object created here.
                for(;reader.Read();) {
                    if (!firstTime) {
                        // Field mapping from the schema has to happen before populateBizObj.
                        // Otherwise m_dataReaderFields is empty and populateBizObj returns at once
                        // without filling anything.
                        mapFieldsFromDataReader(reader.GetSchemaTable());
                        m_currentBizObj = createBizObj(info, reader);
                 
                        if (m_bizObjDefinition == null)
                            m_bizObjDefinition = m_currentBizObj.type;
                        
                        firstTime = true;
					}

                    // The populateBizObj overrides in this file always return true, so only the
                    // row count or the end of the reader stops the loop.
                    if(!populateBizObj(reader, false, info))
                        break;

			        // The limit applies only when max is positive. With max 1 the loop stops after
			        // the first row, while max 0 or -1 never stops it.
			        if (++retVal >= max && max > 0)
				        break;
                }

                if (retVal >0 )
                    return m_currentBizObj;

                return null;
            }

            protected override Boolean RequiresParentName
		    {
			    get {return false;}
		    }

            /// <summary>
            /// Fills the root from the current row when its key changes, then lets every child do
            /// the same, passing along whether this node's key changed.
            /// </summary>
            public override Boolean populateBizObj(IDataReader reader, Boolean parentKeyChanged, INameAddressSupport info) {

                // If no columns were mapped, there is nothing to read and the row is accepted
                // unchanged.
                if (m_dataReaderFields.Count == 0) return true;

                IComparable newKeyVal = makeNodeKey(reader);

			    Boolean keyChanged = false;
			    // The first row, or any row after a parent change, always counts as a change. A
			    // row whose ID is NULL never counts as one on its own, because newKeyVal is null.
			    if ((LastNodeKey == null) || (parentKeyChanged))
				    keyChanged = true;
			    else if (newKeyVal != null && newKeyVal.CompareTo(LastNodeKey) != 0)
				    keyChanged = true;

			    // Fields are copied only when the key differs. Repeated rows for the same order
			    // leave the root's values as first read.
			    if (keyChanged) {
                    LastNodeKey = newKeyVal;
                    processFields(reader);
			    }

                // Children get keyChanged as their parentKeyChanged. A new order row therefore
                // forces every child to take its object from the refreshed root and reload.
                if (m_currentBizObj != null) {
                    foreach (AdoNetFormatter format in ChildNodes.Values)
				        format.populateBizObj(reader, keyChanged, info);
                }
			
                // Clearing dirty flags and isNew after loading makes the object look unmodified
                // and already stored, instead of changed by the load itself.
                if (keyChanged && (m_currentBizObj != null)) {
				    m_currentBizObj.clearDirtyFlags();
				    m_currentBizObj.isNew = false;
			    }

			    return true;
	        }

            /// <summary>
            /// Reads the ID column and converts it through the field factory to the ID field's
            /// type, so it compares correctly with LastNodeKey. A DBNull value becomes a null key.
            /// </summary>
            protected IComparable makeNodeKey(IDataReader reader) {
                Object val = reader.GetValue(getField("ID").ReaderIndex);
			    val = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
			    return (val is System.DBNull ? null : (IComparable)val);
	        }


            protected override String UpperName
		    {
			    get {return "ECOMSALESORDER";}
		    }

            /// <summary>
            /// Looks the definition up once by name and reuses it afterwards.
            /// </summary>
            protected override IBizObjDefinition BizObjType
		    {
			    get {
				    if(m_bizObjDefinition == null)
					    m_bizObjDefinition = App.bizObjMgr.getDefinition("eComSalesOrder");
				    return m_bizObjDefinition;
			    }
		    }

            protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
	        }

            /// <summary>
            /// Creates a new, empty eComSalesOrder for format to fill; the reader is not consulted.
            /// </summary>
            protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
                IBizObj retVal = null;
                retVal = App.bizObjMgr.create("eComSalesOrder");
                return retVal;
            }

		
            /// <summary>
            /// Fills the sales order's customer object from the customer-prefixed columns. It does
            /// not create that object: it takes it from the parent's current object each time its
            /// key changes.
            /// </summary>
            public class customerFormatter : AdoNetFormatter
            {
			
                /// <summary>
                /// Used to reach the sales order's current object. It is null only if null was
                /// passed to the constructor, and then m_currentBizObj is never set by
                /// populateBizObj.
                /// </summary>
                private eComSalesOrderFormatter m_parent;

			    protected override NodeInfoDictionary ChildNodes
			    {
				    get{return m_childNodes;}
			    }

				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

                protected IBizObjDefinition m_bizObjDefinition = null;


				/// <summary>
				/// The nested contact formatter reads its object from this formatter's current
				/// customer, so it depends on this formatter setting m_currentBizObj first.
				/// </summary>
				public customerFormatter(eComSalesOrderFormatter parent) {
                    m_bizObjType = "{0}";

                    m_childNodes["contact"] = new contactFormatter(this);

                    m_parent = parent;
                }

				/// <summary>
				/// Same row loop as the root formatter's format, but it creates a User object and
				/// returns it.
				/// </summary>
				public Object format(INameAddressSupport info, IDataReader reader)  {
                    int max = -1;
                    bool firstTime;
                    int retVal;

                    if (info.containsField("_maxRows"))
                        max = (int)info.get("_maxRows");

                    firstTime = false;
                    retVal = 0;

                    for(;reader.Read();) {
                        if (!firstTime) {
                            mapFieldsFromDataReader(reader.GetSchemaTable());
                            m_currentBizObj = createBizObj(info, reader);
                     
                            if (m_bizObjDefinition == null)
                                m_bizObjDefinition = m_currentBizObj.type;

                            firstTime = true;
                        }

                        if(!populateBizObj(reader, false, info))
                            break;

                        if (++retVal >= max && max > 0)
                            break;
                    }

                    if (retVal >0 )
                        return m_currentBizObj;

                    return null;
				}
		
				protected override Boolean RequiresParentName
				{
					get {return true;}
				}

				/// <summary>
				/// Same key logic as the root. The difference is that a changed key first switches
				/// m_currentBizObj to the sales order's customer field.
				/// </summary>
				public override Boolean populateBizObj(IDataReader reader, Boolean parentKeyChanged, INameAddressSupport info) {

					if (m_dataReaderFields.Count == 0) return true;

					IComparable newKeyVal = makeNodeKey(reader);

					Boolean keyChanged = false;
					if ((LastNodeKey == null) || (parentKeyChanged))
						keyChanged = true;
					else if (newKeyVal != null && newKeyVal.CompareTo(LastNodeKey) != 0)
						keyChanged = true;

					if (keyChanged) {
                        // This has to run before processFields. Otherwise the row would be written
                        // into the customer object taken on an earlier change. If the field is not
                        // an IBizObj, the as cast gives null.
                        if (m_parent != null)
                            m_currentBizObj = m_parent.CurrentBizObj.get("customer") as IBizObj;
						LastNodeKey = newKeyVal;
						processFields(reader);
					}
			
                    if (m_currentBizObj != null) {
                        // Runs after m_currentBizObj is switched, so the contact formatter reads
                        // contact from the customer just taken.
                        foreach (AdoNetFormatter format in ChildNodes.Values)
                            format.populateBizObj(reader, keyChanged, info);
				    }

					if (keyChanged && (m_currentBizObj != null)) {
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}

					return true;
				}

				/// <summary>
				/// Same conversion as the root's key. It reads whatever column getField("ID") maps
				/// for this node.
				/// </summary>
				protected IComparable makeNodeKey(IDataReader reader) {
                    Object val = reader.GetValue(getField("ID").ReaderIndex);
                    val = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
                    return (val is System.DBNull ? null : (IComparable)val);
				}


				protected override String UpperName
				{
					get {return "CUSTOMER";}
				}

				/// <summary>
				/// Resolves the User definition once and caches it.
				/// </summary>
				protected override IBizObjDefinition BizObjType
				{
					get {
						if(m_bizObjDefinition == null)
							m_bizObjDefinition = App.bizObjMgr.getDefinition("User");
						return m_bizObjDefinition;
					}
				}

				protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
				}

				/// <summary>
				/// Only this formatter's own format uses this; populateBizObj takes the customer
				/// object from the parent instead.
				/// </summary>
				protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
					IBizObj retVal = null;
					retVal = App.bizObjMgr.create("User");
					return retVal;
				}

                /// <summary>
                /// Fills the customer's contact object from the contact-prefixed columns, which
                /// come from the Contacts row joined on the user's id.
                /// </summary>
                public class contactFormatter : AdoNetFormatter
                {

                    private customerFormatter m_parent;

                    protected override NodeInfoDictionary ChildNodes
                    {
                        get { return m_childNodes; }
                    }

                    protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

                    protected IBizObjDefinition m_bizObjDefinition = null;


                    /// <summary>
                    /// This node has no children; m_parent is the customer formatter whose current
                    /// object holds the contact field.
                    /// </summary>
                    public contactFormatter(customerFormatter parent) {
                        m_bizObjType = "{0}";


                        m_parent = parent;
                    }

                    public Object format(INameAddressSupport info, IDataReader reader) {
                        int max = -1;
                        bool firstTime;
                        int retVal;

                        if (info.containsField("_maxRows"))
                            max = (int)info.get("_maxRows");

                        firstTime = false;
                        retVal = 0;

                        for (; reader.Read(); ) {
                            if (!firstTime) {
                                mapFieldsFromDataReader(reader.GetSchemaTable());
                                m_currentBizObj = createBizObj(info, reader);

                                if (m_bizObjDefinition == null)
                                    m_bizObjDefinition = m_currentBizObj.type;

                                firstTime = true;
                            }

                            if (!populateBizObj(reader, false, info))
                                break;

                            if (++retVal >= max && max > 0)
                                break;
                        }

                        if (retVal > 0)
                            return m_currentBizObj;

                        return null;
                    }

                    protected override Boolean RequiresParentName {
                        get { return true; }
                    }

                    /// <summary>
                    /// Driven by customerFormatter with its keyChanged flag. A new customer
                    /// therefore always makes this node take and reload the matching contact
                    /// object.
                    /// </summary>
                    public override Boolean populateBizObj(IDataReader reader, Boolean parentKeyChanged, INameAddressSupport info) {

                        if (m_dataReaderFields.Count == 0) return true;

                        IComparable newKeyVal = makeNodeKey(reader);

                        Boolean keyChanged = false;
                        if ((LastNodeKey == null) || (parentKeyChanged))
                            keyChanged = true;
                        else if (newKeyVal != null && newKeyVal.CompareTo(LastNodeKey) != 0)
                            keyChanged = true;

                        if (keyChanged) {
                            // The contact object comes from the customer's contact field. It is
                            // null when the customer is null or the field is not an IBizObj.
                            if (m_parent != null)
                                m_currentBizObj = m_parent.CurrentBizObj.get("contact") as IBizObj;
                            LastNodeKey = newKeyVal;
                            processFields(reader);
                        }

                        if (m_currentBizObj != null) {
                            foreach (AdoNetFormatter format in ChildNodes.Values)
                                format.populateBizObj(reader, keyChanged, info);
                        }

                        if (keyChanged && (m_currentBizObj != null)) {
                            m_currentBizObj.clearDirtyFlags();
                            m_currentBizObj.isNew = false;
                        }

                        return true;
                    }

                    protected IComparable makeNodeKey(IDataReader reader) {
                        Object val = reader.GetValue(getField("ID").ReaderIndex);
                        val = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
                        return (val is System.DBNull ? null : (IComparable)val);
                    }


                    protected override String UpperName {
                        get { return "CONTACT"; }
                    }

                    protected override IBizObjDefinition BizObjType {
                        get {
                            if (m_bizObjDefinition == null)
                                m_bizObjDefinition = App.bizObjMgr.getDefinition("Contact");
                            return m_bizObjDefinition;
                        }
                    }

                    protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
                    }

                    protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
                        IBizObj retVal = null;
                        retVal = App.bizObjMgr.create("Contact");
                        return retVal;
                    }
                }
            }
            /// <summary>
            /// Fills the sales order's status field from the Articles row joined on so.statusId,
            /// using the Article definition.
            /// </summary>
            public class statusFormatter : AdoNetFormatter
            {
			
                private eComSalesOrderFormatter m_parent;

			    protected override NodeInfoDictionary ChildNodes
			    {
				    get{return m_childNodes;}
			    }

				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

                protected IBizObjDefinition m_bizObjDefinition = null;


				/// <summary>
				/// This node has no children; the parent reference gives access to the sales order
				/// that owns the status field.
				/// </summary>
				public statusFormatter(eComSalesOrderFormatter parent) {
                    m_bizObjType = "{0}";


				    m_parent = parent;
                }

				public Object format(INameAddressSupport info, IDataReader reader)  {
                    int max = -1;
                    bool firstTime;
                    int retVal;

                    if (info.containsField("_maxRows"))
                        max = (int)info.get("_maxRows");

                    firstTime = false;
                    retVal = 0;

                    for(;reader.Read();) {
                        if (!firstTime) {
                            mapFieldsFromDataReader(reader.GetSchemaTable());
                            m_currentBizObj = createBizObj(info, reader);
                     
                            if (m_bizObjDefinition == null)
                                m_bizObjDefinition = m_currentBizObj.type;
                        
                            firstTime = true;
                        }

                        if(!populateBizObj(reader, false, info))
                            break;

                        if (++retVal >= max && max > 0)
                            break;
                    }

                    if (retVal >0 )
                        return m_currentBizObj;

                    return null;
				}
		
				protected override Boolean RequiresParentName
				{
					get {return true;}
				}

				/// <summary>
				/// Same key logic as the other children. A changed key, or a new sales order row,
				/// takes the status object from the parent and copies the status columns into it.
				/// </summary>
				public override Boolean populateBizObj(IDataReader reader, Boolean parentKeyChanged, INameAddressSupport info) {

					if (m_dataReaderFields.Count == 0) return true;

					IComparable newKeyVal = makeNodeKey(reader);

					Boolean keyChanged = false;
					if ((LastNodeKey == null) || (parentKeyChanged))
						keyChanged = true;
					else if (newKeyVal != null && newKeyVal.CompareTo(LastNodeKey) != 0)
						keyChanged = true;

					if (keyChanged) {
                        // Switching to the parent's status object before processFields makes the
                        // row land on the status object attached to the order.
                        if (m_parent != null)
                            m_currentBizObj = m_parent.CurrentBizObj.get("status") as IBizObj;
						LastNodeKey = newKeyVal;
						processFields(reader);
					}
			
                    if (m_currentBizObj != null) {
                        foreach (AdoNetFormatter format in ChildNodes.Values)
                            format.populateBizObj(reader, keyChanged, info);
				    }

					if (keyChanged && (m_currentBizObj != null)) {
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}

					return true;
				}

				/// <summary>
				/// With LEFT OUTER JOIN the status ID can be NULL. That yields a null key, so only
				/// the first row or a parent change triggers processFields.
				/// </summary>
				protected IComparable makeNodeKey(IDataReader reader) {
                    Object val = reader.GetValue(getField("ID").ReaderIndex);
                    val = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
                    return (val is System.DBNull ? null : (IComparable)val);
				}


				protected override String UpperName
				{
					get {return "STATUS";}
				}

				protected override IBizObjDefinition BizObjType
				{
					get {
						if(m_bizObjDefinition == null)
							m_bizObjDefinition = App.bizObjMgr.getDefinition("Article");
						return m_bizObjDefinition;
					}
				}

				protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
				}

				protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
					IBizObj retVal = null;
					retVal = App.bizObjMgr.create("Article");
					return retVal;
				}
            }
            /// <summary>
            /// Fills the sales order's orderContact field from the Contacts row joined on
            /// so.contactId. This Contacts row is separate from the customer's contact.
            /// </summary>
            public class orderContactFormatter : AdoNetFormatter
            {
			
                private eComSalesOrderFormatter m_parent;

			    protected override NodeInfoDictionary ChildNodes
			    {
				    get{return m_childNodes;}
			    }

				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

                protected IBizObjDefinition m_bizObjDefinition = null;


				/// <summary>
				/// This node has no children; m_parent gives access to the order's orderContact
				/// field.
				/// </summary>
				public orderContactFormatter(eComSalesOrderFormatter parent) {
                    m_bizObjType = "{0}";


				    m_parent = parent;
                }

				public Object format(INameAddressSupport info, IDataReader reader)  {
                    int max = -1;
                    bool firstTime;
                    int retVal;

                    if (info.containsField("_maxRows"))
                        max = (int)info.get("_maxRows");

                    firstTime = false;
                    retVal = 0;

                    for(;reader.Read();) {
                        if (!firstTime) {
                            mapFieldsFromDataReader(reader.GetSchemaTable());
                            m_currentBizObj = createBizObj(info, reader);
                     
                            if (m_bizObjDefinition == null)
                                m_bizObjDefinition = m_currentBizObj.type;
                        
                            firstTime = true;
                        }

                        if(!populateBizObj(reader, false, info))
                            break;

                        if (++retVal >= max && max > 0)
                            break;
                    }

                    if (retVal >0 )
                        return m_currentBizObj;

                    return null;
				}
		
				protected override Boolean RequiresParentName
				{
					get {return true;}
				}

				/// <summary>
				/// A changed key takes the parent's orderContact object and fills it, then marks it
				/// clean and not new.
				/// </summary>
				public override Boolean populateBizObj(IDataReader reader, Boolean parentKeyChanged, INameAddressSupport info) {

					if (m_dataReaderFields.Count == 0) return true;

					IComparable newKeyVal = makeNodeKey(reader);

					Boolean keyChanged = false;
					if ((LastNodeKey == null) || (parentKeyChanged))
						keyChanged = true;
					else if (newKeyVal != null && newKeyVal.CompareTo(LastNodeKey) != 0)
						keyChanged = true;

					if (keyChanged) {
                        // The as cast leaves m_currentBizObj null when the order has no
                        // orderContact object, and then the dirty-flag reset is skipped.
                        if (m_parent != null)
                            m_currentBizObj = m_parent.CurrentBizObj.get("orderContact") as IBizObj;
						LastNodeKey = newKeyVal;
						processFields(reader);
					}
			
                    if (m_currentBizObj != null) {
                        foreach (AdoNetFormatter format in ChildNodes.Values)
                            format.populateBizObj(reader, keyChanged, info);
				    }

					if (keyChanged && (m_currentBizObj != null)) {
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}

					return true;
				}

				/// <summary>
				/// Converts the order contact's ID with the field factory. A NULL from the outer
				/// join becomes a null key.
				/// </summary>
				protected IComparable makeNodeKey(IDataReader reader) {
                    Object val = reader.GetValue(getField("ID").ReaderIndex);
                    val = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
                    return (val is System.DBNull ? null : (IComparable)val);
				}


				protected override String UpperName
				{
					get {return "ORDERCONTACT";}
				}

				protected override IBizObjDefinition BizObjType
				{
					get {
						if(m_bizObjDefinition == null)
							m_bizObjDefinition = App.bizObjMgr.getDefinition("Contact");
						return m_bizObjDefinition;
					}
				}

				protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
				}

				protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
					IBizObj retVal = null;
					retVal = App.bizObjMgr.create("Contact");
					return retVal;
				}
            }
            /// <summary>
            /// Fills the sales order's paymentMethod field from the eComPaymentTerms row joined on
            /// so.paymentTermsId.
            /// </summary>
            public class paymentMethodFormatter : AdoNetFormatter
            {
			
                private eComSalesOrderFormatter m_parent;

			    protected override NodeInfoDictionary ChildNodes
			    {
				    get{return m_childNodes;}
			    }

				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

                protected IBizObjDefinition m_bizObjDefinition = null;


				/// <summary>
				/// This node has no children; m_parent gives access to the order's paymentMethod
				/// field.
				/// </summary>
				public paymentMethodFormatter(eComSalesOrderFormatter parent) {
                    m_bizObjType = "{0}";


				    m_parent = parent;
                }

				public Object format(INameAddressSupport info, IDataReader reader)  {
                    int max = -1;
                    bool firstTime;
                    int retVal;

                    if (info.containsField("_maxRows"))
                        max = (int)info.get("_maxRows");

                    firstTime = false;
                    retVal = 0;

                    for(;reader.Read();) {
                        if (!firstTime) {
                            mapFieldsFromDataReader(reader.GetSchemaTable());
                            m_currentBizObj = createBizObj(info, reader);
                     
                            if (m_bizObjDefinition == null)
                                m_bizObjDefinition = m_currentBizObj.type;
                        
                            firstTime = true;
                        }

                        if(!populateBizObj(reader, false, info))
                            break;

                        if (++retVal >= max && max > 0)
                            break;
                    }

                    if (retVal >0 )
                        return m_currentBizObj;

                    return null;
				}
		
				protected override Boolean RequiresParentName
				{
					get {return true;}
				}

				/// <summary>
				/// Same key logic as the other children. The object filled on a changed key is the
				/// parent's paymentMethod field, not one made by createBizObj.
				/// </summary>
				public override Boolean populateBizObj(IDataReader reader, Boolean parentKeyChanged, INameAddressSupport info) {

					if (m_dataReaderFields.Count == 0) return true;

					IComparable newKeyVal = makeNodeKey(reader);

					Boolean keyChanged = false;
					if ((LastNodeKey == null) || (parentKeyChanged))
						keyChanged = true;
					else if (newKeyVal != null && newKeyVal.CompareTo(LastNodeKey) != 0)
						keyChanged = true;

					if (keyChanged) {
                        // The as cast gives null when paymentMethod is not an IBizObj, and then
                        // the flag reset below does not run.
                        if (m_parent != null)
                            m_currentBizObj = m_parent.CurrentBizObj.get("paymentMethod") as IBizObj;
						LastNodeKey = newKeyVal;
						processFields(reader);
					}
			
                    if (m_currentBizObj != null) {
                        foreach (AdoNetFormatter format in ChildNodes.Values)
                            format.populateBizObj(reader, keyChanged, info);
				    }

					if (keyChanged && (m_currentBizObj != null)) {
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}

					return true;
				}

				protected IComparable makeNodeKey(IDataReader reader) {
                    Object val = reader.GetValue(getField("ID").ReaderIndex);
                    val = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
                    return (val is System.DBNull ? null : (IComparable)val);
				}


				protected override String UpperName
				{
					get {return "PAYMENTMETHOD";}
				}

				/// <summary>
				/// The definition cached here is always eComPaymentTerm. When format runs first, it
				/// keeps the type of the object created from the row instead.
				/// </summary>
				protected override IBizObjDefinition BizObjType
				{
					get {
						if(m_bizObjDefinition == null)
							m_bizObjDefinition = App.bizObjMgr.getDefinition("eComPaymentTerm");
						return m_bizObjDefinition;
					}
				}

				protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
				}

				/// <summary>
				/// Unlike the other formatters, the type to create is read from the row. The
				/// paymentMethodbizObjTypeName column, pay.bizObjType in the query, names the
				/// business object type, so each payment term can load as its own type.
				/// </summary>
				protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
					IBizObj retVal = null;
					retVal = App.bizObjMgr.create(reader.GetString(getField("paymentMethodbizObjTypeName").ReaderIndex));
					return retVal;
				}
            }

        }
	}
}
