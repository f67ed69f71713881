/*
 * Looks up a secure page row by company id and page name in SQL Server and returns it as a single
 * SecurePage business object. execute gets a connection item from application data, takes its
 * query text from createSql, binds @pageName and @companyId from info, and passes the open reader
 * to the nested SecurePageFormatter. The formatter maps the reader's columns and fills one
 * SecurePage from the rows it reads, or returns null when there are none. A failure whose message
 * starts with "General network error" releases the connection and runs the whole attempt again, up
 * to the connection's retryCount.
 */
namespace Swaf.DataAccess
{
	using System;
	using System.Data;
	using System.Text;
	using System.Data.SqlClient;
	using Swaf.BizObj;
	using Swaf.Container;
	using Swaf.DataAccess.AdoNet;

	public class GetSecurePageFromPageNameDataAccess : AdoNetDataAccess
	{
		/// <summary>
		/// Turns reader rows into a SecurePage object, keeping the object it builds in
		/// m_currentBizObj across rows.
		/// </summary>
		public class SecurePageFormatter : AdoNetFormatter
		{
			#region Member Variables
			/// <summary>
			/// Starts empty, so the child loop in populateBizObj does nothing unless entries are
			/// added here.
			/// </summary>
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			/// <summary>
			/// Filled from the first object created in format, or lazily by BizObjType.
			/// </summary>
			protected IBizObjDefinition m_bizObjDefinition = null;
			#endregion 

			public SecurePageFormatter()
				: base()
			{
				m_bizObjType = "{0}";
			}

			public object format(INameAddressSupport info, IDataReader reader)
			{
				// Any value of zero or below, including the -1 default, means no row limit.
				int maxRows = (info.containsField("_maxRows") ? (int) info.get("_maxRows") : -1);
				bool headerRead = false;
				int rowCount = 0;

				while (reader.Read())
				{
					if (!headerRead)
					{
						// Column mapping and object creation happen once, from the first row's
						// schema.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						m_currentBizObj = createBizObj(info, reader);

						if (m_bizObjDefinition == null)
							m_bizObjDefinition = m_currentBizObj.type;

						headerRead = true;
					}	//	if (!headerRead)

					if (!populateBizObj(reader, false, info))
						break;

					++rowCount;
				
					// With _maxRows set to 1, rowCount becomes 1 after the first row and the loop
					// stops.
					if (maxRows > 0 && rowCount >= maxRows)
						break;
				}	//	while (reader.Read())

				return (rowCount > 0 ? (object) m_currentBizObj : null);
			}

			#region Member Properties
			protected override bool RequiresParentName { get { return false; } }
			#endregion

			#region Overrides of base methods
			/// <summary>
			/// Fields are copied only when the row starts a new object, meaning no key is stored
			/// yet, the parent changed, or the ID differs from LastNodeKey.
			/// </summary>
			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				if (m_dataReaderFields.Count == 0)
					return (true);

				// A DBNull ID gives a null key, so the row counts as new only when no key is
				// stored yet or the parent changed.
				IComparable nextNodeKey = makeNodeKey(reader);
				bool objChanged = ((LastNodeKey == null || parentKeyChanged) || (nextNodeKey != null && nextNodeKey.CompareTo(LastNodeKey) != 0));
	
				if (objChanged)
				{
					LastNodeKey = nextNodeKey;
					processFields(reader);
				}

				if (m_currentBizObj != null)
				{
				    foreach (AdoNetFormatter childNode in ChildNodes.Values)
						childNode.populateBizObj(reader, objChanged, info);
				}

				// Clearing dirty flags and isNew marks the freshly loaded object as matching its
				// stored row.
				if (objChanged && m_currentBizObj != null)
				{
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return (true);
			}

			protected IComparable makeNodeKey(IDataReader reader)
			{
				// Converts the raw ID through the ID field's factory type, so keys are compared as
				// that field's type.
				Object nodeKey = reader.GetValue(getField("ID").ReaderIndex);
				
				return ((nodeKey is System.DBNull ? null : (IComparable) BaseBizObj.BizObjFieldFactory.createFromNickName(
					getField("ID").FieldType.FactoryType, nodeKey)));
			}

			protected override string UpperName { get { return ("SECUREPAGE"); } }

			protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
			protected override IBizObjDefinition BizObjType 
			{
				get
				{ 	
					if (m_bizObjDefinition == null)
						m_bizObjDefinition = App.bizObjMgr.getDefinition("SecurePage");
						
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj(IBizObj obj, IDataReader reader)
			{
                
                
			}

			/// <summary>
			/// Ignores info and reader and returns an empty SecurePage from the manager.
			/// </summary>
			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
			{
				IBizObj bizObj = null;
				bizObj = App.bizObjMgr.create("SecurePage");
				return (bizObj);
			}
			#endregion 
		}

		#region Member Variables
		/// <summary>
		/// One formatter per data access instance, so its current object and last key remain on it
		/// between calls.
		/// </summary>
		protected SecurePageFormatter m_formatter = new SecurePageFormatter();
		#endregion
		#region Member Properties
		protected override AdoNetFormatter Formatter { get { return m_formatter; } }
		#endregion
		#region Overrides of base class methods
		public GetSecurePageFromPageNameDataAccess() : base() {}

		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem conn = null;
			SqlDbType dbType;
			IDbDataParameter param;
			Object val;
			int retryCount = 0;
			int currentRetry =0;
			sqql = "";

			SqlCommand cmd = null;

			while (true)
			{
				try
				{
					// The connection is looked up under the resolved name, scoped by _transaction
					// when the caller supplies one, otherwise by info.
					conn = (IConnectionItem) App.appData.get(
						App.resMgr.resolve("DB.$AlroniaDBConnection$"), (info.containsField("_transaction")
						? info.get("_transaction")
						: info));

					if (conn == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$AlroniaDBConnection$.", null);

					// Read on each attempt and used as the retry limit below.
					retryCount = conn.retryCount;

					cmd = conn.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					// CommandTimeout is in seconds.
					cmd.CommandTimeout = 130;
					cmd.Transaction = (SqlTransaction)conn.ConnectionTrans;
				
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					
					// The SQL is written back only when the caller already holds a _sqql field.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);

					dbType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(
						"String");

					param = cmd.Parameters.Add("@pageName", dbType, 0); 

					val = info.get("pageName", (Object) "externalTrusted");

					// Business objects and lists are sent as their XML, and a null becomes DBNull.
					if (val is IBizObj)
						val = ((IBizObj)val).Xml;
					else if (val is IBizObjList)
						val = ((IBizObjList)val).Xml;

					param.Value = (val == null ? DBNull.Value : val);
						
					dbType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(
						"Guid");

					param = cmd.Parameters.Add("@companyId", dbType, 0); 

					val = info.get("companyId", (Object) "externalTrusted");

					if (val is IBizObj)
						val = ((IBizObj)val).Xml;
					else if (val is IBizObjList)
						val = ((IBizObjList)val).Xml;

					param.Value = (val == null ? DBNull.Value : val);

					try
					{
						// The using block disposes the reader before finally disposes the command
						// and releases the connection.
						using (IDataReader reader = cmd.ExecuteReader())
							return (m_formatter.format(info, reader));
					}
					catch (Exception e)
					{
						// With retryCount 2, the first two network failures continue the loop and
						// the third throws.
						if (e.Message.StartsWith("General network error"))
						{
							conn.release();
							// Set to null so finally does not release the connection a second
							// time.
							conn = null;
							++currentRetry;
							
							if (currentRetry > retryCount)
							{
								throw new DataRequestException(
									GetType().Name,
									"General network error executing data command" + sqql,
									e);
							}
							else
								continue;
						}
						else
						{
							throw new DataRequestException(
								GetType().Name,
								"Error executing data command" + sqql, e);
						}
					}
				}

				catch (Exception e)
				{					// failed to parse out the initial parameters so this is a max fail situation

					// Setup failures and the errors thrown by the inner handler end up here.
					throw new DataRequestException(
						GetType().Name,
						"Failure setting up parameters for query: " + sqql,	e);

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

		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr,
			INameAddressSupport info)
		{
			SqlDbType	dbType;
			IDbDataParameter	param;
			Object		val;
			
			dbType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(
				paramTypeStr);

			param = cmd.Parameters.Add("@" + dbName, dbType); 

			val = info.get(name, (Object) "externalTrusted");

			if (val is IBizObj)
				val = ((IBizObj)val).Xml;
			else if (val is IBizObjList)
				val = ((IBizObjList)val).Xml;
				
			param.Value = (val == null ? DBNull.Value : val);
		}

		/// <summary>
		/// Builds a fixed SELECT and returns it after the resource manager resolves it against
		/// info's fields; the parameter values are bound by execute.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj crit = null;

			if (info.containsField("criteria"))
				crit = info.get("criteria") as IBizObj;

				sb.Append(@"
		SELECT
			id, companyId, pageName
		FROM
			SecurePages
		WHERE
			companyId=@companyId AND pageName=@pageName
	");
				
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
		#endregion
	}
}
