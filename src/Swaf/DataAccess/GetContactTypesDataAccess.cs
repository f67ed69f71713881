/*
 * Reads every row of the ContactType table and returns them as a list of ContactType business
 * objects. execute obtains a pooled connection, builds and runs the query, and retries when the
 * failure message starts with "General network error". The nested ContactTypeFormatter turns the
 * reader into the list: format drives the row loop, and populateBizObj groups consecutive rows by
 * ID so that each distinct ID yields one object.
 */
namespace Swaf.DataAccess
{
	using System;
	using System.Data;
	using Swaf.Container;
	using Swaf.DataAccess.AdoNet;
	using Swaf.BizObj;
	using System.Data.SqlClient;
	using Swaf;
	using System.Text;

    public class GetContactTypesDataAccess: AdoNetDataAccess
    {
        protected override AdoNetFormatter Formatter => this.m_formatter;

        protected ContactTypeFormatter m_formatter = new ContactTypeFormatter();
        public GetContactTypesDataAccess() : base()
        {
        }
    
        /// <summary>
        /// Returns the list built by ContactTypeFormatter.format; sqql and cmdx report the query
        /// text and command. The connection is looked up under the resolved ContactsDBConnection
        /// name, in the context of the "_transaction" value when info has one, so the command joins
        /// that transaction.
        /// </summary>
        public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
        {
            IConnectionItem conn = null;
            int maxRetries = 0;
            int count = 0;

            sqql = "";
            SqlCommand cmd = null;

            // added a retry loop. we will clear the connectionto force
            // a retry if it fails due to a "General network error" issue
            while(true)
            {
                try {
                    conn = (IConnectionItem)this.App.appData.get(this.App.resMgr.resolve("DB.$ContactsDBConnection$"),
                        info.containsField("_transaction") ? info.get("_transaction") : info);

                    if (conn == null)
                        throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ContactsDBConnection$.", null);

                    // The retry limit comes from the connection item, so with retryCount 2 a third
                    // consecutive network failure is thrown instead of retried.
                    maxRetries = conn.retryCount;

                    cmd = conn.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;

                    cmd.CommandTimeout=130;  ;
                    cmd.Transaction = (SqlTransaction)conn.ConnectionTrans;

                    sqql = createSql(info, cmd);
                    cmd.CommandText = sqql;

                    // The generated SQL is written back only when the caller already put a "_sqql"
                    // field in info.
                    if (info.containsField("_sqql"))
                        info.put("_sqql", sqql);

                    try {
                        using (IDataReader reader = cmd.ExecuteReader())
                            return m_formatter.format(info, reader);
                    }
                    catch(Exception e)
                    {
                        // On a network error the connection is released and nulled before
                        // continue, so finally does not release it twice and the next pass fetches
                        // a fresh connection.
                        if (e.Message.StartsWith("General network error"))
                        {
                            conn.release();
                            conn = null;

                            count++;
                            if (count > maxRetries)
                                throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, e);
                            else
                                continue;
                        }
                        throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, e);
                    }
                } catch(Exception e) {
                    throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
                } finally {
                    if (cmd != null)
                        cmd.Dispose();
                    if (conn != null)
                        conn.release();
                }
            }
        }

        /// <summary>
        /// Adds an "@"-prefixed parameter whose SqlDbType comes from the nickname factory. Business
        /// objects and lists are sent as their Xml, and a null value becomes DBNull.
        /// </summary>
        protected void addParameter(SqlCommand cmd, string name, string dbName
                        , string paramTypeStr, INameAddressSupport info)
        {
            var paramType = ((SqlDbType)this.App.factories["System.Data.SqlDbType"]
                .createFromNickName(paramTypeStr));
            IDbDataParameter p = cmd.Parameters.Add("@" + dbName, paramType);
            object val = info.get(name, "externalTrusted");
            if (val is IBizObj)
                val = ((IBizObj)val).Xml;
            else if (val is IBizObjList)
                val = ((IBizObjList)val).Xml;

            p.Value = val == null ? DBNull.Value : val;
        }

        /// <summary>
        /// The query has no WHERE clause, so every contact type is returned. The text is passed
        /// through resMgr.resolve with info wrapped as a dictionary, so any placeholders are filled
        /// from info's fields.
        /// </summary>
        protected string createSql(INameAddressSupport info, SqlCommand cmd)
        {
            StringBuilder sqlb = new StringBuilder(512);

            IBizObj criteria = null;
            if (info.containsField("criteria"))
                criteria = info.get("criteria") as IBizObj;

            sqlb.Append( @"
		SELECT id,name, mapImageName, cacheName FROM ContactType
	");

            return this.App.resMgr.resolve(sqlb.ToString(), 
                            new NameAddressSupportDictionaryWrapper(info));
        }

        public class ContactTypeFormatter: AdoNetFormatter
        {
            protected override DataAccess.AdoNet.NodeInfoDictionary ChildNodes => this.m_childNodes;

            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
            IBizObjList m_list = null;
            protected IBizObjDefinition m_bizObjDefinition = null;

            public ContactTypeFormatter() : base()
            {
                this.m_bizObjType = "{0}";
            }

            /// <summary>
            /// A "_maxRows" value caps the number of rows read, while -1 or 0 reads them all; with
            /// "_maxRows" 3 the loop stops after the third row. A new list is created on each call.
            /// </summary>
            public object format(INameAddressSupport info, IDataReader reader)
            {
                int maxRows = -1;

                if (info.containsField("_maxRows"))
                    maxRows = (int)info.get("_maxRows");

                bool firstRow = false;
                m_list = this.App.bizObjMgr.createList("ContactType");

                if (m_bizObjDefinition == null)
                    m_bizObjDefinition = m_list.objectType;

                int count = 0;
                while(reader.Read()) {
                    if (!firstRow) {
                        // Column mapping comes from the schema table and is done only once, on the
                        // first row read.
                        mapFieldsFromDataReader(reader.GetSchemaTable());
                        firstRow = true;
                    }

                    if (!populateBizObj(reader, false, info))
                        break;

                    count++;
                    if (maxRows > 0 && count >= maxRows)
                        break;
                }

                return m_list;
            }

            protected override bool RequiresParentName => false;

            /// <summary>
            /// Rows sharing an ID collapse into one object: for IDs 1, 1, 2 only the first and
            /// third rows create objects, while child formatters still see every row. With no
            /// mapped fields it returns true without adding anything.
            /// </summary>
            public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
            {
                if (m_dataReaderFields.Count == 0)
                    return true;

                // get the unique nodeKey
                IComparable nodeKey = makeNodeKey(reader);

                // A node starts on the first row, when the parent key changed, or when the ID
                // differs from the previous row's.
                bool nodeChanged = LastNodeKey == null || parentKeyChanged || 
                    (nodeKey != null &&
                    nodeKey.CompareTo(LastNodeKey) != 0);

                if (nodeChanged)
                {
                    if (nodeKey != null)
                    {
                        LastNodeKey = nodeKey;
                        m_currentBizObj = createBizObj(info, reader);
                        processFields(reader);
                    }
                }

                if (m_currentBizObj != null)
                {
                    foreach (AdoNetFormatter childFormatter in ChildNodes.Values) {
                        childFormatter.populateBizObj(reader, nodeChanged, info);
                    }
                }

                // Objects are added to the list once, when created, then marked clean and not new
                // so the loaded values are not treated as pending changes.
                if (nodeChanged && m_currentBizObj != null)
                    m_list.Add(m_currentBizObj);

                if (nodeChanged && m_currentBizObj != null) {
                    m_currentBizObj.clearDirtyFlags();
                    m_currentBizObj.isNew = false;
                }

                return true;
            }

            /// <summary>
            /// Converts the ID column through the field factory of the ID field's type so keys
            /// compare by type; a DBNull ID yields null, so that row starts no object.
            /// </summary>
            protected IComparable makeNodeKey(IDataReader reader)
            {
                // create a unique key for this node
                object id = reader.GetValue(getField("ID").ReaderIndex);

                if (!(id is DBNull))
                   return (IComparable)BaseBizObj.BizObjFieldFactory.createFromNickName(
                        getField("ID").FieldType.FactoryType, id);

                return null;
            }

            protected override string UpperName => "CONTACTTYPE";

            /// <summary>
            /// Loads the ContactType definition on first use unless format has already set it from
            /// the list's objectType.
            /// </summary>
            protected override IBizObjDefinition BizObjType
            {
                get
                {
                    if (m_bizObjDefinition == null)
                        m_bizObjDefinition = this.App.bizObjMgr.getDefinition("ContactType");
                    return m_bizObjDefinition;
                }
            }

            protected void customProcessBizObj(IBizObj obj, System.Data.IDataReader reader)
            {

            }

            /// <summary>
            /// Creates an empty ContactType; the fields are filled afterwards by processFields.
            /// </summary>
            protected IBizObj createBizObj(INameAddressSupport info, System.Data.IDataReader reader)
            {
                IBizObj obj = null;
                obj = this.App.bizObjMgr.create("ContactType");

                return obj;
            }
        }
    }
}
