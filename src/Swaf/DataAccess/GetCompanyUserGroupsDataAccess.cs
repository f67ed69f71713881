/*
 * Loads a company's user groups, each with its privilege entries, as a list of UserGroup business
 * objects. execute gets a connection item from application data, builds a SqlCommand inside that
 * connection's transaction, binds @companyId and runs a query that joins groups to privilege rows,
 * sorted by group id. It then passes the reader to UserGroupFormatter. That formatter starts a new
 * UserGroup each time the row's group id changes. Its nested appPrivilegesFormatter adds
 * AppFunction objects to the current group's appPrivileges list. On a "General network error" the
 * whole setup is repeated with a fresh connection item, up to the item's retryCount.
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
	public class GetCompanyUserGroupsDataAccess : AdoNetDataAccess
	{

        public GetCompanyUserGroupsDataAccess()
		{
		}

        /// <summary>
        /// Returns the UserGroupFormatter field declared below, seen as its base formatter type.
        /// </summary>
        override protected AdoNetFormatter Formatter
        {
            get
            {
                return (AdoNetFormatter)this.m_formatter;
            }
        }

		/// <summary>
		/// Returns whatever the formatter builds; sqql receives the resolved SQL text and cmdx the
		/// command. The loop goes round again only after a network error that still has retries
		/// left; every other path returns or throws.
		/// </summary>
		public override Object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{ 
            IConnectionItem cnnItem = null;
			int maxRetries = 0;
			int retryCount = 0;

			sqql = "";
			SqlCommand cmd = null;
			
			while (true) 
			{
                try 
				{
                        // The connection name is resolved through the resource manager. The second
                        // argument is the caller's _transaction field when present, otherwise info
                        // itself.
                        cnnItem = (IConnectionItem) ((INameAddressSupport) base.App.appData).get(App.resMgr.resolve(@"DB.$UserManagementDBConnection$"), info.containsField ("_transaction") ? info.@get ("_transaction"): info);
						if (cnnItem == null)
							throw new DataRequestException(string.Format(@"Unable to retrieve IConnectionItem DB.$UserManagementDBConnection$."),null);

						// Attempts allowed are retryCount + 1: with retryCount 2, failures raise
						// the counter to 1 and 2 and retry, and the third failure (3 > 2) throws.
						maxRetries = cnnItem.retryCount;

                   // The cast requires the connection item to hold a SQL Server connection.
                   cmd = (SqlCommand) cnnItem.Connection.CreateCommand();

                    cmdx = cmd;

					cmd.CommandTimeout = 10;
					// SqlClient rejects commands on a connection with a pending local transaction
					// unless the command carries that transaction.
					cmd.Transaction = (SqlTransaction) cnnItem.ConnectionTrans;

					// The SQL text is built before any parameter is added, so the @companyId
					// placeholder it contains must match the parameter name below.
					sqql = createSql(info, cmd);
					
					cmd.CommandText = sqql;
					// _sqql is written back only when the caller has already placed such a field
					// in info.
					if (info.containsField(@"_sqql"))
				   		info.put(@"_sqql", sqql);

                    // NOTE was System.Data.SqlDbType because DbType cann't identify TimeSpan for setting the right DataReader property
                    SqlDbType dbType = (SqlDbType) base.App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                    // The name must match the @companyId placeholder in the query text.
                    IDbDataParameter param = cmd.Parameters.Add(@"@" + @"companyId", dbType, 0);
                    
                    object valueobj = info.@get("companyId", "externalTrusted");

                   // Business objects and lists are bound as their Xml text.
                   if (valueobj is IBizObj)
                    valueobj = ((IBizObj)valueobj).Xml;
                    else if (valueobj is IBizObjList)
                        valueobj = ((IBizObjList)valueobj).Xml;
                    
                    // A missing value is sent as SQL NULL, so the WHERE clause then matches no
                    // rows.
                    param.Value = valueobj == null ? DBNull.Value : valueobj;

                    try
                    {
                        // The formatter reads the whole result set before the using block disposes
                        // the reader.
                        using (IDataReader reader = cmd.ExecuteReader ())
                            return m_formatter.format (info, reader);
                    }
                    catch (Exception e)
                    {
                        // Network failures are recognised only by this message prefix. The item is
                        // released and nulled here so the finally block does not release it a
                        // second time.
                        if (e.Message.StartsWith ("General network error"))
                        {
                            cnnItem.release();
                            cnnItem = null;
                            retryCount ++;
                            if (retryCount > maxRetries)
                                throw new DataRequestException (
                                    this.GetType ().Name,
                                    "General network error executing data command" + sqql,
                                    e);

                            // otherwise loop and try again
                        }
                        else
                            throw new DataRequestException (
                                this.GetType ().Name, 
                                "Error executing data command" + sqql,
                                e);
                    }
				}
                catch (Exception e) 
				{
					// This also catches the DataRequestExceptions thrown by the inner catch, so
					// every failure reaches the caller wrapped in a second DataRequestException.
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
				}
				finally 
				{
					// Runs on every pass, including one that is about to retry, so each attempt
					// gets its own command and connection item.
					if (cmd != null)
						cmd.Dispose();
					if (cnnItem != null)
						cnnItem.release();
				}
			} // while (true)
		}
		
		/// <summary>
		/// Binds one parameter. name is the key looked up in info, dbName becomes the @-prefixed
		/// parameter name, and paramTypeStr is the nickname turned into a SqlDbType. Values are
		/// converted the same way execute converts companyId.
		/// </summary>
		protected void addParameter (SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info) 
		{

            SqlDbType sqlType = (SqlDbType) base.App.factories[@"System.Data.SqlDbType"].createFromNickName(paramTypeStr);
            IDbDataParameter param = cmd.Parameters.Add(@"@" + dbName, sqlType);

            object valueobj = info.@get(name, "externalTrusted");

            if (valueobj is IBizObj)
                valueobj = ((IBizObj) valueobj).Xml;
            else if (valueobj is IBizObjList)
                valueobj = ((IBizObjList) valueobj).Xml;

            param.Value = valueobj == null ? DBNull.Value : valueobj;
            
		}

		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
            StringBuilder sql = new StringBuilder(512);
            IBizObj criteriaObj = null;
            
            if (info.containsField(@"criteria"))
                criteriaObj = info.@get(@"criteria") as IBizObj;

sql.Append(@"
		SELECT g.id, g.name, g.description, g.dateCreated, g.dateUpdated, g.lastUpdateBy, g.createdBy, g.autoNotify, g.systemType,
		g.companyId, p.id AS appPrivilegesid, p.privilegeLevel as appPrivilegesprivilege
		FROM   UserGroup AS g LEFT JOIN PrivilegeLevel AS p ON g.id = p.userGroupId
		WHERE g.companyId = @companyId
		ORDER BY g.id
	");
            
            // The resource manager resolves the text against info's fields before it becomes the
            // command text.
            return base.App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}

		/// <summary>
		/// One formatter per data-access object. It keeps state such as the list being built and
		/// the last node key between the rows of a format call.
		/// </summary>
		protected GetCompanyUserGroupsDataAccess.UserGroupFormatter m_formatter = new GetCompanyUserGroupsDataAccess.UserGroupFormatter();

		 public class UserGroupFormatter : AdoNetFormatter
		{
			
			 public UserGroupFormatter()
			{
				m_bizObjType = @"{0}";
				
				// Registers the child formatter that populateBizObj calls on every row.
				m_childNodes["appPrivileges"] = new appPrivilegesFormatter(this);
			}

			private IBizObjList m_list;
						
			/// <summary>
			/// Builds a fresh UserGroup list on each call. maxRows -1 means no limit. The limit
			/// counts rows, not groups: with _maxRows 5 and two groups of three privileges each,
			/// reading stops after five rows, so the second group keeps only two privileges.
			/// </summary>
			public object format(INameAddressSupport info, IDataReader reader)
            {
                int maxRows = -1;
                
                if (info.containsField(@"_maxRows"))
                    maxRows = (int) info.@get("_maxRows");

                bool fieldsMapped = false;
				m_list = base.App.bizObjMgr.createList (@"UserGroup");
                
                // When no definition is set yet, the list's object type is used.
                if (m_bizObjDefinition == null)
                    m_bizObjDefinition = m_list.objectType;

                int rowCount = 0;

				while (reader.Read())
				{
					if (!fieldsMapped)
					{
						// Columns are mapped from the schema of the first row only.
						mapFieldsFromDataReader (reader.GetSchemaTable());
						fieldsMapped = true;
                    }

					if (!populateBizObj (reader, false, info))
						break;                   
                    rowCount ++;
                    if (maxRows > 0 && rowCount >= maxRows)
                        break;
				}
                return m_list;
			}

			protected override bool RequiresParentName
			{
				get 
				{
					return false;
				}
            }

			/// <summary>
			/// Handles one row. A new group starts on the first row, when the parent key has
			/// changed, or when the ID differs from the previous row's. Otherwise the row only
			/// feeds the child formatter. The method always returns true.
			/// </summary>
			override public bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				if (m_dataReaderFields.Count == 0)
					return true;
				
				IComparable nodeKey = makeNodeKey (reader);
				bool newNode = base.LastNodeKey == null || parentKeyChanged || (nodeKey != null && nodeKey.CompareTo(base.LastNodeKey) != 0);
				
				if (newNode)
				{
                    if (nodeKey != null)
                    {
                        base.LastNodeKey = nodeKey;
                        
                        m_currentBizObj = createBizObj (info, reader);
                        processFields(reader);
                    }
				}

				// Children run on every row and receive newNode, so a new group counts as a parent
				// key change for them.
				if (m_currentBizObj != null)
				{
					foreach(AdoNetFormatter childFormatter in this.ChildNodes.Values)
					{
						childFormatter.populateBizObj(reader, newNode, info);
					}
				}

                // Each group is added once, on its first row.
                if (newNode && m_currentBizObj != null)
				    m_list.Add (m_currentBizObj);
                
                if (newNode && m_currentBizObj != null)
                {
                    // Dirty flags are cleared and isNew is set to false so that loaded groups do
                    // not appear modified or new.
                    m_currentBizObj.clearDirtyFlags ();
                    m_currentBizObj.isNew = false;
                }

				return true;
			}

			/// <summary>
			/// Reads the mapped ID column, converts it through the field's factory type, and turns
			/// DBNull into null.
			/// </summary>
			protected IComparable makeNodeKey (IDataReader reader)
			{
				object val = reader.GetValue (getField(@"ID").ReaderIndex);
				val = BaseBizObj.BizObjFieldFactory.createFromNickName (getField("ID").FieldType.FactoryType, val);
				return val is DBNull ? null : (IComparable)val;
			}

			protected override NodeInfoDictionary ChildNodes
			{
				get
				{
					return m_childNodes;
				}
            }
            
            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
            protected IBizObjDefinition m_bizObjDefinition = null;

            protected override string UpperName
            {
                get
                {
                    return @"USERGROUP";
                }
            }


            /// <summary>
            /// Loads the UserGroup definition on first use and caches it.
            /// </summary>
            protected override IBizObjDefinition BizObjType
            {
                get
                {
                    if (m_bizObjDefinition == null)
                        m_bizObjDefinition = App.bizObjMgr.getDefinition(@"UserGroup");
                    
                    return m_bizObjDefinition;
                }
            }

            protected void customProcessBizObj (IBizObj obj, IDataReader reader)
            {
            }
            
            /// <summary>
            /// Creates an empty UserGroup; processFields then fills it from the row.
            /// </summary>
            protected IBizObj createBizObj (INameAddressSupport info, IDataReader reader)
            {
                IBizObj obj = null;
                
                obj = App.bizObjMgr.create(@"UserGroup");
                
                return obj;
            }

            /// <summary>
            /// Builds the privilege entries for the group that the parent formatter is currently
            /// filling; m_parent is how it reaches that group.
            /// </summary>
            public class appPrivilegesFormatter : AdoNetFormatter
            {
                private GetCompanyUserGroupsDataAccess.UserGroupFormatter m_parent;
                
                public appPrivilegesFormatter(GetCompanyUserGroupsDataAccess.UserGroupFormatter parent)
                {
                    m_bizObjType = @"{0}";
                    
                    m_parent = parent;
                }
                
                private IBizObjList m_list;
                /// <summary>
                /// The same row loop as the parent's. m_list is set only when populateBizObj starts
                /// a node, so it stays unset if no row does.
                /// </summary>
                public object format(INameAddressSupport info, IDataReader reader)
                {
                    int maxRows = -1;
                    
                    if (info.containsField(@"_maxRows"))
                        maxRows = (int) info.@get("_maxRows");

                    bool fieldsMapped = false;

                    int rowCount = 0;

                    while (reader.Read())
                    {
                        if (!fieldsMapped)
                        {
                            mapFieldsFromDataReader (reader.GetSchemaTable());
                            fieldsMapped = true;
                        }

                        if (!populateBizObj (reader, false, info))
                            break;                   
                        rowCount ++;
                        if (maxRows > 0 && rowCount >= maxRows)
                            break;
                    }
                    return m_list;
                }

                protected override bool RequiresParentName
                {
                    get 
                    {
                        return true;
                    }
                }

                override public bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
                {
                    if (m_dataReaderFields.Count == 0)
                        return true;
                    
                    IComparable nodeKey = makeNodeKey (reader);
                    // Unlike the parent, a null key never starts a node. The all-null columns that
                    // the LEFT JOIN produces for a group without privileges therefore add nothing.
                    // A parent key change forces a new node even when the ID repeats the previous
                    // row's.
                    bool newNode = nodeKey != null && (base.LastNodeKey == null || parentKeyChanged || nodeKey.CompareTo(base.LastNodeKey) != 0);
                    
                    if (newNode)
                    {
                        if (nodeKey != null)
                        {
                            base.LastNodeKey = nodeKey;
                            
                            // Entries go into the current group's own appPrivileges list, which is
                            // fetched again for each new node.
                            m_list = m_parent.CurrentBizObj.@get(@"appPrivileges") as IBizObjList;
                            m_currentBizObj = createBizObj (info, reader);
                            processFields(reader);
                        }
                    }

                    // On rows that are not new, m_currentBizObj is still the entry created on an
                    // earlier row.
                    if (m_currentBizObj != null)
                    {
                        foreach(AdoNetFormatter childFormatter in this.ChildNodes.Values)
                        {
                            childFormatter.populateBizObj(reader, newNode, info);
                        }
                    }

                    // Sets depth 2 on each entry when it is created.
                    if (newNode)
                        ((INameAddressSupport)  base.CurrentBizObj).put (@"depth", 2);
                    
                    if (newNode && m_currentBizObj != null)
                        m_list.Add (m_currentBizObj);
                    
                    if (newNode && m_currentBizObj != null)
                    {
                        m_currentBizObj.clearDirtyFlags ();
                        m_currentBizObj.isNew = false;
                    }

                    return true;
                }

                protected IComparable makeNodeKey (IDataReader reader)
                {
                    object val = reader.GetValue (getField(@"ID").ReaderIndex);
                    val = BaseBizObj.BizObjFieldFactory.createFromNickName (getField("ID").FieldType.FactoryType, val);
                    return val is DBNull ? null : (IComparable)val;
                }

                protected override NodeInfoDictionary ChildNodes
                {
                    get
                    {
                        return m_childNodes;
                    }
                }
                
                protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
                protected IBizObjDefinition m_bizObjDefinition = null;

                protected override string UpperName
                {
                    get
                    {
                        return @"APPPRIVILEGES";
                    }
                }


                /// <summary>
                /// Privilege entries use the AppFunction definition, loaded on first use and
                /// cached.
                /// </summary>
                protected override IBizObjDefinition BizObjType
                {
                    get
                    {
                        if (m_bizObjDefinition == null)
                            m_bizObjDefinition = App.bizObjMgr.getDefinition(@"AppFunction");
                        
                        return m_bizObjDefinition;
                    }
                }

                protected void customProcessBizObj (IBizObj obj, IDataReader reader)
                {
                }
                
                protected IBizObj createBizObj (INameAddressSupport info, IDataReader reader)
                {
                    IBizObj obj = null;
                    
                    obj = App.bizObjMgr.create(@"AppFunction");
                    
                    return obj;
                }
            }
		}
	}
}
