/*
 * Loads one article content filter record for a given user group and article type, and returns it
 * as a business object, or null when no row matches. The execute method gets a connection, joining
 * the caller's transaction when one is supplied. It then builds the query with createSql, binds
 * the two parameters and passes the reader to the nested formatter. The formatter maps the columns
 * on the first row and fills a single object keyed by its ID column. When an error message starts
 * with "General network error", the loop releases the connection and tries again, up to that
 * connection's retry count.
 */
using System;
using System.Text;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;
using System.Data;
using System.Data.SqlClient;


namespace Swaf.DataAccess
{
	public class GetArticleContentFilterDataAccess : AdoNetDataAccess
    {
        protected override AdoNetFormatter Formatter
        {
            get { return m_formatter; }
        }
        /// <summary>
        /// The base class gets this same formatter instance through the Formatter override, and
        /// every call to execute on this object reuses it.
        /// </summary>
        protected ArticleContentFilterFormatter m_formatter = new ArticleContentFilterFormatter();

        public GetArticleContentFilterDataAccess()
        {
            
        }



        public override object execute(INameAddressSupport info, out string sqql, out System.Data.IDbCommand cmdx)
        {
            IConnectionItem conn = null;
			SqlDbType paramType;
			IDbDataParameter parm;
			object val;

			int retryCount = 0;
			int currentCount = 0;

            sqql = "";

            SqlCommand cmd = null;

            while (true)
            {
                try
                {
                    // If info carries a "_transaction" field, that value is the lookup context, so
                    // the command uses the caller's connection and transaction; otherwise info
                    // itself is the context.
                    conn = App.appData.get(App.resMgr.resolve(@"DB.$ArticleDBConnection$"), info.containsField("_transaction") ? info.get("_transaction"): info) as IConnectionItem;
                    if( conn == null ) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);

                    // The limit is read from each connection handed out, so a retry uses the count
                    // of the connection it gets.
                    retryCount = conn.retryCount; 

                    cmd = conn.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;

                    // CommandTimeout is in seconds, so a query running longer than 10 seconds
                    // fails.
                    cmd.CommandTimeout = 10;
                    cmd.Transaction = conn.ConnectionTrans as SqlTransaction;

                    sqql = createSql(info, cmd);
                    cmd.CommandText = sqql;
                    // The SQL text is written back only when the caller already supplied a "_sqql"
                    // field.
                    if(info.containsField("_sqql")) info.put("_sqql",sqql);
                    #region @userGroupId
						// The nickname is turned into a SqlDbType by the factory; business objects
						// and lists are bound as their Xml, and null becomes DBNull.
						paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier") ;
						parm = cmd.Parameters.Add("@userGroupId", paramType);
						val = info.get("userGroupId", "externalTrusted");
						if(val is BizObj.IBizObj)
						{
							val = (val as IBizObj).Xml;
						}
						else if(val is BizObj.IBizObjList)
						{
							val = (val as IBizObjList).Xml;
						}
						
						parm.Value = (val == null) ? DBNull.Value : val;

						#endregion 

						#region @articleType
						paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("VarChar") ;
						parm = cmd.Parameters.Add("@articleType", paramType);
						val = info.get("articleType", "externalTrusted");
						if(val is BizObj.IBizObj)
						{
							val = (val as IBizObj).Xml;
						}
						else if(val is BizObj.IBizObjList)
						{
							val = (val as IBizObjList).Xml;
						}
						
						parm.Value = (val == null) ? DBNull.Value : val;

						#endregion 

                    try
                    {
                        // The using block disposes the reader before the finally block disposes
                        // the command.
                        using (IDataReader rdr = cmd.ExecuteReader())
                            return m_formatter.format(info, rdr);
                    }
                    catch (Exception ex)
                    {
                        // Only errors whose message starts with this prefix are retried. With
                        // retryCount 2, the first and second failures retry, and the third makes
                        // currentCount 3, which is greater than 2, so it throws after three
                        // attempts in all.
                        if (ex.Message.StartsWith("General network error"))
                        {
                            // conn is set to null after release so the finally block, which runs
                            // on continue, doesn't release it a second time.
                            conn.release();
                            conn = null;

                            ++currentCount;

                            if (currentCount > retryCount)
                                throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, ex);

                            continue;
                        }

                        throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, ex);
                    }
                }
                catch (Exception e)
                {
                    throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
                }
                finally
                {
                    if (cmd != null) cmd.Dispose();
                    if (conn != null) conn.release();
                }
            }

        }


      	 /// <summary>
      	 /// Performs the same binding as the inline regions in execute, for any field: it reads
      	 /// info[name], binds it to "@" + dbName with the nicknamed type, converts business objects
      	 /// to Xml and maps null to DBNull.
      	 /// </summary>
      	 protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType;
			IDbDataParameter parm;
			object val;

			paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr) ;
			parm = cmd.Parameters.Add("@" + dbName, paramType);
			val = info.get(name, "externalTrusted");
			if(val is BizObj.IBizObj)
			{
				val = (val as IBizObj).Xml;
			}
			else if(val is BizObj.IBizObjList)
			{
				val = (val as IBizObjList).Xml;
			}
			
			parm.Value = (val == null) ? DBNull.Value : val;

		}

      	/// <summary>
      	/// Produces a fixed query filtered on both bound parameters, then runs the text through the
      	/// resource manager's resolve with info wrapped as a dictionary before it is returned.
      	/// </summary>
      	protected string createSql(INameAddressSupport info, SqlCommand cmd)
        {
            StringBuilder sql = new StringBuilder(512);

			IBizObj bizObj = null;
			if (info.containsField("criteria")) bizObj = info.get("criteria") as IBizObj;


            sql.Append(
                    @"
		SELECT        id, userGroupId, articleType, stripDisallowedAndSave, wordReplacementFile, allowNothingButSpecified, allowClientScripts, allowIFrames, allowFlashObjects,
		allowYouTubeFlashObjects, allowOtherObjects, allowTables, allowExternalAnchors, allowExternalImages, allowPBUIH, allowLists
		FROM            ArticleContentFilters
		WHERE        (userGroupId = @userGroupId AND articleType = @articleType)
	");

            return App.resMgr.resolve(sql.ToString(), new NameAddressSupportDictionaryWrapper(info));

        }


        #region class ArticleContentFilterFormatter
        public class ArticleContentFilterFormatter : AdoNetFormatter
        {
            protected override NodeInfoDictionary ChildNodes
            {
                get { return m_childNodes; }
            }
            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

			protected BizObj.IBizObjDefinition m_bizObjDefinition = null;

			public ArticleContentFilterFormatter()
                : base()
            {
                m_bizObjType = "{0}";
            }


            /// <summary>
            /// A "_maxRows" value of zero or less, or no such field, means every row is read. The
            /// result is the formatter's current object if at least one row was processed.
            /// </summary>
            public object format(INameAddressSupport info, IDataReader reader)
            {
                int maxRows = -1;
                

                if (info.containsField("_maxRows"))
                    maxRows = (int)info.get("_maxRows");


                bool headersMapped = false;
                int fetchedRowCount = 0;

                while (reader.Read())
                {
                    if (!headersMapped)
                    {
                        // The column mapping and the single result object are set up once, on the
                        // first row. Later rows with a different ID overwrite the fields of that
                        // same object, so rows with IDs 5 then 7 leave the values from row 7.
                        mapFieldsFromDataReader(reader.GetSchemaTable());
                        m_currentBizObj = createBizObj(info, reader); 
			if( m_bizObjDefinition == null )
				m_bizObjDefinition = m_currentBizObj.type;	
                        headersMapped = true;
                    }

                    // The override below always returns true, so the loop ends only when rows run
                    // out or the _maxRows limit is reached.
                    if (!populateBizObj(reader, false, info))
                        break;

                    ++fetchedRowCount;
                    if (maxRows > 0 && fetchedRowCount >= maxRows)
                        break;
                }

                return (fetchedRowCount > 0) ? m_currentBizObj : null;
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


                // With no mapped columns there is nothing to copy, and reading continues.
                if (m_dataReaderFields.Count == 0) return true;

                IComparable newKey = makeNodeKey(reader);

                // The first row counts as a change because LastNodeKey is still null. After that,
                // a row with a null key never counts as a change.
                bool nkChange = (LastNodeKey == null || parentKeyChanged) ? true :
                    (newKey != null) && (newKey.CompareTo(LastNodeKey) != 0);

                if (nkChange)
                {
                    LastNodeKey = newKey;
                    processFields(reader);
                }

				if( m_currentBizObj != null )
				{
					// Child formatters receive nkChange as their parentKeyChanged, so they restart
					// whenever this record's key changes.
					foreach(AdoNetFormatter childFormatter in ChildNodes.Values )
						childFormatter.populateBizObj(reader, nkChange, info);
				}

                if (nkChange && m_currentBizObj != null)
                {
                    // After loading, the object is marked clean and not new, so the values just
                    // read are not treated as pending changes.
                    m_currentBizObj.clearDirtyFlags();
                    m_currentBizObj.isNew = false;
                }

                return true;
            }



           
            protected IComparable makeNodeKey(IDataReader reader)
            {
                // The raw ID value is converted through the field factory using the ID field's
                // factory type; DBNull becomes a null key.
                object val = reader.GetValue(getField("ID").ReaderIndex);
                
			val = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
			
                return (val is DBNull) ? null : (IComparable) val;
            }

            protected override string UpperName
            {
                get { return "ARTICLECONTENTFILTER"; }
            }

            protected override BizObj.IBizObjDefinition BizObjType
            {
                get
                {
					// The definition is fetched once and cached. format also fills this field from
					// the type of the first object it creates.
					if( m_bizObjDefinition == null )
						m_bizObjDefinition = App.bizObjMgr.getDefinition("ArticleContentFilter");
					
                    return m_bizObjDefinition;
					
                }
            }

            protected void customProcessBizObj(IBizObj obj, IDataReader reader)
            {

            }



		/// <summary>
		/// Creates a fresh, empty ArticleContentFilter each time it is called; info and reader are
		/// not used.
		/// </summary>
		protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
		{
			 IBizObj bizObj = null;

			bizObj = App.bizObjMgr.create("ArticleContentFilter");

			return bizObj;

		}


        }
        #endregion
    }
}
