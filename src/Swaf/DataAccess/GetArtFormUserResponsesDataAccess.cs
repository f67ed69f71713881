/*
 * Loads the form responses stored for one company's articles, newest first, and turns the rows
 * into a list of ArticleForm business objects. execute gets a connection from application data,
 * builds the SQL through createSql and binds the company id. It then hands the open reader to the
 * ArticleFormFormatter held by the data access object. That formatter starts a new ArticleForm
 * whenever the response ID changes. On every row it also lets its two child formatters fill the
 * article and user objects held inside the current ArticleForm. On a general network error,
 * execute releases the connection and repeats the whole attempt until the connection's retry count
 * is used up.
 */
using System;
using Swaf;
using Swaf.DataAccess;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;
using System.Collections;
using System.Data;
using System.Text;
using Swaf.BizObj;
using System.Data.SqlClient;

using Swaf.DataAccess;

namespace Swaf.DataAccess 
{
	/// <summary>
	/// Runs the article form responses query. One formatter is created with each instance and used
	/// by every execute call on it.
	/// </summary>
	public class GetArtFormUserResponsesDataAccess:AdoNetDataAccess
	{
	    /// <summary>
	    /// The Formatter property returns this same instance, so it and execute work with the same
	    /// root formatter.
	    /// </summary>
	    protected ArticleFormFormatter m_formatter = new ArticleFormFormatter();
	    
	    protected override AdoNetFormatter Formatter 
	    {
	        get 
	        {
	            return this.m_formatter;
	        }
	    }
	 
	    /// <summary>
		/// Class Constructor
		/// </summary>
		public GetArtFormUserResponsesDataAccess()
		{
        }

    	/// <summary>
		/// Query Execution
		/// </summary>
		/// <param name="info">A NameAddressSupport instance passed into the query.</param>
		/// <param name="sqql">An output parameter for the SQL text of the query.</param>
		/// <param name="cmdx">An output parameter for the command that executes the query.</param>
		/// <returns>An object containing the query results</returns>
		public override Object execute( INameAddressSupport info, out string sqql, out IDbCommand cmdx) 
		{
		    // conn, retry and cnt are declared outside the loop so their values survive a retry
		    // pass; cnt counts network failures across attempts.
		    IConnectionItem conn = null;
            int retry = 0;
            int cnt = 0;
		    sqql = "";
			SqlCommand cmd = null;

			while(true)
			{
				try
				{
					// The connection item is looked up under the resolved name. The _transaction
					// value is passed as context when info has that field; otherwise info itself
					// is passed.
					conn = App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"),(info.containsField("_transaction"))? info.get("_transaction") : info ) as IConnectionItem;
				    if (conn == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.");
					retry = conn.retryCount;
					cmd = conn.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					// CommandTimeout is in seconds, so each attempt may run for up to 10 seconds.
					cmd.CommandTimeout = 10;
					// The transaction comes from the connection item and is cast to
					// SqlTransaction, so it must be a SQL Server transaction or null.
					cmd.Transaction = (SqlTransaction) conn.ConnectionTrans;
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					// The generated SQL is written back only when the caller has already put a
					// _sqql field into info.
					if (info.containsField("_sqql")) info.put("_sqql", sqql);
					// The SqlDbType is obtained by nickname through the application factory rather
					// than named directly.
					SqlDbType pType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					IDbDataParameter p1 = cmd.Parameters.Add("@companyId", pType, 0);
					// companyId is read with the externalTrusted qualifier. Business objects and
					// lists are bound as their Xml, and a missing value becomes DBNull. A DBNull
					// companyId compares as unknown in the WHERE clause under ANSI null handling,
					// so no rows match.
					var p1val = info.get("companyId", "externalTrusted");
					if (p1val is IBizObj) p1val = ((IBizObj) p1val).Xml;
					else if (p1val is IBizObjList) p1val = ((IBizObjList) p1val).Xml;
					p1.Value = p1val == null ? (object) DBNull.Value : p1val;

					try
					{
						// The reader is disposed before the result is returned; the finally block
						// then disposes the command and releases the connection.
						using (IDataReader rdr =  cmd.ExecuteReader())
						{
							return m_formatter.format(info,rdr);
						}
					}
					catch (Exception e)
					{
						// Only errors whose message starts with this text are retried; every other
						// execution error is wrapped and rethrown at once.
						if (e.Message.StartsWith("General network error"))
						{
							// The connection is released here and then set to null, so the finally
							// block does not release it a second time.
							conn.release();
							conn = null;
							++cnt;
							// With retryCount 2, the first and second network failures loop again
							// and the third throws, giving three attempts in all.
							if (cnt > retry) 
								throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, e);
							// continue still passes through the finally block, which disposes this
							// command; the next pass fetches a new connection and builds a new
							// command.
							continue; // try again
						}
						else
							throw new DataRequestException(this.GetType().Name,"Error executing data command" + sqql, e);
					}
				}
				catch (Exception ex)
				{
					// Every exception raised in the outer try is wrapped again here with the setup
					// message. This includes the DataRequestException thrown by the inner handler.
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				}
				finally
				{
					// This block runs on return, on throw and on continue alike.
					if (cmd != null) cmd.Dispose();
					if (conn != null) conn.release();
				}
			}
	    }


            
        /// <summary>
        /// Binds one value using the same rules as companyId in execute. The value is read from
        /// info under name, while the parameter is called "@" plus dbName. No size is given for the
        /// parameter.
        /// </summary>
        protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
        {
                    SqlDbType pType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
                    IDbDataParameter srcParam = cmd.Parameters.Add("@" + dbName, pType);
                    var val = info.get(name, "externalTrusted");
                    if (val is IBizObj) val = ((IBizObj) val).Xml;
                    else if (val is IBizObjList) val = ((IBizObjList) val).Xml;
                    srcParam.Value = val == null ? (object) DBNull.Value : val;
                }

