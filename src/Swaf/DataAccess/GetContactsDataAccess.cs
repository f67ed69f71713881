/*
 * Fetches the contacts of one company and returns them as a "Contact" business-object list.
 * execute asks createSql for the statement text and the filter parameters, binds @companyId, and
 * retries on a network error. The nested ContactFormatter then turns the reader rows into Contact
 * objects. createSql passes client field names through quoteFieldName and operators through
 * checkOperator, so that only quoted identifiers and a short list of operators reach the SQL text.
 * Filter values are sent only as parameters.
 */
namespace Swaf.DataAccess
{
	using System;
	using System.Data;
	using System.Text;
	using System.Data.SqlClient;

	using Swaf;
	using Swaf.BizObj;
	using Swaf.Container;
	
	using Swaf.DataAccess.AdoNet;

	/// <summary>
	/// Summary description for GetContactsDataAccess.
	/// </summary>
	public class GetContactsDataAccess : AdoNetDataAccess
	{
		/// <summary>
		/// One formatter instance serves every call on this data-access object; format replaces its
		/// list on each call, so results from earlier calls are not carried over.
		/// </summary>
		protected ContactFormatter m_formatter = new ContactFormatter();

		protected override AdoNetFormatter Formatter { get{ return m_formatter; } }

		public GetContactsDataAccess() : base()
		{
		}

        /// <summary>
        /// Each loop pass opens a connection, builds and runs the command, and returns the
        /// formatted list. Only exceptions whose message starts with "General network error" start
        /// another pass. For example, with retryCount 2 there are up to three runs before the error
        /// is thrown.
        /// </summary>
        public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
        {
            IConnectionItem conn = null;

            int retryAttempts = 0;
            int currentRetry = 0;
            sqql = "";

            SqlCommand cmd = null;
            while (true)
            {
                try
                {
                    // When info carries "_transaction", that value is used in the connection
                    // lookup instead of info itself, so the command can run inside the caller's
                    // transaction.
                    conn = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ContactsDBConnection$"),
                        info.containsField("_transaction") ? info.get("_transaction") : info);

                    if (conn == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ContactsDBConnection$.");
                    // The retry limit comes from each newly fetched connection, so it is read
                    // again on every pass.
                    retryAttempts = conn.retryCount;

                    cmd = conn.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;
					cmd.CommandTimeout = 10;
                    cmd.Transaction = (SqlTransaction)conn.ConnectionTrans;

                    // createSql runs before @companyId is added, so the numbering of the filter
                    // parameters starts from an empty parameter collection.
                    sqql = createSql(info, cmd);
                    cmd.CommandText = sqql;
                    // The SQL is written back only when the caller has already placed a "_sqql"
                    // field in info.
                    if (info.containsField("_sqql")) info.put("_sqql", sqql);

                    SqlDbType uniqueIdentifierType = (SqlDbType)
                        App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");

                    // The company id is bound as a UniqueIdentifier, and a missing value becomes
                    // DBNull. With a NULL company id, the companyId=@companyId comparison matches
                    // no rows.
                    IDbDataParameter p = cmd.Parameters.Add("@companyId", uniqueIdentifierType, 0);
                    object val = info.get("companyId", "externalTrusted");
                    if (val is IBizObj) val = ((IBizObj)val).Xml;
                    else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
                    p.Value = val == null ? DBNull.Value : val;

                    try
                    {
                        using (IDataReader rowReader = cmd.ExecuteReader())
                            return m_formatter.format(info, rowReader);
                    }
                    catch (System.Exception e)
                    {
                        if (e.Message.StartsWith("General network error"))
                        {
                            // The connection is released and set to null here, so the finally
                            // block does not release it a second time before the next pass fetches
                            // a new one.
                            conn.release();
                            conn = null;
                            currentRetry++;
                            if (currentRetry > retryAttempts)
                                throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
                            continue;
                        }
                        else
                        {
                            throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Every exception that reaches this handler is wrapped again under this
                    // message, including the DataRequestException thrown by the inner handler.
                    throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, e);
                }
                finally
                {
                    // The finally block also runs on continue, so each retry disposes the old
                    // command before a new one is created.
                    if (cmd != null) cmd.Dispose();
                    if (conn != null) conn.release();
                }
            }
        }

		/// <summary>
		/// Builds a parameter named "@" + dbName, reading the value from info under name. Business
		/// objects and lists are sent as their Xml, and null is sent as DBNull.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType)
				App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			
			IDbDataParameter p = cmd.Parameters.Add("@" + dbName, paramType);
			object val = info.get(name, "externalTrusted");
			if (val is IBizObj) val = ((IBizObj)val).Xml;
			else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
			p.Value = val == null ? DBNull.Value : val;
		}


