/*
 * Loads one user and that user's group links by user id, and returns them as a User business
 * object whose "groups" list holds one UserGroup per linked group. execute gets a pooled
 * connection, builds the SQL and the @userId parameter, runs the reader and passes it to
 * UserFormatter. UserFormatter walks the flat joined rows and calls its nested groupsFormatter on
 * every row, which adds a new group whenever the group key changes. A "General network error"
 * message makes execute release the connection and start again, up to the connection's retry
 * count.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;

using Swaf;
using Swaf.Container;

using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

using Swaf.BizObj; 

namespace Swaf.DataAccess
{
    public class GetUserDetailsDataAccess : AdoNetDataAccess
    {

         /// <summary>
         /// Hands the base class the formatter instance that this data access object owns.
         /// </summary>
         protected override AdoNetFormatter Formatter
        {
            get
            {
                return m_formatter;
            }
        }

        protected UserFormatter m_formatter = new UserFormatter();

        public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
        {
            IConnectionItem connItem = null;
            SqlDbType dbType;
            IDataParameter param;
            object val;
            int tryCount = 0;
            int maxTry = 0;
            sqql = "";
    
            SqlCommand cmd = null;
            while (true)
            {
                try
                {

                    // The connection is looked up under the resolved name, keyed by the request's
                    // "_transaction" value when present so calls in one transaction share it, or
                    // by the request itself otherwise.
                    connItem = (IConnectionItem)App.appData.get(
                        App.resMgr.resolve("DB.$UserLoginDBConnection$"),
                        info.containsField("_transaction") ? info.get("_transaction") : info);

                    if (connItem == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$UserLoginDBConnection$.", null);

                    // Read on every pass, so the retry limit follows the connection item that was
                    // actually handed out.
                    maxTry = connItem.retryCount;

                    cmd = connItem.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;
                    // SqlCommand.CommandTimeout is in seconds, so a slow query fails after 10
                    // seconds.
                    cmd.CommandTimeout = 10;
                    // Enlists the command in the connection's current transaction; SqlCommand
                    // refuses to run on a connection with a pending local transaction unless this
                    // is set.
                    cmd.Transaction = (SqlTransaction)connItem.ConnectionTrans;

                    sqql = createSql(info, cmd);
                    cmd.CommandText = sqql;
                    // The generated SQL is written back only if the caller already placed a
                    // "_sqql" field in the request.
                    if (info.containsField("_sqql")) info.put("_sqql", sqql);

                    // The SQL type comes from a factory nickname, and size 0 is passed because a
                    // GUID has a fixed length.
                    dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                    param = cmd.Parameters.Add("@userId", dbType, 0);
                    val = info.get("userId", "externalTrusted");
                    // Business objects and lists are sent as their XML text; a missing value
                    // becomes DBNull.
                    if (val is IBizObj) val = ((IBizObj)val).Xml;
                        else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
                    param.Value = val == null ? DBNull.Value : val;

                    IDataReader reader = null;
                    try
                    {
                        reader = cmd.ExecuteReader();

                        // process reader to form a tree from flat tree
                        // can only do this with ordered flat tree
                        return m_formatter.format(info, reader);
                    }
                    catch (Exception err)
                    {
                        if (err.Message.StartsWith("General network error"))
                        {
                            connItem.release();
                            // Clearing the reference stops the outer finally from releasing the
                            // same connection a second time.
                            connItem = null;
                            tryCount++;
                            // With retryCount 2, tryCount becomes 1 and then 2, and both times the
                            // loop runs again; the third network error makes tryCount 3, which is
                            // greater than 2, so it throws after three attempts in all.
                            if (tryCount > maxTry)
                                throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, err);
                            // The continue goes through both finally blocks, so the reader is
                            // closed and the command disposed before a new connection is fetched.
                            continue;
                        }
                        else
                            throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, err);
                    }
                    finally
                    {
                        if (reader != null)
                            reader.Close();
                    }
                }
                catch (Exception err)
                {
                    throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, err);
                }
                finally
                {
                    if (cmd != null)
                        cmd.Dispose();
                    if (connItem != null)
                        connItem.release();
                }
            }
        }

        /// <summary>
        /// Adds a parameter named "@" plus dbName, typed by a factory nickname, and fills it from
        /// the request field name using the same XML and DBNull rules as execute.
        /// </summary>
        protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
        {
            SqlDbType dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
            IDataParameter param = cmd.Parameters.Add("@" + dbName, dbType);
            object val = info.get(name, "externalTrusted");
            if (val is IBizObj) val = ((IBizObj)val).Xml;
                else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
            param.Value = val == null ? DBNull.Value : val;
        }

        protected string createSql(INameAddressSupport info, SqlCommand cmd)
        {
            StringBuilder strBld = new StringBuilder(512);
            
            IBizObj criteria = null;
            if (info.containsField("criteria"))
                criteria = info.get("criteria") as IBizObj;

            // The LEFT JOIN gives one row per group link and one row with a null groupsid for a
            // user who has no groups. Renaming the aliases changes which columns the formatters
            // map, because they map fields from the reader's schema table.
            strBld.Append(@"
    SELECT
      u.id, userName as useruserName, password, password as password2, companyId, 
	  membershipExpires, enable,l.groupId as groupsid
    FROM 
		Users u
	LEFT JOIN 
		UserGroupLink l ON u.id = l.userId 		
    WHERE
      u.id=@userId
  ");
            // The text goes through the resource manager with the request wrapped as a dictionary,
            // so any placeholders in it are filled from request fields.
            return App.resMgr.resolve(strBld.ToString(), new NameAddressSupportDictionaryWrapper(info));
        }

        /// <summary>
        /// Root formatter for the User object; it keeps the current user between rows so that child
        /// formatters can attach to it.
        /// </summary>
        public class UserFormatter : AdoNetFormatter
        {
            protected override NodeInfoDictionary ChildNodes
            {
                get
                {
                    return m_childNodes;
                }
            }

            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
            protected IBizObjDefinition m_bizObjDefinition = null;
            public UserFormatter()
            {
                m_bizObjType = "{0}";
                // The child is keyed "groups" and given this formatter so it can reach the current
                // user's groups list.
                m_childNodes["groups"] = new groupsFormatter(this);
            }

            /// <summary>
            /// Counts rows read, not users. For example, with _maxRows 2 and three group rows,
            /// reading stops after two rows and the user gets only two groups.
            /// </summary>
            public object format(INameAddressSupport info, IDataReader reader)
            {
                int maxRows = -1;
                if (info.containsField("_maxRows"))
                    maxRows = (int)info.get("_maxRows");

                bool wasInit = false;
                int rowCount = 0;
                while (reader.Read())
                {
                    if (!wasInit)
                    {
                        // Field mapping and creation of the User happen once, on the first row, so
                        // every later row fills the same object.
                        mapFieldsFromDataReader(reader.GetSchemaTable());
                        m_currentBizObj = createBizObj(info, reader);
                        if (m_bizObjDefinition == null)
                            m_bizObjDefinition = m_currentBizObj.type;
                        wasInit = true;
                    }

                    if (!populateBizObj(reader, false, info)) break;
                    rowCount++;
                    if (maxRows > 0 && rowCount >= maxRows) break;
                }

                // An id that matches no row gives null instead of an empty User.
                return rowCount > 0 ? m_currentBizObj : null;
            }

            protected override bool RequiresParentName
            {
                get
                {
                    return false;
                }
            }

            public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
            {
                // If no reader columns were mapped to this formatter, the row is skipped.
                if (m_dataReaderFields.Count == 0) return true;

                IComparable nodeKey = makeNodeKey(reader);
                bool isNewNode = LastNodeKey == null ? true : false;
                // For rows (U, A) then (U, B): row one has no last key, so the user fields are
                // read and the child is told the parent changed; row two has the same key U, so
                // the user fields are not read again and only the child sees group B.
                if (parentKeyChanged || isNewNode || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0))
                {
                    isNewNode = true;

                    LastNodeKey = nodeKey;
                    processFields(reader);
                }

                if (m_currentBizObj != null)
                {
                    // Children run after the user's fields are processed, so a child can read the
                    // current user's lists on the same row.
                    foreach (AdoNetFormatter child in ChildNodes.Values)
                        child.populateBizObj(reader, isNewNode, info);
                }

                if (isNewNode && m_currentBizObj != null)
                {
                    // Marks the newly loaded user as clean and not new, so it counts as unchanged
                    // stored data.
                    m_currentBizObj.clearDirtyFlags();
                    m_currentBizObj.isNew = false;
                }
                return true;
            }

            protected IComparable makeNodeKey(IDataReader reader)
            {
                // The raw ID column is converted by the field's factory type, so keys compare as
                // typed values; DBNull gives a null key.
                object val = reader.GetValue(getField("ID").ReaderIndex);
                val = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
                return val is DBNull ? null : (IComparable)val;
            }
            protected override string UpperName
            {
                get
                {
                    return "USER";
                }
            }

            protected override IBizObjDefinition BizObjType
            {
                get
                {
                    // Looked up once and cached, unless format has already set it from the created
                    // object's type.
                    if (m_bizObjDefinition == null)
                        m_bizObjDefinition = App.bizObjMgr.getDefinition("User");
                    return m_bizObjDefinition;
                }
            }
            protected void customProcessBizObj(IBizObj obj, IDataReader reader)
            {
                
            }

            protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
            {
                IBizObj res = null;
                    res = App.bizObjMgr.create("User");
                return res;
            }
            public class groupsFormatter : AdoNetFormatter
            {
                /// <summary>
                /// Back-reference used to find the user whose "groups" list receives new entries.
                /// </summary>
                private UserFormatter m_parent;
                /// <summary>
                /// The parent user's groups list; it stays null until a row brings a non-null group
                /// key.
                /// </summary>
                private IBizObjList m_list;
                
                protected override NodeInfoDictionary ChildNodes
                {
                    get
                    {
                        return m_childNodes;
                    }
                }

                protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
                protected IBizObjDefinition m_bizObjDefinition = null;
                public groupsFormatter(UserFormatter parent)
                {
                    m_bizObjType = "{0}";
                    m_parent = parent;
                }

                /// <summary>
                /// Reads the reader on its own and returns the groups list, which is only set once
                /// some row creates a group.
                /// </summary>
                public object format(INameAddressSupport info, IDataReader reader)
                {
                    int maxRows = -1;
                    if (info.containsField("_maxRows"))
                        maxRows = (int)info.get("_maxRows");

                    bool wasInit = false;
                    int rowCount = 0;
                    while (reader.Read())
                    {
                        if (!wasInit)
                        {
                            mapFieldsFromDataReader(reader.GetSchemaTable());
                            wasInit = true;
                        }

                        if (!populateBizObj(reader, false, info)) break;
                        rowCount++;
                        if (maxRows > 0 && rowCount >= maxRows) break;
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

                public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
                {
                    if (m_dataReaderFields.Count == 0) return true;

                    IComparable nodeKey = makeNodeKey(reader);
                    bool isNewNode = LastNodeKey == null ? true : false;
                    // A change of user or of group id starts a new group; a repeat of the same
                    // group id on the next row adds nothing.
                    if (parentKeyChanged || isNewNode || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0))
                    {
                        isNewNode = true;
                        
                        // A null key comes from the LEFT JOIN row of a user with no groups, so no
                        // UserGroup is created for it.
                        if (nodeKey != null)
                        {
                            LastNodeKey = nodeKey;

                            // Taken from the parent's current object on each new group, so the
                            // groups go to whichever user that row belongs to.
                            m_list = m_parent.CurrentBizObj.get("groups") as IBizObjList;
                            m_currentBizObj = createBizObj(info, reader);

                            processFields(reader);
                        }
                    }

                    if (m_currentBizObj != null)
                    {
                        foreach (AdoNetFormatter child in ChildNodes.Values)
                            child.populateBizObj(reader, isNewNode, info);
                    }

                    // The group is added to the list before its dirty flags are cleared below.
                    if (isNewNode && m_currentBizObj != null)
                        m_list.Add(m_currentBizObj);

                    if (isNewNode && m_currentBizObj != null)
                    {
                        m_currentBizObj.clearDirtyFlags();
                        m_currentBizObj.isNew = false;
                    }
                    return true;
                }

                protected IComparable makeNodeKey(IDataReader reader)
                {
                    object val = reader.GetValue(getField("ID").ReaderIndex);
                    val = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
                    return val is DBNull ? null : (IComparable)val;
                }
                protected override string UpperName
                {
                    get
                    {
                        return "GROUPS";
                    }
                }

                /// <summary>
                /// Caches the UserGroup definition on first use.
                /// </summary>
                protected override IBizObjDefinition BizObjType
                {
                    get
                    {
                        if (m_bizObjDefinition == null)
                            m_bizObjDefinition = App.bizObjMgr.getDefinition("UserGroup");
                        return m_bizObjDefinition;
                    }
                }
                protected void customProcessBizObj(IBizObj obj, IDataReader reader)
                {
                    
                }

                protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
                {
                    IBizObj res = null;
                        // Each call makes a new, separate UserGroup, so every distinct group key
                        // gets its own object.
                        res = App.bizObjMgr.create("UserGroup");
                    return res;
                }
            }         
        }
    }
}
