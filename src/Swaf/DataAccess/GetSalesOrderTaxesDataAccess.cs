#region Using directives

using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

#endregion Using directives

namespace Swaf.DataAccess
{
    /// <summary>
    /// Data access object that retrieves the tax lines of a sales order.
    /// </summary>
    public class GetSalesOrderTaxesDataAccess : AdoNetDataAccess
    {
        // Expose the protected member variable, m_formatter.
        protected override AdoNetFormatter Formatter { get{ return m_formatter;}}
        protected SalesOrderItemTaxFormatter m_formatter = new SalesOrderItemTaxFormatter();
        
        /// <summary>
        /// Accepts an INameAddressSupport type containing data for query execution, executes the query
        /// via SQL command, and returns an IBizObjList of the retrieved rows.
        /// </summary>
        /// <param name="info">INameAddressSupport type that contains data for the query. </param>
        /// <param name="sqql">Receives the SQL text of the executed command. </param>
        /// <param name="cmdx">Receives the command that is created for the query. </param>
        /// <returns>An object of type IBizObjList populated with retrieved data.</returns>
        /// <exception cref="DataRequestException">ExceptionType.DataAccess</exception>
        public override System.Object execute( INameAddressSupport info, out string sqql, out IDbCommand cmdx)
        {
            IConnectionItem cnnDb = null;
            int i = 0;
            int retries = 0;
            sqql = "";

            SqlCommand cmd = null;

            while (true)
            {
                System.Data.IDataReader reader;
                try
                {
                    // When the request carries a "_transaction" field it is passed to the lookup
                    // instead of the whole request, so the command joins the connection of that
                    // transaction.
                    cnnDb = (IConnectionItem)App.appData.get( App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info );
                    if( cnnDb == null)
                        throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
                    // Re-read on every pass so the limit always comes from the connection actually
                    // in use.
                    i = cnnDb.retryCount;

                    cmd = cnnDb.Connection.CreateCommand() as SqlCommand;
                    cmdx = cmd;
                    cmd.CommandTimeout = 10;
                    // Assigned on every pass; the cast requires the connection's transaction to be
                    // a SqlTransaction or null.
                    cmd.Transaction = (SqlTransaction)cnnDb.ConnectionTrans;

                    sqql = createSql( info, cmd);
                    cmd.CommandText = sqql;
                    // The SQL text is only written back when the caller already placed a "_sqql"
                    // field in the request.
                    if( info.containsField("_sqql")) info.put("_sqql", sqql);

                    SqlDbType id_Type = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
                    // Size 0 is passed for a UniqueIdentifier, whose length is fixed.
                    IDbDataParameter id_Param = cmd.Parameters.Add("@id",
                        id_Type, 0 );
                    object id_Value = info.get("id", "externalTrusted");
                    if(id_Value is IBizObj)
                        id_Value = (id_Value as IBizObj).Xml;
                    else
                        if( id_Value is IBizObjList)
                            id_Value = (id_Value as IBizObjList).Xml;
                    // A missing id is sent as DBNull, and "orderId = NULL" matches no row, so the
                    // result is an empty list rather than an error.
                    id_Param.Value = id_Value == null ? System.DBNull.Value : id_Value;

                    try
                    {
                        using( reader = cmd.ExecuteReader())
                            return m_formatter.format( info, reader);
                    }
                    catch ( Exception x)
                    {
                        // Only errors whose message begins with this text are retried; any other
                        // failure from executing or formatting is wrapped and thrown at once.
                        if( x.Message.StartsWith( "General network error"))
                        {
                            cnnDb.release();
                            ++retries;
                            // The retry limit is read from the connection each pass, so with
                            // retryCount 2 the command runs at most three times before the network
                            // error is rethrown.
                            if( retries > i)
                                throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, x);
                            // Continue runs the finally block first, so the command is disposed
                            // and the connection released again before the next pass fetches a
                            // fresh connection.
                            continue;
                        }
                        throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, x);
                    }
                }
                catch ( Exception x)
                {
                    // The DataRequestException thrown in the inner catch is caught here as well
                    // and wrapped once more, so the caller sees it as the inner exception of a
                    // setup failure.
                    throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, x);
                }
                finally
                {
                    if( cmd != null)
                        cmd.Dispose();
                    if( cnnDb != null)
                        cnnDb.release();
                }
            }
        }

        protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
        {
            SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
            IDbDataParameter p1 = cmd.Parameters.Add("@" + dbName, paramType );
            object value = info.get(name, "externalTrusted");
            if(value is IBizObj)
                value = (value as IBizObj).Xml;
            else
                if( value is IBizObjList)
                value = (value as IBizObjList).Xml;
            p1.Value = value == null ? System.DBNull.Value : value;

        }

        /// <summary>
        /// Builds the SQL query that retrieves the tax lines of the order identified
        /// by the @id parameter.
        /// </summary>
        /// <param name="info">This is a generic catch-all container for all input data.
        /// Its values are resolved into the SQL query string.
        /// </param>
        /// <param name="cmd">Instance of the SQlCommand object that will be used to
        /// execute the query.
        /// </param>
        /// <returns>
        /// The resolved SQL query text.
        /// </returns>
        protected string createSql(INameAddressSupport info, SqlCommand cmd)
        {
            StringBuilder q = new StringBuilder( 512);
            IBizObj item = null;
            if( info.containsField("criteria")) item = info.get("criteria") as IBizObj;

			q.Append(@"
		SELECT
		        orderItemId, taxId, total
		FROM
		        eComSalesOrderItemTaxes
		WHERE
		       (orderId = @id)
		ORDER BY
		       taxId;
	");

            // Placeholders in the query text are resolved against the request fields before the
            // command runs; the @id parameter is bound separately.
            return App.resMgr.resolve( q.ToString(), new NameAddressSupportDictionaryWrapper(info));
        }

        /// <summary>
        /// A formatter to fill in the details for list-type bizobject operations.
        /// </summary>
        public class SalesOrderItemTaxFormatter : AdoNetFormatter
        {
            private IBizObjList m_list;

            // Expose the protected member variable, m_childNodes.
            protected override NodeInfoDictionary ChildNodes{ get { return m_childNodes;}}
            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

            protected IBizObjDefinition m_bizObjDefinition = null;

            public SalesOrderItemTaxFormatter()
            {
                m_bizObjType = "{0}";
            }

            /// <summary>
            /// All-purpose formatter method that accepts an IDataReader as input, and
            /// creates an IBizObjList of IBizObj types from the returned data. Populates these
            /// from the corresponding database fields.
            /// </summary>
            /// <param name="info">Additional INameAddressSupport input.</param>
            /// <param name="reader">An IDataReader object from the SqlCommand execution </param>
            /// <returns>Returns a new IBizObjList of populated bizobj objects.</returns>
            public object format(INameAddressSupport info, System.Data.IDataReader reader)
            {
                // -1 means no row limit; a "_maxRows" of zero or less also disables the limit.
                int rowCt = -1;
                if( info.containsField("_maxRows"))
                    rowCt = (int)info.get("_maxRows");
                
                bool provisioned = false;
                // A new list is created per call, but the formatter instance is shared, so format
                // is not reentrant for one data access object.
                m_list = App.bizObjMgr.createList("SalesOrderItemTax");
                if( m_bizObjDefinition == null )
                    m_bizObjDefinition = m_list.objectType;
                int rowCounter = 0;
                while (reader.Read())
                {
			        if( !provisioned)
			        {
						// Field positions are mapped from the schema of the first row only, so an
						// empty result leaves the mapping untouched and returns an empty list.
						mapFieldsFromDataReader( reader.GetSchemaTable());
						provisioned = true;
					}

                    if (!populateBizObj( reader, false, info))
                        break;
                        
                    ++rowCounter;
                    // With "_maxRows" = 5 the loop stops after the fifth row has been passed to
                    // populateBizObj.
                    if( rowCt > 0 && rowCounter >= rowCt)
						break;
                }
                return m_list;
            }
            
            protected override bool RequiresParentName{ get{ return false;}}

			///<summary>Populate the bizobject instance from the current record in the dataReader.</summary>
			public override bool populateBizObj( IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				// With no mapped fields every row is accepted but nothing is added.
				if( m_dataReaderFields.Count == 0)
					return true;
				IComparable nodeKey = makeNodeKey(reader); // Uniquely identify the node and/or determine if there are multiple objects here.

				// A new object starts whenever the tax/item key differs from the previous row's
				// key; rows are sorted by taxId so equal keys arrive together.
				bool primaryKeyChanged = (LastNodeKey == null || parentKeyChanged) || ( nodeKey != null && nodeKey.CompareTo( LastNodeKey) != 0);

				if( primaryKeyChanged)
				{
					// A row whose key columns are both null keeps the current object and adds
					// nothing new.
					if( nodeKey != null)
					{
						LastNodeKey = nodeKey;
						m_currentBizObj = createBizObj(info, reader);
						processFields( reader);
					}
				}
				
				if( m_currentBizObj != null)
				{
					foreach( AdoNetFormatter f in ChildNodes.Values)
						f.populateBizObj( reader, primaryKeyChanged, info);
				}
				
				// The object is added once, on the row that started it, and is then marked clean
				// and not new so it does not count as an unsaved insert.
				if( primaryKeyChanged && m_currentBizObj != null)
					m_list.Add( m_currentBizObj);

				if( primaryKeyChanged && m_currentBizObj != null)
				{
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}
				return true;
			}
			
			///<summary>Returns a text comparable representation of the current node's unique id.</summary>
			protected IComparable makeNodeKey( IDataReader reader)
			{
				// The key holds taxId first, then orderItemId; with tax 7 on items A and B the
				// keys are (7, A) and (7, B), so each becomes its own object.
				CompositeComparable	cc = new CompositeComparable( true);
				bool isDBNull = true;
			
				object idTempValue1 = reader.GetValue( getField( "TAXID").ReaderIndex);
				if( ! ( idTempValue1 is System.DBNull) && idTempValue1 != null)
					isDBNull = false;
				cc.Add( idTempValue1 is System.DBNull ? null : idTempValue1);
   
				object idTempValue2 = reader.GetValue( getField( "ORDERITEMID").ReaderIndex);
				if( ! ( idTempValue2 is System.DBNull) && idTempValue2 != null)
					isDBNull = false;
				cc.Add( idTempValue2 is System.DBNull ? null : idTempValue2);
   
 
				// The key is null only when both columns are DBNull; one null column still yields
				// a key.
				return isDBNull ? (IComparable)null : cc;
			}
			
			///<summary>Return the upper-case model entity name. Useful for testing / debug / exception handling etc.</summary>
			protected override string UpperName{ get{ return "SALESORDERITEMTAX";}}

            /// <summary>
            ///  Returns the bizObj definition for each new BizObject created.
            /// </summary>
            /// <returns>
            ///  Defined in the business object model.
            /// </returns>
            protected override IBizObjDefinition BizObjType 
            {
                get
                {
                    // Normally already set from the list's object type in format; this fallback
                    // covers access before any format call.
                    if( m_bizObjDefinition == null)
                        m_bizObjDefinition = App.bizObjMgr.getDefinition("SalesOrderItemTax");
                    return m_bizObjDefinition;
                }
            }

            /// <summary>
            /// Hook for custom post-processing of an individual row of data.
            /// </summary>
            /// <param name="reader">An IDataReader object from the SqlCommand execution </param>
            protected void customProcessBizObj(IBizObj obj, IDataReader reader)
            {
            }

            /// <summary>
            /// Creates a new SalesOrderItemTax business object for the current row.
            /// </summary>
            /// <param name="reader">An IDataReader from the query execution</param>
            protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
            {
                IBizObj bizObj = null;

                bizObj = App.bizObjMgr.create("SalesOrderItemTax");

                return bizObj;
            }
        }
    }
}
