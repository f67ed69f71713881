/*
 * Counts the articles matched to each keyword of one keyword set and writes each count onto the
 * keyword object already present in a caller-supplied list. `execute` gets a connection, builds
 * the SQL via `createSql`, binds `@setId` and passes the reader to the nested formatter. The
 * formatter finds each row's keyword by its ID in a keyed index of the `_list` entry and copies
 * the row's fields onto it. Errors whose message starts with "General network error" are retried
 * up to the connection's retry count, and other failures are wrapped in `DataRequestException`.
 */
namespace Swaf.DataAccess
{
	using Swaf.DataAccess.AdoNet;
	using Swaf.Container;
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Text;
	using Swaf.BizObj;

	public class GetArticleKeywordMatchCountsDataAccess : AdoNetDataAccess
	{
		protected override AdoNetFormatter Formatter
		{
			get { return m_formatter; }
		}

		protected ArticleKeywordFormatter m_formatter = new ArticleKeywordFormatter();
		
		public GetArticleKeywordMatchCountsDataAccess()
		{
		}

		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem conn = null;
			SqlDbType dbType;
			IDbDataParameter parameter;
			object paramValue;
			int retries = 0;
			int curRetryCount = 0;

			sqql = "";
			SqlCommand cmd = null;
			while (true)
			{
				try
				{
					// When info carries a `_transaction` field, that value is the lookup context,
					// so the command runs on that transaction's connection; otherwise info itself
					// is used.
					conn = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
					if (conn == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
					retries = conn.retryCount;

					cmd = conn.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)conn.ConnectionTrans;
					sqql = createSql(info, cmd);

					cmd.CommandText = sqql;
					// The generated SQL is written back only when the caller has already placed a
					// `_sqql` field in info.
					if (info.containsField("_sqql")) info.put("_sqql", sqql);

					// Add parameters
					dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					parameter = cmd.Parameters.Add("@setId", dbType, 0);
					paramValue = info.get("setId", "externalTrusted");
					// Business objects are sent as their Xml, and null becomes `DBNull`.
					if (paramValue is IBizObj) paramValue = ((IBizObj)paramValue).Xml; else 
						if (paramValue is IBizObjList) paramValue = ((IBizObjList)paramValue).Xml;
					parameter.Value = paramValue == null ? DBNull.Value : paramValue;

					// Execute the direct command
					try
					{
						// The reader is disposed before the result is returned, then the finally
						// block disposes the command and releases the connection.
						using (IDataReader reader = cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					}
					catch (Exception ex)
					{
						// With a retry count of 2, the counter reaches 1 and 2 and loops again,
						// and a third network error throws, so there are at most three attempts.
						if (ex.Message.StartsWith("General network error"))
						{
							conn.release();
							// Nulling the connection keeps the finally block from releasing it a
							// second time before the loop fetches a new one.
							conn = null;
							curRetryCount++;
							if (curRetryCount > retries) throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, ex);
							else continue;
						}
						else throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, ex);
					}
				}
				catch (Exception ex)
				{
					// This also catches the `DataRequestException`s thrown just above, so callers
					// receive them nested inside this setup-failure message.
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				}
				finally
				{
					if (cmd != null) cmd.Dispose();
					if (conn != null) conn.release();
				}
			}
		}

		// Use this for ints, dates, floats, etc.
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			// Binds the info field `name` as `@dbName`, with the type taken from a nickname,
			// applying the same Xml and `DBNull` conversion used for `@setId`.
			SqlDbType dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter parameter = cmd.Parameters.Add("@" + dbName, dbType);
			object val = info.get(name, "externalTrusted");
			if (val is IBizObj) val = ((IBizObj)val).Xml; else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
			parameter.Value = val == null ? DBNull.Value : val;
		}

		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			
			IBizObj crit = null;
			if (info.containsField("criteria")) crit = info.get("criteria") as IBizObj;

			sb.Append("\r\n\t\tSELECT        ArticleKeywordMatches.keywordId AS id, COUNT(ArticleKeywordMatches.articleId) AS articleMatchCount\r\n\t\tFROM            ArticleKeywords INNER JOIN\r\n\t\tArticleKeywordMatches ON ArticleKeywords.id = ArticleKeywordMatches.keywordId\r\n\t\tWHERE        (ArticleKeywords.keywordSetId = @setId)\r\n\t\tGROUP BY ArticleKeywordMatches.keywordId\r\n\t");
			
      // The query text is passed through the resource resolver with info's fields as its
      // dictionary before it is returned.
      return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}

		/// <summary>
		/// Fills keyword objects that already exist in the caller's list, matching each row to one
		/// by its ID.
		/// </summary>
		public class ArticleKeywordFormatter : AdoNetFormatter
		{
			private IKeyedBizObjList m_list;

			protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

			protected IBizObjDefinition m_bizObjDefinition = null;

			public ArticleKeywordFormatter()
			{
				m_bizObjType = "{0}";
			}

			public object format(INameAddressSupport info, IDataReader reader)
			{
				int maxRows = -1;
				// A positive `_maxRows` caps the rows read; otherwise the limit stays at -1 and
				// every row is read.
				if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");
				bool firstTime = false;
				IBizObjList list = info.get("_list") as IBizObjList;//article keyword tree
				m_list = list.getIndex(list.objectType.KeyFieldNames);
				
				// The definition is taken from the first list formatted and kept for later calls.
				if (m_bizObjDefinition == null)
				{
					m_bizObjDefinition = ((IBizObjList)m_list).objectType;
				}

				// Populate reply list
				int numRows = 0;
				while (reader.Read())
				{
					if (!firstTime)
					{
						// Column-to-field mapping is built once, from the first row's schema.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						firstTime = true;
					}
					// `populateBizObj` here always returns true, so the loop ends only at the end
					// of the reader or at the row cap; for example, with `_maxRows` set to 5, it
					// stops after the fifth row.
					if (!populateBizObj(reader, false, info)) break;
					numRows++;
					if (maxRows > 0 && numRows >= maxRows) break;
				}
				return m_list;
			}

			protected override bool RequiresParentName { get { return false; } }

			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				// With no mapped columns, the row is skipped.
				if (m_dataReaderFields.Count == 0) return true;

				// Try to calculate the child key, if available
				IComparable calculatedNodeKey = makeNodeKey(reader);
				
				// Determine whether the mapper needs to populate the child key
				bool needNewChild = (LastNodeKey == null || parentKeyChanged) ||
					// Ok, we don't have a child key, try to calculate it
					(calculatedNodeKey != null && calculatedNodeKey.CompareTo(LastNodeKey) != 0);
				
				// Because the query groups by keywordId, each row normally has a new ID, so each
				// row selects a different keyword.
				if (needNewChild)
				{
					if (calculatedNodeKey != null)
					{
						LastNodeKey = calculatedNodeKey;

						m_currentBizObj = m_list.find(calculatedNodeKey, false);
						processFields(reader);
					}
				}

				if (m_currentBizObj != null)
				{
					foreach (AdoNetFormatter mapper in ChildNodes.Values)
					{
						mapper.populateBizObj(reader, needNewChild, info);
					}
				}
				// Clearing the dirty flags and `isNew` makes the written counts look like loaded
				// data rather than pending edits.
				if (needNewChild && m_currentBizObj != null)
				{
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
			}

			protected IComparable makeNodeKey(IDataReader reader)
			{
				IComparable key;
				object o = reader.GetValue(getField("ID").ReaderIndex);
				// The raw ID is converted to the ID field's declared type; a `DBNull` ID yields a
				// null key, and then no object is selected.
				o = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, o);
				key = o is DBNull ? null : (IComparable)o;
				return key;
			}

			protected override string UpperName
			{
				get { return "ARTICLEKEYWORD"; }
			}

			protected override IBizObjDefinition BizObjType
			{
				get 
				{ 
					// When `format` has not yet set the definition, this falls back to the
					// `ArticleKeyword` definition.
					if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("ArticleKeyword");
					return m_bizObjDefinition; 
				}
			}

			protected void customProcessBizObj(IBizObj obj, IDataReader reader)
			{
			}

			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
			{
				IBizObj retVal = null;
				retVal = App.bizObjMgr.create("ArticleKeyword");
				return retVal;
			}
		}
	}
}
