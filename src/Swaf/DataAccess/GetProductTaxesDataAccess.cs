namespace Swaf.DataAccess
{
    using System;
    using System.Text;
    using System.Data;
    using System.Data.SqlClient;
    using Swaf;
    using Swaf.BizObj;
    using Swaf.Container;
    using Swaf.DataAccess.AdoNet;
    

	/// <summary>
	/// Summary description for GetProductTaxesDataAccess.
	/// </summary>
	public class GetProductTaxesDataAccess : AdoNetDataAccess
	{
		/// <summary>
		/// Turns the reader's rows into a list of "ProductTax" business objects, starting a new
		/// object each time the ID column changes.
		/// </summary>
		public class ProductTaxFormatter : AdoNetFormatter
		{
			// the list being filled
			private IBizObjList m_list = null;

			// child formatters
			protected override NodeInfoDictionary ChildNodes
			{
				get
				{
					return m_childNodes;
				}
			}
			protected NodeInfoDictionary m_childNodes =
				new NodeInfoDictionary();
	
			// cache the bizObjDefinition, since we could get it from the factory
			//   each time we create a bizObj... why bother?
			protected IBizObjDefinition m_bizObjDefinition = null;

			public ProductTaxFormatter()
			{
				m_bizObjType = "{0}";
			}

			public object format( INameAddressSupport info, IDataReader reader)
			{
				// default to all rows
				int maxRows = -1;
				// The cast assumes "_maxRows" holds a boxed int; any other type throws
				// InvalidCastException here.
				if( info.containsField( "_maxRows"))
					maxRows = (int)info.get( "_maxRows");

				bool haveProcessedMapping = false;
				// A fresh list is created on every call, so results from earlier queries never
				// leak into this one.
				m_list = App.bizObjMgr.createList( "ProductTax");

				// Get ready to set the field information
				if( m_bizObjDefinition == null)
					m_bizObjDefinition = m_list.objectType;

				int numberOfRows = 0;
				// process the data			
				while( reader.Read())
				{
					// NOTE: by doing this inside the loop, we only execute the processing
					// when we SUCCESSFULLY RETURN THE FIRST RECORD!!!
					if( ! haveProcessedMapping)
					{
						// we must trigger this at the right time, after
						// executing the command/procedure and getting data..
						mapFieldsFromDataReader( reader.GetSchemaTable());

						// The column mapping is built from the schema of the first row only, so an
						// empty result never calls mapFieldsFromDataReader.
						haveProcessedMapping = true;
					}

					// process the current row
					if( ! populateBizObj( reader, false, info))
						break;

					++numberOfRows;
					// A maxRows of zero or below means no limit; e.g. maxRows=5 stops after the
					// fifth row for which populateBizObj returned true.
					if( maxRows > 0 && numberOfRows >= maxRows)
						break;
				}

				return m_list;
			}

			// we do not need node names for this access method...
			protected override bool RequiresParentName
			{
				get
				{
					return false;
				}
			}

			public override bool populateBizObj(
				IDataReader reader,
				bool parentKeyChanged,
				INameAddressSupport info)
			{
				// where there any fields in this node's table???
				if( m_dataReaderFields.Count == 0)
					// no, just process the children...!!!!!!
					return true;

				// grab the node key...
				IComparable nodeKey = makeNodeKey( reader);

				// which may have changed, so need to create a new BizObj???
				bool createNew = ( (LastNodeKey == null || parentKeyChanged) ||
					(nodeKey != null && nodeKey.CompareTo( LastNodeKey) != 0));

				if( createNew)
				{
					// A null key comes from a DBNull ID; such a row creates nothing, and
					// m_currentBizObj still points at the previous object.
					if( nodeKey != null)
					{
						// this point guarantees that we read the beginning of a new child BizObj...
						// grab the current key if we're at the start of a new bizObj...
						LastNodeKey = nodeKey;

						// create the new BizObj...
						m_currentBizObj = createBizObj( info, reader);

						// process the fields from the table into the new BizObj...
						processFields( reader);
					}
				}

				// do the sub-BizObjList recursive
				if( m_currentBizObj != null)
				{
					foreach( AdoNetFormatter childFormatter in ChildNodes.Values)
						childFormatter.populateBizObj( reader, createNew, info);
				}

				// after we've done our children, and we got a valid BizObj???
				if( createNew && m_currentBizObj != null)
					// add to the list
					m_list.Add( m_currentBizObj);

				// after we've done our children, and we got a valid BizObj???
				if( createNew && m_currentBizObj != null)
				{
					// turn off all the dirty flags!!!
					m_currentBizObj.clearDirtyFlags();
					// Objects built from database rows are marked neither dirty nor new, so later
					// saves treat them as existing records.
					m_currentBizObj.isNew = false;
				}

				// that's our job done...
				return true;
			}

			protected IComparable makeNodeKey( IDataReader reader)
			{
				// grab the current value of the key
				object nodeKey = reader.GetValue( getField( "ID").ReaderIndex);

				// create an assertable type from whatever's there...
				nodeKey =
					BaseBizObj.BizObjFieldFactory.createFromNickName(
						getField( "ID").FieldType.FactoryType, nodeKey);

				// The DBNull check runs after the factory conversion, so the factory's result for
				// DBNull decides whether a key is treated as missing.
				if( nodeKey is DBNull)
					return null;
				return (IComparable)nodeKey;
			}

			protected override string UpperName
			{
				get
				{
					return "PRODUCTTAX";
				}
			}

			protected override IBizObjDefinition BizObjType
			{
				get
				{
					// The definition is fetched once and cached; format may already have filled it
					// from the list's object type.
					if( m_bizObjDefinition == null)
						m_bizObjDefinition =
							App.bizObjMgr.getDefinition( "ProductTax");
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj(
				IBizObj obj,
				IDataReader reader)
			{
			}

			protected IBizObj createBizObj(
				INameAddressSupport info,
				IDataReader reader)
			{
				IBizObj obj = null;

				obj = App.bizObjMgr.create( "ProductTax");
			
				return obj;
			}
		}
		
		// fields
		protected ProductTaxFormatter m_formatter =
			new ProductTaxFormatter();

		protected override AdoNetFormatter Formatter
		{
			get
			{
				return m_formatter;
			}
		}

		// behaviors
		public GetProductTaxesDataAccess()
		{
		}

		/// <summary>
		/// Each attempt fetches a new connection item and command, and the finally block disposes
		/// and releases both before any retry or return.
		/// </summary>
		public override object execute(
			INameAddressSupport info,
			out string sqql,
			out IDbCommand cmdx)
		{
			IConnectionItem connItem = null;

			SqlDbType paramType;
			IDbDataParameter spParameter;
			object paramValue;
			int retries = 0;
			int attempt = 0;
			sqql = "";

			SqlCommand commandInstance = null;
			while( true)
			{
				try
				{
					// need to lookup in the state... we don't know the correct name of
					// the connection item!  we know the type, but that's it!
					// we also pass the ENTIRE state in order to handle a transaction!
					connItem = (IConnectionItem)App.appData.get(
						App.resMgr.resolve( "DB.$ArticleDBConnection$"),
						info.containsField( "_transaction")
							? info.get( "_transaction")
							: info);

					if( connItem == null)
						throw new DataRequestException(
							"Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.",
							null);

					// The retry limit is read from the connection item on each pass, so it may
					// differ between attempts.
					retries = connItem.retryCount;

					// got our connection item so create and save a command object
					commandInstance = connItem.Connection.CreateCommand() as SqlCommand;
					cmdx = commandInstance;

					// timeout in seconds
					commandInstance.CommandTimeout = 10;

					// associate with the connection item transaction object
					commandInstance.Transaction = (SqlTransaction)connItem.ConnectionTrans;

					// create the SqlCommand
					sqql = createSql( info, commandInstance);
					// The SQL text is fixed except for macro resolution; the product id reaches
					// the server only through the @productId parameter.
					commandInstance.CommandText = sqql;

					// The SQL is written back only when the caller already supplied a "_sqql"
					// field.
					if( info.containsField( "_sqql"))
						info.put( "_sqql", sqql);					

					// direct enum mapping to SqlDbType...
					paramType = (SqlDbType)App.factories[typeof( SqlDbType).ToString()].
						createFromNickName( "UniqueIdentifier");

					// Create the pertinent parameters...
					spParameter = commandInstance.Parameters.Add( "@productId", paramType, 0);
					// A null productId is sent as DBNull, which the equality test in the WHERE
					// clause never matches, so no rows come back.
					paramValue = (object)info.get( "productId", "externalTrusted");

					// DBNull is accepted (xsd:nillable="true")
					if( paramValue is IBizObj)
						paramValue = ((IBizObj)paramValue).Xml;
					else if( paramValue is IBizObjList)
						paramValue = ((IBizObjList)paramValue).Xml;

					// assign the value...
					spParameter.Value = (paramValue == null)
						? DBNull.Value
						: paramValue;

					// execute the command...
					try
					{
						using( IDataReader reader =
							commandInstance.ExecuteReader())
							return m_formatter.format( info, reader);
					}
					catch( Exception e)
					{
						// Only failures whose message starts with "General network error" are
						// retried; any other failure is wrapped and rethrown at once.
						if( e.Message.StartsWith( "General network error"))
						{
							// The connection item is released here and again in the finally block
							// before the loop fetches a new one.
							connItem.release();
							connItem = null;

							++attempt;

							// With retryCount R the query runs at most R+1 times, e.g. R=2 allows
							// attempts 0, 1 and 2 and fails on the third network error.
							if( attempt > retries)
								// max number of attempts exceeded; fail!
								throw new DataRequestException(
									GetType().Name,
									"General network error executing data command" + sqql,
									e);

							// retry the entire block
							continue;
						}

						// non-retry errors just bubble out...
						throw new DataRequestException(
							GetType().Name,
							"Error executing data command" + sqql,
							e);
					}
				}
				catch( Exception e)
				{
					// This outer catch also wraps the exceptions thrown by the inner catch, so
					// callers see them nested one level deeper.
					throw new DataRequestException(
						GetType().Name,
						"Failure setting up parameters for query: " + sqql,
						e);
				}
				finally
				{
					// ALWAYS cleanup the command object!!!
					if( commandInstance != null)
						commandInstance.Dispose();

					// throw away the connection item...
					if( connItem != null)
						connItem.release();
				}
			}
		}

		protected void addParameter(
			SqlCommand cmd,
			string name,
			string dbName,
			string paramTypeStr,
			INameAddressSupport info)
		{
			// direct enum mapping to SqlDbType...
			SqlDbType paramType = (SqlDbType)App.factories[typeof( SqlDbType).ToString()].
				createFromNickName( paramTypeStr);

			// Create the pertinent parameters...
			IDbDataParameter spParameter = cmd.Parameters.Add(
				"@" + dbName,
				paramType);
			object paramValue = info.get( name, "externalTrusted");

			// DBNull is accepted (xsd:nillable="true")
			if( paramValue is IBizObj)
				paramValue = ((IBizObj)paramValue).Xml;
			else if( paramValue is IBizObjList)
				paramValue = ((IBizObjList)paramValue).Xml;

			// assign the value...
			spParameter.Value = (paramValue == null)
				? DBNull.Value
				: paramValue;
		}

		/// <summary>
		/// Macros in the SQL are resolved against the caller's info, so any "$name$" token it
		/// contains is replaced from there.
		/// </summary>
		protected string createSql(
			INameAddressSupport info,
			SqlCommand cmd)
		{
			// this function builds the raw SQL to be passed to the command
			StringBuilder fields = new StringBuilder( 512);
			IBizObj crit = null;

			// get our optional criteria...
			if( info.containsField( "criteria"))
				crit = info.get( "criteria") as IBizObj;

			// format the SQL...
			fields.Append(
				"\r\n\t\tSELECT\r\n\t\t\teComTaxes.id, companyId, name, baseAddOn, percentCost, bizRuleCalculator\r\n\t\tFROM\r\n\t\t\teComProductTaxes INNER JOIN\r\n\t\t\teComTaxes ON eComProductTaxes.taxId = eComTaxes.id\t\r\n\t\tWHERE\r\n\t\t\teComProductTaxes.productId = @productId;\r\n\t");

			// resolve any macros in the SQL
			return App.resMgr.resolve(
				fields.ToString(),
				new Swaf.Container.NameAddressSupportDictionaryWrapper( info));
						
		}
	}
}