                    /// <summary>
                    /// Returns fixed query text after passing it through App.resMgr.resolve with
                    /// info wrapped as a dictionary. Any placeholders in the text are therefore
                    /// resolved against info.
                    /// </summary>
                    protected string createSql(INameAddressSupport info, SqlCommand cmd)
                    {
                     StringBuilder buf = new StringBuilder(512);
                     IBizObj criteria = null;
                     if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;
                   
            // The INNER JOINs drop any response whose article or user row is missing. The article_
            // and user_ aliases keep those columns apart from the response's own id.
            buf.Append(@"
    SELECT        ArticleFormUserResponses.id, ArticleFormUserResponses.lastUpdated, ArticleFormUserResponses.formData, Articles.id AS article_id,
    Articles.baseTitle AS article_baseTitle, Articles.translatedTitles AS article_translatedTitles, Users.id AS user_id, Users.userName AS user_userName
    FROM            ArticleFormUserResponses INNER JOIN
    Articles ON ArticleFormUserResponses.articleId = Articles.id INNER JOIN
    Users ON ArticleFormUserResponses.userId = Users.id
    WHERE        (Articles.companyId = @companyId)
    order by ArticleFormUserResponses.lastUpdated DESC
  ");     

                     return App.resMgr.resolve(buf.ToString(), new NameAddressSupportDictionaryWrapper (info));
                    }
    

	public class ArticleFormFormatter : AdoNetFormatter
	{ 
	    
	    /// <summary>
	    /// The keys "article" and "user" match the field names the child formatters read from this
	    /// formatter's current object.
	    /// </summary>
	    protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
	    
	    protected override NodeInfoDictionary ChildNodes 
	    { 
	        get { return this.m_childNodes; }
	    }


                /// <summary>
                /// m_list is replaced on each format call, so each call returns a new list.
                /// </summary>
                private IBizObjList m_list;
                protected IBizObjDefinition m_bizObjDefinition = null;


                public ArticleFormFormatter()
                {
                            m_bizObjType = "{0}";
                            m_childNodes["article"] = new articleFormatter(this);
      m_childNodes["user"] = new userFormatter(this);
                }

                
                


                /// <summary>
                /// Reads every row of the reader, up to the optional row limit, into a new
                /// ArticleForm list and returns it. If the reader has no rows, the list is empty.
                /// </summary>
                public Object format(INameAddressSupport info, IDataReader reader) 
		        {
                    int maxRows = -1;
			        // The cast requires _maxRows to hold a boxed int.
			        if (info.containsField("_maxRows")) maxRows =  (int) info.get("_maxRows");
                    bool init = false;
			        m_list  = App.bizObjMgr.createList("ArticleForm");
			        // The definition is taken from the first list created and reused afterwards.
			        if (m_bizObjDefinition == null) m_bizObjDefinition = m_list.objectType;
			        int cnt = 0;
			        while (reader.Read())
			        {
			            // Columns are mapped from the reader's schema once per call, on the first
			            // row, before any row is populated.
			            if (!init)
			            {
			                // First time through, check to see if we have a column list
                            mapFieldsFromDataReader(reader.GetSchemaTable());
                            init = true;
			            }
			            // populateBizObj in this class returns true on every path, so only the row
			            // limit or the end of the reader stops the loop.
			            if (!populateBizObj(reader, false, info)) break;
			            ++cnt;
                        // The limit counts rows, not objects. For example, _maxRows 5 stops after
                        // five rows, and a value of zero or less means no limit.
                        if (maxRows > 0 && cnt >= maxRows) break;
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
                /// Starts a new ArticleForm when the row's ID differs from the previous one, then
                /// lets both child formatters read the same row. For example, IDs A, A, B give two
                /// objects: row two only reaches the children with parentKeyChanged false.
                /// </summary>
                public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
                {
                    // When no reader columns were mapped, the row is skipped without error.
                    if (m_dataReaderFields.Count == 0) return true;
			        System.IComparable curNodeKey = makeNodeKey(reader);
			        // first is true when there is no previous key, when the caller signals a
			        // parent change, or when the key differs from the last one.
			        bool first = LastNodeKey == null || parentKeyChanged
                        || (curNodeKey != null && curNodeKey.CompareTo(LastNodeKey) != 0);
			
			        if (first) 
			        {
			            // A null ID (DBNull in the reader) never starts a new object.
			            if (curNodeKey != null) 
			            {
            			    LastNodeKey = curNodeKey;
        			        m_currentBizObj = createBizObj(info, reader);
        			        processFields(reader);
                        }
                    }
                    if (m_currentBizObj != null) 
                    {
            		    // Children receive first, so they refill their sub-objects whenever a new
            		    // ArticleForm began.
            		    foreach (AdoNetFormatter node in ChildNodes.Values) 
            		    {
                			node.populateBizObj(reader, first, info);
            		    }
                    }

				    // A new object is added to the list only once, on the row that started it.
				    if (first && m_currentBizObj != null) ((IList) m_list).Add(m_currentBizObj);
				    if (first && m_currentBizObj != null)
				    {
				        // The object's flags are reset after loading, so the loaded values do not
				        // count as changes.
				        m_currentBizObj.clearDirtyFlags();
				        m_currentBizObj.isNew = false;
				    }
			        return true;
		        }
		        
		       
		        /// <summary>
		        /// Reads the ID column and converts it through the field factory for that field's
		        /// type. DBNull becomes null.
		        /// </summary>
		        protected IComparable makeNodeKey(IDataReader reader)
		        {
                    Object key = reader.GetValue(getField("ID").ReaderIndex);

				        key = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, key);

                    return (key is DBNull) ? null : (IComparable) key;

		        }   
                protected override string UpperName 
		        {
		            get {return "ARTICLEFORM";}
		        }
		        
	            protected override IBizObjDefinition BizObjType 
	            {
	                get 
	                {
	                    // The definition is looked up lazily on first use and then cached.
	                    if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("ArticleForm");
	                    return m_bizObjDefinition;
	                }
		        }

		        protected void customProcessBizObj(IBizObj obj, IDataReader reader)
		        {
		            // No custom handling
		        }

		        /// <summary>
		        /// Creates a blank ArticleForm; its fields are filled afterwards by processFields.
		        /// </summary>
		        protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
		        {
                    IBizObj obj = null;
                    
                    obj = App.bizObjMgr.create("ArticleForm");
                    return obj;

                 
}


	public class articleFormatter : AdoNetFormatter
	{ 
		private ArticleFormFormatter m_parent;

	    
	    protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
	    
	    protected override NodeInfoDictionary ChildNodes 
	    { 
	        get { return this.m_childNodes; }
	    }

                protected IBizObjDefinition m_bizObjDefinition = null;


                /// <summary>
                /// The parent is needed so populateBizObj can reach the parent's current object.
                /// </summary>
                public articleFormatter(ArticleFormFormatter parent)
                {
                            m_bizObjType = "{0}";
                            m_parent = parent;
                }

                
                


                /// <summary>
                /// Standalone reading: creates one Article on the first row and fills it from the
                /// rows read. Returns that object, or null if the reader had no rows.
                /// </summary>
                public Object format(INameAddressSupport info, IDataReader reader) 
		        {
                    int maxRows = -1;
			        if (info.containsField("_maxRows")) maxRows =  (int) info.get("_maxRows");
                    bool init = false;
			        int cnt = 0;
			        while (reader.Read())
			        {
			            if (!init)
			            {
			                // First time through, check to see if we have a column list
                            mapFieldsFromDataReader(reader.GetSchemaTable());
                            m_currentBizObj = createBizObj(info, reader);
			                if (m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;
                            init = true;
			            }
			            if (!populateBizObj(reader, false, info)) break;
			            ++cnt;
                        if (maxRows > 0 && cnt >= maxRows) break;
			        }
    		        
        		    return cnt > 0 ? m_currentBizObj : null;
		        }


                protected override bool RequiresParentName 
                { 
                    get 
                    {
                        return true;
                    }
                } 


                /// <summary>
                /// Runs on the same row as the parent. Two responses for the same article still
                /// give first true each time, because parentKeyChanged is true; each ArticleForm
                /// gets its own article filled.
                /// </summary>
                public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
                {
                    if (m_dataReaderFields.Count == 0) return true;
			        System.IComparable curNodeKey = makeNodeKey(reader);
			        bool first = LastNodeKey == null || parentKeyChanged
                        || (curNodeKey != null && curNodeKey.CompareTo(LastNodeKey) != 0);
			
			        if (first) 
			        {
                            // The target object is whatever the parent's current ArticleForm holds
                            // under "article"; if that is not an IBizObj, nothing is filled.
                            if (m_parent != null) m_currentBizObj = m_parent.CurrentBizObj.get("article") as IBizObj;
            			    LastNodeKey = curNodeKey;
        			        processFields(reader);
                    }
                    if (m_currentBizObj != null) 
                    {
            		    foreach (AdoNetFormatter node in ChildNodes.Values) 
            		    {
                			node.populateBizObj(reader, first, info);
            		    }
                    }

				    // Only the sub-object is reset here; it is never added to a list.
				    if (first && m_currentBizObj != null)
				    {
				        m_currentBizObj.clearDirtyFlags();
				        m_currentBizObj.isNew = false;
				    }
			        return true;
		        }
		        
		       
		        protected IComparable makeNodeKey(IDataReader reader)
		        {
                    Object key = reader.GetValue(getField("ID").ReaderIndex);

				        key = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, key);

                    return (key is DBNull) ? null : (IComparable) key;

		        }   
                protected override string UpperName 
		        {
		            get {return "ARTICLE";}
		        }
		        
	            protected override IBizObjDefinition BizObjType 
	            {
	                get 
	                {
	                    if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("Article");
	                    return m_bizObjDefinition;
	                }
		        }

		        protected void customProcessBizObj(IBizObj obj, IDataReader reader)
		        {
		            // No custom handling
		        }

		        protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
		        {
                    IBizObj obj = null;
                    
                    obj = App.bizObjMgr.create("Article");
                    return obj;

                   }
}
	public class userFormatter : AdoNetFormatter
	{ 
		private ArticleFormFormatter m_parent;

	    
	    protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
	    
	    protected override NodeInfoDictionary ChildNodes 
	    { 
	        get { return this.m_childNodes; }
	    }

                protected IBizObjDefinition m_bizObjDefinition = null;


                /// <summary>
                /// The parent is kept so populateBizObj can fetch the parent's "user" sub-object.
                /// </summary>
                public userFormatter(ArticleFormFormatter parent)
                {
                            m_bizObjType = "{0}";
                            m_parent = parent;
                }

                
                


                /// <summary>
                /// Standalone reading: returns the single User built from the rows, or null when
                /// there are none.
                /// </summary>
                public Object format(INameAddressSupport info, IDataReader reader) 
		        {
                    int maxRows = -1;
			        if (info.containsField("_maxRows")) maxRows =  (int) info.get("_maxRows");
                    bool init = false;
			        int cnt = 0;
			        while (reader.Read())
			        {
			            if (!init)
			            {
			                // First time through, check to see if we have a column list
                            mapFieldsFromDataReader(reader.GetSchemaTable());
                            m_currentBizObj = createBizObj(info, reader);
			                if (m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;
                            init = true;
			            }
			            if (!populateBizObj(reader, false, info)) break;
			            ++cnt;
                        if (maxRows > 0 && cnt >= maxRows) break;
			        }
    		        
        		    return cnt > 0 ? m_currentBizObj : null;
		        }


                protected override bool RequiresParentName 
                { 
                    get 
                    {
                        return true;
                    }
                } 


                /// <summary>
                /// Starts filling the user sub-object again whenever the parent began a new
                /// ArticleForm or the user ID changed.
                /// </summary>
                public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
                {
                    if (m_dataReaderFields.Count == 0) return true;
			        System.IComparable curNodeKey = makeNodeKey(reader);
			        bool first = LastNodeKey == null || parentKeyChanged
                        || (curNodeKey != null && curNodeKey.CompareTo(LastNodeKey) != 0);
			
			        if (first) 
			        {
                            // The target is read from the parent's current object under "user", so
                            // the parent must already have created that object on this row.
                            if (m_parent != null) m_currentBizObj = m_parent.CurrentBizObj.get("user") as IBizObj;
            			    LastNodeKey = curNodeKey;
        			        processFields(reader);
                    }
                    if (m_currentBizObj != null) 
                    {
            		    foreach (AdoNetFormatter node in ChildNodes.Values) 
            		    {
                			node.populateBizObj(reader, first, info);
            		    }
                    }

				    if (first && m_currentBizObj != null)
				    {
				        m_currentBizObj.clearDirtyFlags();
				        m_currentBizObj.isNew = false;
				    }
			        return true;
		        }
		        
		       
		        /// <summary>
		        /// The key is built from this formatter's mapped ID column and converted by field
		        /// type; DBNull gives null.
		        /// </summary>
		        protected IComparable makeNodeKey(IDataReader reader)
		        {
                    Object key = reader.GetValue(getField("ID").ReaderIndex);

				        key = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, key);

                    return (key is DBNull) ? null : (IComparable) key;

		        }   
                protected override string UpperName 
		        {
		            get {return "USER";}
		        }
		        
	            protected override IBizObjDefinition BizObjType 
	            {
	                get 
	                {
	                    // The User definition is looked up once and cached.
	                    if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("User");
	                    return m_bizObjDefinition;
	                }
		        }

		        protected void customProcessBizObj(IBizObj obj, IDataReader reader)
		        {
		            // No custom handling
		        }

		        /// <summary>
		        /// Creates a blank User; only the standalone format calls it.
		        /// </summary>
		        protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
		        {
                    IBizObj obj = null;
                    
                    obj = App.bizObjMgr.create("User");
                    return obj;

                   }
}
}
}
}
