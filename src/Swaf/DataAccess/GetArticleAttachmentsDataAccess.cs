/*
 * Runs one parameterised SELECT that loads the file attachment rows whose fileGroupId equals the
 * groupId in the request info, and turns them into a list of ArticleFileAttachment business
 * objects. execute gets a connection item, builds the SQL through createSql, binds @groupId and
 * passes the open reader to the nested formatter. The formatter creates one business object for
 * each new ID value it reads and returns the list. Errors whose message starts with "General
 * network error" release the connection and repeat the whole sequence, up to the connection's
 * retryCount.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Data;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
    public class GetArticleAttachmentsDataAccess : AdoNetDataAccess
    {
        protected override AdoNetFormatter Formatter { get{ return m_formatter;}}
        /// <summary>
        /// One formatter instance serves every execute call on this object, and each format call
        /// replaces its list.
        /// </summary>
        protected ArticleFileAttachmentFormatter m_formatter = new ArticleFileAttachmentFormatter();

        public GetArticleAttachmentsDataAccess(): base()
        {
            
        }

		/// <summary>
		/// Returns the formatter's list, and reports the generated SQL through sqql and the command
		/// through cmdx. The finally block has already disposed that command when the method
		/// returns.
		/// </summary>
		public override object execute(INameAddressSupport info, out String sqql, out IDbCommand cmdx)
		{
            IConnectionItem connItem = null;

			SqlDbType sdt;
			IDbDataParameter parm;
            object result;
			sqql = "";
            // Example: with retryCount 2, the third network error makes retryCurCount 3, which is
            // greater than 2, so it throws; that allows three attempts in all.
            int retryCount = 0;
            int retryCurCount = 0;
            SqlCommand cmd = null;
            cmdx = cmd;

            while (true)
            {

                try
                {
                    // When info carries a _transaction entry, the connection is looked up against
                    // that entry instead of info, so the query joins the caller's transaction.
                    connItem = App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"),
                        (info.containsField("_transaction")?info.get("_transaction"):info)) as IConnectionItem;

                    if (connItem == null)
                        throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);

                    retryCount = connItem.retryCount;

                    cmd = connItem.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;
                    cmd.CommandTimeout = 10;
                    // A SqlCommand on a connection with an open transaction must be given that
                    // transaction, or execution fails.
                    cmd.Transaction = (SqlTransaction)connItem.ConnectionTrans;

                    

                    sqql = createSql(info, cmd);
                    cmd.CommandText = sqql;
                    try
                    {
                        // The SQL text is written back only when the caller has already placed an
                        // _sqql field in info.
                        if (info.containsField("_sqql"))
                            info.put("_sqql", sqql);
                        sdt = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(
                                   "UniqueIdentifier");
                        // This name must match the @groupId placeholder in the text that createSql
                        // builds.
                        parm = cmd.Parameters.Add("@groupId", sdt, 0);

                        // Business objects and lists are bound as their Xml text. A missing value
                        // becomes DBNull, and under the default ANSI_NULLS setting the WHERE
                        // equality then matches no rows.
                        object idField = info.get("groupId", "externalTrusted");
                        if (idField is IBizObj)
                            idField = ((Swaf.Container.INameAddressSupport)idField).Xml;
                        else if (idField is IBizObjList)
                            idField = ((IBizObjList)idField).Xml;

                        parm.Value = idField == null ? DBNull.Value : idField;

  
                        using (IDataReader idr = cmd.ExecuteReader())
                        {

                            result = m_formatter.format(info, idr);
                        }

                        return result;

                    }
                    catch (Exception ex)
                    {
                        // Only a network failure, found by its message prefix, is retried. The
                        // connection is released and set to null so that finally does not release
                        // it again, and continue still runs finally, which disposes the command
                        // before the next pass.
                        if (ex.Message.StartsWith("General network error"))
                        {
                            connItem.release();
                            connItem = null;

                            ++retryCurCount;
                            if (retryCurCount > retryCount)
                                throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, ex);
                            else
                                continue;
                        }
                        throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, ex);
                    }
                }
                catch (Exception ex)
                {
                    // This catch also receives the DataRequestExceptions thrown in the inner
                    // catch, so every failure leaves the method wrapped under this message.
                    throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
                }
                finally
                {
                    // Runs on every exit from the try block, including the return and the
                    // continue.
                    if (cmd != null)
                        cmd.Dispose();
                    if (connItem != null)
                        connItem.release();
                }
            }
		}

		protected void addParameter(SqlCommand cmd, String name, String dbName, String paramTypeStr, INameAddressSupport info)
		{
			SqlDbType sdt = ( SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(
											paramTypeStr);
			IDbDataParameter parm = cmd.Parameters.Add("@" + dbName, sdt);

			object val = info.get(name, "externalTrusted");
			if(val is IBizObj)
				val = ((Swaf.Container.INameAddressSupport)val).Xml;
			else if(val is IBizObjList)
				val = ((IBizObjList)val).Xml;

			parm.Value = val == null ? DBNull.Value : val;
		}

        protected String createSql(INameAddressSupport info, SqlCommand cmd)
		{
				StringBuilder sql = new StringBuilder(512);

				IBizObj criteria = null;
				if(info.containsField("criteria"))
					criteria = info.get("criteria") as IBizObj;

			sql.Append(@"
	  SELECT id, fileGroupId, filePathName, fileCacheName, description
	  FROM
	  ArticleFileAttachments
	  WHERE
		fileGroupId = @groupId;
  ");

			// Resolves the fixed query text through the resource manager with info wrapped as a
			// dictionary, so any macros in the text are filled from info fields.
			return App.resMgr.resolve(sql.ToString(), new Swaf.Container.NameAddressSupportDictionaryWrapper(info));
		}

        public class ArticleFileAttachmentFormatter : AdoNetFormatter
        {
            protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
            protected IBizObjDefinition m_bizObjDefinition = null;
            private IBizObjList m_list;

            public ArticleFileAttachmentFormatter()
            {
                m_bizObjType = @"{0}";
            }
            
            /// <summary>
            /// formats the data to be returned
            /// </summary>
            public Object format(INameAddressSupport info, IDataReader reader)
            {
                // A _maxRows of zero or less, or no _maxRows field at all, leaves the row count
                // unlimited.
                int maxRows = -1;
                bool isFieldMapped = false;
                int rowCounter;

                if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");

                    isFieldMapped = false;

        			m_list = App.bizObjMgr.createList( @"ArticleFileAttachment");
                    if ( m_bizObjDefinition == null)
						m_bizObjDefinition = m_list.objectType;

                    rowCounter = 0;

                    while (reader.Read())
                    {
                        // Columns are mapped from the schema table on the first row only. An empty
                        // result maps nothing and returns the empty list.
                        if (!isFieldMapped)
                        {
                            mapFieldsFromDataReader(reader.GetSchemaTable());
                            isFieldMapped = true;
                        }

                        // populateBizObj returns true on every path, so the loop ends only at the
                        // last row or at maxRows.
                        if (!this.populateBizObj(reader, false, info))
                            break;
                        ++rowCounter;
						// rowCounter counts reader rows, not objects. With _maxRows 3 and rows
						// whose IDs are A, A, B, reading stops after the third row with two
						// objects in the list.
						if(maxRows > 0 && rowCounter >= maxRows)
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

            public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
            {
                // With no mapped columns there is nothing to read, and the row is treated as
                // handled.
                if (m_dataReaderFields.Count == 0) 
                    return true;

                IComparable tmpNodeKey = makeNodeKey(reader);

                // The row starts a new object when no key has been seen yet, when the parent key
                // changed, or when this row's key differs from the last one. Example: IDs A, A, B
                // give true, false, true.
                bool nodeKeyChanged =
                    !(this.LastNodeKey != null && !parentKeyChanged) ||
                    (tmpNodeKey != null && tmpNodeKey.CompareTo(this.LastNodeKey) != 0);
                if (nodeKeyChanged)
                {
                    // A null key, which comes from a DBNull ID, creates no new object.
                    if (tmpNodeKey != null)
                    {
                        this.LastNodeKey = tmpNodeKey;                        

                        m_currentBizObj = this.createBizObj(info, reader);
                        processFields(reader);
                    }
                }
                if (null != m_currentBizObj)
                {

                    foreach (AdoNetFormatter afmt in this.ChildNodes.Values)
                    {
                        afmt.populateBizObj(reader, nodeKeyChanged, info);
                    }
                }

                // The object is added once, on the row that created it, so repeated rows with the
                // same ID do not duplicate it.
                if (nodeKeyChanged && m_currentBizObj != null)
                    m_list.Add(m_currentBizObj);

                if (nodeKeyChanged && m_currentBizObj != null)
                {
                    // Objects that were just loaded are marked unchanged and not new, so saving
                    // them does not treat them as inserts.
                    m_currentBizObj.clearDirtyFlags();
               		m_currentBizObj.isNew = false;
                }
                return true;
            }

            protected IComparable makeNodeKey(IDataReader reader)
            {
                object rv;
                // The key is read from the mapped ID column and converted by that field's factory
                // type. A DBNull result becomes null.
                rv = reader.GetValue(getField("ID").ReaderIndex);
                rv = BaseBizObj.BizObjFieldFactory.createFromNickName( getField("ID").FieldType.FactoryType, rv);
                return (rv is DBNull) ? null : (IComparable)rv;
            }
            protected override string UpperName { get { return @"ARTICLEFILEATTACHMENT"; } }

            protected override IBizObjDefinition BizObjType
            {
                get
                {
                    // Loads the definition on first use unless format has already set it from the
                    // list's objectType.
                    if( m_bizObjDefinition == null)
                        m_bizObjDefinition = App.bizObjMgr.getDefinition(@"ArticleFileAttachment");
                    return m_bizObjDefinition;

                }
            }

            protected void customProcessBizObj( IBizObj obj, IDataReader reader)
            {
            }

            /// <summary>
            /// Returns an empty ArticleFileAttachment; processFields fills its fields from the
            /// current row afterward.
            /// </summary>
            protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
            {
                IBizObj obj = null;
         
                obj = App.bizObjMgr.create(@"ArticleFileAttachment");

                return obj;
            }
        }
    }
}
