/*
 * Looks up eComSalesOrders rows by id and returns the first match as an eComSalesOrder business
 * object, or null when no row matches. execute gets a connection, builds the SQL with createSql,
 * binds @id as a UniqueIdentifier and passes the reader to the nested formatter. The formatter
 * maps the columns once, creates the object and fills it. It keeps m_currentBizObj and LastNodeKey
 * between rows. A "General network error" releases the connection and retries the whole setup;
 * other failures are wrapped in DataRequestException.
 */
using System;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlClient;

using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
    public class GetSalesOrderIdByIdDataAccess : AdoNetDataAccess
    {
        protected override AdoNetFormatter Formatter { get { return m_formatter; } }
        protected eComSalesOrderFormatter m_formatter = new eComSalesOrderFormatter();

        public GetSalesOrderIdByIdDataAccess()
        {
        }

        public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
        {
            IConnectionItem conn = null;
            SqlDbType dbType;
            IDbDataParameter parameter;
            object paramValue;

            int maxRetries = 0;
            int tries = 0;
            sqql = "";
            SqlCommand cmd = null;

            while (true)
            try
            {
                // When info carries "_transaction", that value is passed as the lookup context
                // instead of info, so the command can share the caller's transaction.
                conn = App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info) as IConnectionItem;
                if (conn == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
                // The retry limit comes from the connection. With retryCount 2, failures raise
                // tries to 1 and 2 and loop again; a third failure makes tries 3, which exceeds 2
                // and throws, so three attempts are made in all.
                maxRetries = conn.retryCount;
                cmd = conn.Connection.CreateCommand() as SqlCommand;
                cmdx = cmd;
                cmd.CommandTimeout = 10;
                cmd.Transaction = (SqlTransaction)conn.ConnectionTrans;
                sqql = createSql(info, cmd);
                cmd.CommandText = sqql;
                // The generated SQL is written back only when the caller already put a "_sqql"
                // field in info.
                if (info.containsField("_sqql")) info.put("_sqql", sqql);

                dbType = (SqlDbType) App.factories[@"System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                parameter = cmd.Parameters.Add("@id", dbType);
                paramValue = info.get("id", "externalTrusted");
                // Business objects and lists are bound as their Xml text, and a null value is
                // bound as DBNull.
                if (paramValue is IBizObj) paramValue = ((IBizObj)paramValue).Xml; else if (paramValue is IBizObjList) paramValue = ((IBizObjList)paramValue).Xml;
                parameter.Value = paramValue == null ? DBNull.Value : paramValue;

                try
                {
                    using (IDataReader reader = cmd.ExecuteReader())
                        return m_formatter.format(info, reader);
                }
                catch (Exception ex)
                {
                    // Only errors whose message starts with this text are retried; any other error
                    // is wrapped and thrown at once.
                    if (ex.Message.StartsWith("General network error"))
                    {
                        conn.release();
                        // Setting conn to null stops the finally block from releasing the same
                        // connection a second time.
                        conn = null;
                        ++tries;
                        if (tries > maxRetries) throw new Swaf.DataAccess.DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, ex);
                        // continue still runs the finally block, which disposes this command, so
                        // the next pass builds a new connection and command.
                        continue;
                    }
                    else
                        throw new Swaf.DataAccess.DataRequestException(this.GetType().Name, "Error executing data command" + sqql, ex);
                }
            }
            catch (Exception ex)
            {
                throw new Swaf.DataAccess.DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
            }
            finally
            {
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.release();
            }
        }

        protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
        {
            // Binds the info field name to the parameter @dbName, with the SQL type picked by its
            // nickname, and converts values the same way execute does.
            SqlDbType dbType = (SqlDbType)App.factories[@"System.Data.SqlDbType"].createFromNickName(paramTypeStr);
            IDbDataParameter parameter = cmd.Parameters.Add("@" + dbName, dbType);
            object paramValue = info.get(name, "externalTrusted");
            if (paramValue is IBizObj) paramValue = ((IBizObj)paramValue).Xml; else if (paramValue is IBizObjList) paramValue = ((IBizObjList)paramValue).Xml;
            parameter.Value = paramValue == null ? DBNull.Value : paramValue;
        }

        protected string createSql(INameAddressSupport info, SqlCommand cmd)
        {
            StringBuilder sqlBuilder = new StringBuilder(512);
            IBizObj criterionObject = null;
            if (info.containsField("criteria")) criterionObject = info.get("criteria") as IBizObj;


            sqlBuilder.Append(
			@"
		SELECT id FROM eComSalesOrders WHERE id=@id
	");
            // The SQL text is passed through resMgr.resolve with info as a dictionary, so resource
            // placeholders can be filled from info. The @id value is bound separately as a
            // parameter.
            return App.resMgr.resolve(sqlBuilder.ToString(), new NameAddressSupportDictionaryWrapper(info));
        }

        public class eComSalesOrderFormatter : AdoNetFormatter
        {
            protected override NodeInfoDictionary ChildNodes { get { return m_childNodes;}}
            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
            protected IBizObjDefinition m_bizObjDefinition = null;

            public eComSalesOrderFormatter()
            {
                m_bizObjType = "{0}";
            }

            /// <summary>
            /// Schema mapping and object creation happen only on the first row. populateBizObj
            /// always returns true, so the loop ends at the end of the data or at the _maxRows cap.
            /// For example, _maxRows 1 stops after one row, while -1 or an absent field sets no
            /// cap.
            /// </summary>
            public object format(INameAddressSupport info, IDataReader reader)
            {
                int maxRows = -1,  maxRowCount = 0;

                bool gotRows = false;
                int rows = 0;

                if (info.containsField("_maxRows")) maxRows = (int) info.get("_maxRows");

                while (reader.Read())
                {
                    if (!gotRows)
                    {
                        mapFieldsFromDataReader(reader.GetSchemaTable());
                        m_currentBizObj = createBizObj(info, reader);
                        if (m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;
                        gotRows = true;
                    }

                    if (!populateBizObj(reader, false, info)) break;
                    ++rows;

                    if ((maxRows > 0 && ++maxRowCount == maxRows)) break;
                }

                return rows > 0 ? m_currentBizObj : null;
            }

            protected override bool RequiresParentName
            {
                get
                {
                    return false;
                }
            }

            /// <summary>
            /// With no mapped columns there is nothing to copy, so true is returned at once.
            /// </summary>
            public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
            {
                if (m_dataReaderFields.Count == 0) return true;

                IComparable key = makeNodeKey(reader);

                // Fields are copied only when the ID differs from the last row's, or the parent
                // key changed, or no key is stored yet. A null key counts as unchanged once a key
                // is stored.
                bool keyChanged = ((LastNodeKey == null || parentKeyChanged) || (key != null && key.CompareTo(LastNodeKey) != 0));
                if (keyChanged)
                {
                    LastNodeKey = key;
                    processFields(reader);
                }


                if (m_currentBizObj != null)
                {
                    // Child formatters see every row, even when the ID repeats, so they can
                    // collect their own nested data.
                    foreach (AdoNetFormatter formatter in ChildNodes.Values)
                        formatter.populateBizObj(reader, keyChanged, info);
                }

                if (keyChanged && m_currentBizObj != null)
                {
                    // Clearing dirty flags and isNew makes the loaded object look freshly read
                    // rather than edited or new.
                    m_currentBizObj.clearDirtyFlags();
                    m_currentBizObj.isNew = false;
                }

                return true;
            }

            protected IComparable makeNodeKey(IDataReader reader)
            {
                // Reads the ID column at its mapped reader index and converts it through the
                // field's factory type. A DBNull gives a null key.
                object obj = reader.GetValue(getField("ID").ReaderIndex);
                obj = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, obj);
                return obj is DBNull ? null : (IComparable)obj;
            }

            protected override string UpperName { get { return "ECOMSALESORDER"; } }
            /// <summary>
            /// The definition is fetched once and cached; format may also fill it from the first
            /// object it creates.
            /// </summary>
            protected override IBizObjDefinition BizObjType { get { if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition(@"eComSalesOrder"); return m_bizObjDefinition; } }

            protected void customProcessBizObj(IBizObj obj, IDataReader reader)
            {
                return;
            }
            protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
            {
                IBizObj obj = null;

                obj = App.bizObjMgr.create(@"eComSalesOrder");

                return obj;
            }
        }
    }
}
