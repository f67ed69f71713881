/*
 * Looks up an article's id by its unique title, company id and tree name, and returns it as an
 * Article business object or null. execute gets a connection item, builds a fixed SELECT through
 * createSql, binds three parameters read from the request info, and hands the open reader to the
 * nested ArticleFormatter. The formatter maps reader columns on the first row, creates one Article
 * object and fills it row by row, keyed on the ID column. Errors whose message starts with
 * "General network error" repeat the whole attempt on a fresh connection, up to the connection's
 * retry count.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Security;

using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Data access command whose Formatter override returns the ArticleFormatter held in
	/// m_formatter, which execute also calls directly.
	/// </summary>
	public class GetArticleIdByUniqueTitleDataAccess : AdoNetDataAccess
	{
		protected override AdoNetFormatter Formatter
		{
			get {return m_formatter;}
		}
		protected ArticleFormatter m_formatter = new ArticleFormatter();
		
		public GetArticleIdByUniqueTitleDataAccess()
		{
		}

        /// <summary>
        /// Each loop pass is a complete attempt: it fetches a connection, builds the command and
        /// its parameters, and runs the reader. The finally block disposes the command and releases
        /// the connection at the end of every pass, whether it returned, threw or retried.
        /// </summary>
        public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem conn = null;
			SqlDbType pType;
			IDbDataParameter pParam;
			Object pValue;
			int retries = 0;
			int execCount = 0;
			sqql = "";
			SqlCommand cmd = null;

			while (true)
			{
				try
				{
					// When info carries a "_transaction" field, that value is used as the lookup
					// context instead of info itself.
					conn = App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info) as IConnectionItem;
					if (conn == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
            
					// Read on every pass, so the limit comes from the connection item obtained in
					// that attempt.
					retries = conn.retryCount;
					cmd = conn.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					// SqlCommand.CommandTimeout is in seconds.
					cmd.CommandTimeout = 130;
					cmd.Transaction = conn.ConnectionTrans as SqlTransaction;
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
			
					// The SQL is written back only when the caller has already placed a "_sqql"
					// field in info.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);

					// Each parameter is typed through a factory nickname, given size 0 and filled
					// from info with "externalTrusted". Business objects and lists are sent as
					// their Xml, and a null value becomes DBNull.
					pType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					pParam = cmd.Parameters.Add("@uniqueTitle", pType, 0);

					pValue = info.get("uniqueTitle", "externalTrusted");
					if (pValue is IBizObj)
						pValue = ((IBizObj)pValue).Xml;
					else if (pValue is IBizObjList)
							pValue = ((IBizObjList)pValue).Xml;
					pParam.Value = pValue == null ? DBNull.Value : pValue;

					pType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					pParam = cmd.Parameters.Add("@treeName", pType, 0);

					pValue = info.get("treeName", "externalTrusted");
					if (pValue is IBizObj)
						pValue = ((IBizObj)pValue).Xml;
					else if (pValue is IBizObjList)
							pValue = ((IBizObjList)pValue).Xml;
					pParam.Value = pValue == null ? DBNull.Value : pValue;

					pType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					pParam = cmd.Parameters.Add("@companyId", pType, 0);

					pValue = info.get("companyId", "externalTrusted");
					if (pValue is IBizObj)
						pValue = ((IBizObj)pValue).Xml;
					else if (pValue is IBizObjList)
							pValue = ((IBizObjList)pValue).Xml;
					pParam.Value = pValue == null ? DBNull.Value : pValue;

					try
					{
						using (IDataReader reader = cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					}
					catch (Exception e)
                    {
						// Only this message prefix is retried. Example with retryCount 2: the
						// first two failures raise execCount to 1 and 2 and continue; a third
						// makes 3 > 2 and throws, so at most three attempts run.
						if (e.Message.StartsWith("General network error"))
						{
							// Releasing here and clearing conn keeps the finally block from
							// releasing the same item a second time before the next pass.
							conn.release();
							conn = null;
							++execCount;
							if (execCount > retries)
                                throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
							continue;
						}
						else
                        {
                            throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);
                        }
                    }
				}
				catch (Exception e)
                {
					// Any exception from this try block, including the data command errors thrown
					// above, reaches the caller wrapped in this exception.
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, e);
				}
				finally
				{
					if (cmd != null)
						cmd.Dispose();
					
					if (conn != null)
						conn.release();
				}
			}
		}
		
		#region Private methods

		/// <summary>
		/// Performs the same binding steps that execute does inline. The parameter is named "@" +
		/// dbName, typed from paramTypeStr, and takes its value from the info field called name,
		/// using Xml for business objects and DBNull for null.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			var paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			var param = cmd.Parameters.Add("@" + dbName, paramType);

			object val = info.get(name, "externalTrusted");
			if (val is IBizObj)
				val = ((IBizObj)val).Xml;
			else if (val is IBizObjList)
					val = ((IBizObjList)val).Xml;
			param.Value = val == null ? DBNull.Value : val;
		}
		
		/// <summary>
		/// Builds the fixed query that joins Articles to ObjectTreeCounts on the article id and
		/// filters by the three parameters execute binds. Each matching pair of article and tree
		/// count rows yields one result row.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sql = new StringBuilder(512);
			IBizObj criteria = null;

			if (info.containsField("criteria")) 
				criteria = info.get("criteria") as IBizObj;

			sql.Append(
@"
SELECT        a.id, tc.treeName
FROM            Articles AS a INNER JOIN
                         ObjectTreeCounts as tc ON a.id = tc.objectId
WHERE        (a.uniqueTitle = @uniqueTitle) AND (a.companyId = @companyId) AND (tc.treeName = @treeName)
	");

			// The text is passed through App.resMgr.resolve with info wrapped as a dictionary, and
			// the resolved string is what execute uses as CommandText.
			return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
		#endregion

        /// <summary>
        /// Turns the reader rows into a single Article business object, using the ID column to tell
        /// when a new article starts.
        /// </summary>
        public class ArticleFormatter : AdoNetFormatter
        {

            #region Implement AdoNetFormatter

            protected override NodeInfoDictionary ChildNodes
            {
                get { return m_childNodes; }
            }
            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
            protected IBizObjDefinition m_bizObjDefinition = null;

            public ArticleFormatter()
            {
                m_bizObjType = @"{0}";
            }

            /// <summary>
            /// A _maxRows value above zero caps the rows processed: with 1, the loop stops after
            /// the first row, while zero, a negative value or no field means no cap. Only one
            /// Article object is created, on the first row, after the columns are mapped from the
            /// schema table. The shown populateBizObj always returns true, so otherwise the loop
            /// ends when the reader runs out. No rows gives null.
            /// </summary>
            public object format(INameAddressSupport info, IDataReader reader)
            {
                int iMaxRows = -1;
                if (info.containsField("_maxRows"))
                    iMaxRows = (int)info.get("_maxRows");

                bool gotRows = false;
                int i = 0;
                while (reader.Read())
                {
                    if (!gotRows)
                    {
                        mapFieldsFromDataReader(reader.GetSchemaTable());

                        m_currentBizObj = createBizObj(info, reader);
                        if (m_bizObjDefinition == null)
                            m_bizObjDefinition = m_currentBizObj.type;
                        gotRows = true;
                    }

                    if (!populateBizObj(reader, false, info))
                        break;

                    ++i;
                    if (iMaxRows > 0 && i >= iMaxRows)
                    {
                        break;
                    }
                }

                return i > 0 ? m_currentBizObj : null;
            }

            protected override bool RequiresParentName
            {
                get { return false;  }
            }

            public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
            {
                // With no mapped reader columns there is nothing to copy, so the row is accepted
                // unchanged.
                if (m_dataReaderFields.Count == 0)
                    return true;

                IComparable nodeKey = makeNodeKey(reader);
                // A key change is forced on the first row or when the parent reports one;
                // otherwise it needs a non-null ID that differs from the last one. Example: IDs 5,
                // 5, then 7 process fields on the first and third rows only, and a null ID never
                // counts as a change.
                bool nodeKeyChanged = (LastNodeKey == null || parentKeyChanged) ? true : (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);
                
                // We need to track if node keys changed to ignore duplicates in the parent bizz ojb in certain cases.
                //  We don't always want to ignore duplicates in the parent however.
                if (nodeKeyChanged)
                {
                    LastNodeKey = nodeKey;
                    processFields(reader);
                }

                // Child formatters receive every row, together with whether this node's key
                // changed.
                if (m_currentBizObj != null)
                {
                    foreach (AdoNetFormatter node in ChildNodes.Values)
                    {
                        node.populateBizObj(reader, nodeKeyChanged, info);
                    }
                }
                // After a new key is loaded, the object is marked clean and not new.
                if (nodeKeyChanged && m_currentBizObj != null)
                {
                    m_currentBizObj.clearDirtyFlags();
                    m_currentBizObj.isNew = false;
                }

                return true;
            }
            
            /// <summary>
            /// Converts the reader's ID column value with the field factory for that field's type.
            /// DBNull yields null, which populateBizObj treats as no key change except on the first
            /// row.
            /// </summary>
            protected IComparable makeNodeKey(IDataReader reader)
            {
                var value = reader.GetValue(getField("ID").ReaderIndex);
                if (!(value is DBNull))
                {
                    return (IComparable)BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, value);
                }
                else return null;
            }


            protected override string UpperName
            {
                get { return "ARTICLE"; }
            }

            /// <summary>
            /// Fetches the "Article" definition lazily, unless format has already recorded the type
            /// of the object it created.
            /// </summary>
            protected override IBizObjDefinition BizObjType
            {
                get
                {
                    if (m_bizObjDefinition == null)
                        m_bizObjDefinition = App.bizObjMgr.getDefinition("Article");
                    return m_bizObjDefinition;
                }
            }
            protected void customProcessBizObj(IBizObj obj, IDataReader reader)
            {
            }

            /// <summary>
            /// Always creates a new "Article" and does not consult info or reader.
            /// </summary>
            protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
            {
                IBizObj obj = null;

                obj = App.bizObjMgr.create("Article");

                return obj;
            }
            #endregion Implement AdoNetFormatter
        }
    }
}