        /// <summary>
        /// Builds the SELECT one clause at a time and adds a parameter for each filter. The
        /// finished text is run through App.resMgr.resolve with info wrapped as a dictionary. Its
        /// result is what execute sets as CommandText.
        /// </summary>
        protected string createSql(INameAddressSupport info, SqlCommand cmd)
        {
            StringBuilder sql = new StringBuilder(512);

            IBizObj search = null;
            if (info.containsField("criteria"))
                search = info.get("criteria") as IBizObj;

            sql.Append(@"
	    SELECT c.id 
		");

            DetailLevel listDetailLevel = (DetailLevel)info.get("listDetailLevel");

            // At detail level 0 only c.id is selected; any higher level adds the contact columns
            // and the contact-type name.
            if (listDetailLevel > 0)
                sql.Append(",lastName,firstName	,middleName,phone,mobile,email,isUser,typeId AS type_id,ct.name AS type_name, companyId ");

            sql.Append(@"
		FROM Contacts c
		LEFT OUTER JOIN ContactType ct on ct.id = c.typeId
		WHERE companyId=@companyId
	");

            string startMatch = "";
            string endMatch = "";
            string oper = "x";

            if (search != null && ((IBizObjList)search.get("filterOptions")).numElements != 0)
            {
                sql.Append(" AND (");

                bool firstFilter = true;
                foreach (IBizObj op in (IBizObjList)search.get("filterOptions"))
                {
                    startMatch = "";
                    endMatch = "";
                    oper = op.get("criteria") as string;
                    // The criteria codes are s, e and c, compared without regard to case, and each
                    // turns into LIKE with wildcards. For example, "s" with value "Sm" binds
                    // "%Sm", "e" binds "Sm%", and "c" binds "%Sm%". Any other code is passed
                    // unchanged to checkOperator.
                    if (string.Compare(oper, "s", true) == 0)
                        startMatch = "%";
                    else if (string.Compare(oper, "e", true) == 0)
                        endMatch = "%";
                    else if (string.Compare(oper, "c", true) == 0)
                        startMatch = endMatch = "%";

                    if (startMatch.Length > 0 || endMatch.Length > 0)
                        oper = "like";

                    // Filter entries without a field name add no condition and no parameter.
                    if (op.get("field") != null && ((string)op.get("field")) != "")
                    {
                        // filterIsAnd joins the conditions with AND when it is true and with OR
                        // otherwise. The first condition gets no joiner.
                        if (!firstFilter)
                            sql.Append(search.get("filterIsAnd").Equals(true) ? " AND" : "  OR");
                        firstFilter = false;

                        // Each parameter is named after the current parameter count. The first
                        // filter is @filterValue0 and the next is @filterValue1.
                        string paramName = "@filterValue" + cmd.Parameters.Count;
                        sql.AppendFormat(" {0} {1} {2}", quoteFieldName(op.get("field")), checkOperator(oper), paramName);
                        cmd.Parameters.AddWithValue(paramName, startMatch + op.get("value") + endMatch);
                    }
                }
                sql.Append(") ");
            }

            if (search != null && ((IBizObjList)search.get("sortOptions")).numElements != 0)
            {
                StringBuilder sortBy = new StringBuilder(512);
                foreach (IBizObj op in (IBizObjList)search.get("sortOptions"))
                {
                    if (sortBy.Length > 0)
                        sortBy.Append(",");
                    sortBy.Append(quoteFieldName(op.get("field")));
                    // Sorting is ascending unless isAsc is false, in which case the column gets
                    // DESC.
                    if (Cmn.IsFalse(op.get("isAsc")))
                        sortBy.Append(" DESC");
                }
                sql.Append("order by ").Append(sortBy);
            }

            return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
        }

        /// <summary>
        /// Splits a dotted name and brackets each part with SqlCommandBuilder.QuoteIdentifier. For
        /// example, "c.lastName" becomes "[c].[lastName]". Names containing '$' are refused before
        /// they reach the text that App.resMgr.resolve processes.
        /// </summary>
        private static string quoteFieldName(object field)
        {
            if (((string)field).IndexOf('$') >= 0)
                throw new DataRequestException("Unsupported field name: " + field);
            string[] parts = ((string)field).Split('.');
            SqlCommandBuilder builder = new SqlCommandBuilder();
            for (int i = 0; i < parts.Length; i++)
                parts[i] = builder.QuoteIdentifier(parts[i].Trim());
            return string.Join(".", parts);
        }

        private static string checkOperator(string oper)
        {
            if (oper != null)
            {
                string trimmed = oper.Trim();
                if (string.Compare(trimmed, "like", true) == 0 || string.Compare(trimmed, "not like", true) == 0)
                    return trimmed;
                // Besides LIKE and NOT LIKE, only one or two characters drawn from < > = ! are
                // accepted, such as "=", "<=" or "<>". Null, empty or any other text raises an
                // exception.
                if (trimmed.Length > 0 && trimmed.Trim('<', '>', '=', '!').Length == 0 && trimmed.Length <= 2)
                    return trimmed;
            }
            throw new DataRequestException("Unsupported filter operator: " + oper);
        }

        public class ContactFormatter : AdoNetFormatter
        {
            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
            protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }

            private IBizObjList m_list;
            protected IBizObjDefinition m_bizObjDefinition = null;

            public ContactFormatter() : base()
            {
                m_bizObjType = "{0}";
            }

            /// <summary>
            /// Reads the column schema from the first row only, then fills one row per pass. A
            /// positive "_maxRows" stops the reading after that many rows; when the field is absent
            /// or zero or less, there is no limit.
            /// </summary>
            public object format(INameAddressSupport info, IDataReader reader)
            {
                int maxRows = -1;
                if (info.containsField("_maxRows"))
                    maxRows = (int)info.get("_maxRows");

                bool gotSchema = false;
                m_list = App.bizObjMgr.createList("Contact");
                if (m_bizObjDefinition == null) m_bizObjDefinition = m_list.objectType;
                int rows = 0;
                while (reader.Read())
                {
                    if (!gotSchema)
                    {
                        mapFieldsFromDataReader(reader.GetSchemaTable());
                        gotSchema = true;
                    }

                    if (!populateBizObj(reader, false, info)) break;
                    rows++;
                    if (maxRows > 0 && rows >= maxRows) break;
                }
                return m_list;
            }

            protected override bool RequiresParentName { get { return false; } }

            public override bool populateBizObj(
                IDataReader reader,
                bool parentKeyChanged,
                INameAddressSupport info)
            {
                // When no reader columns are mapped, the row is skipped without creating an
                // object.
                if (m_dataReaderFields.Count == 0)
                    return true;

                IComparable nodeKey = makeNodeKey(reader);
                // A new contact starts on the first row, when the parent key changes, or when the
                // ID differs from the previous row's ID. Otherwise the row only feeds the child
                // formatters of the current contact.
                bool nodeChanged =
                    (LastNodeKey == null || parentKeyChanged)
                    || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);

                if (nodeChanged)
                {
                    if (nodeKey != null)
                    {
                        LastNodeKey = nodeKey;
                        m_currentBizObj = createBizObj(info, reader);
                        // fill in basic fields 
                        processFields(reader);
                    }
                }

                if (m_currentBizObj != null)
                {
                    foreach (AdoNetFormatter childFormatter in ChildNodes.Values)
                        childFormatter.populateBizObj(reader, nodeChanged, info);
                }

                if (nodeChanged && m_currentBizObj != null)
                    m_list.Add(m_currentBizObj);

                // Dirty flags are cleared and isNew is set to false after filling, so the loaded
                // contacts do not count as edited or unsaved.
                if (nodeChanged && m_currentBizObj != null)
                {
                    m_currentBizObj.clearDirtyFlags();
                    m_currentBizObj.isNew = false;
                }

                return true;
            }

            // determines if we're dealing with a new contact, or a new row with info for the current contact
            protected IComparable makeNodeKey(IDataReader reader)
            {
                // The ID column is converted through the field's factory type, so that keys
                // compare as typed values. A DBNull ID gives a null key.
                object o = reader.GetValue(getField("ID").ReaderIndex);
                o = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, o);
                return (o is DBNull) ? null : (IComparable)o;
            }

            protected override string UpperName { get { return "CONTACT"; } }
            protected override IBizObjDefinition BizObjType
            {
                get
                {
                    // The definition is cached on first use; format may already have filled it
                    // from the list's object type.
                    if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("Contact");
                    return m_bizObjDefinition;
                }
            }

            protected void customProcessBizObj(IBizObj obj, IDataReader reader)
            {
            }

            protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
            {
                IBizObj retVal = null;
                retVal = App.bizObjMgr.create("Contact");
                return retVal;
            }
        }
    }
}
