/*
 * Runs one fixed query that returns the keyword rows of a single keyword set, ordered by keyword,
 * and turns them into an ArticleKeyword business-object list. execute gets a connection item,
 * builds the SQL with createSql, binds @setId, and hands the open reader to the nested
 * ArticleKeywordFormatter. The formatter maps reader columns on the first row, then calls
 * populateBizObj once per row, which starts a new object whenever the ID changes. Execution is
 * retried only on general network errors, up to the connection item's retry count.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;

using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	public class GetArtcleKeywordSetKeywordsDataAccess : AdoNetDataAccess
	{
		protected GetArtcleKeywordSetKeywordsDataAccess.ArticleKeywordFormatter m_formatter = new GetArtcleKeywordSetKeywordsDataAccess.ArticleKeywordFormatter();
		protected override AdoNetFormatter Formatter { get { return m_formatter; } }
		public GetArtcleKeywordSetKeywordsDataAccess() { }

		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem connItem = null;
			object parmObj;
			int retryCount = 0;
			int iRetry = 0;
			sqql = "";

			SqlCommand cmd = null;

			while (true)
			{ // begin retry iteration...
				try
				{
					const string connectionResName = "DB.$ArticleDBConnection$";

					// callers can pass a Transaction object as an alternative to the normal
					// rules of getting a connection object;
					connItem = (IConnectionItem)App.appData.get(App.resMgr.resolve(connectionResName), (info.containsField("_transaction")) ? info.get("_transaction") : info);

					if (connItem == null) throw new DataRequestException("Unable to retrieve IConnectionItem "+connectionResName+".");
					retryCount = connItem.retryCount;

					cmd = connItem.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)connItem.ConnectionTrans;

					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;

					// The SQL text is written back only when the caller already placed a "_sqql"
					// field in info.
					if (info.containsField("_sqql")) info.put("_sqql", sqql);

					// @setId is bound as a UniqueIdentifier with size 0; a business object or list
					// value is sent as its Xml, and null becomes DBNull.
					SqlDbType setIdParamType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					IDbDataParameter setIdParam = cmd.Parameters.Add("@setId", setIdParamType, 0);
					parmObj = info.get("setId", "externalTrusted");
					if (parmObj is IBizObj) parmObj = ((IBizObj)parmObj).Xml; else if (parmObj is IBizObjList) parmObj = ((IBizObjList)parmObj).Xml;
					setIdParam.Value = ((parmObj == null) ? DBNull.Value : parmObj);

					try
					{
						using (IDataReader rdr = cmd.ExecuteReader())
						{
							return m_formatter.format(info, rdr);
						}
					}
					catch (Exception ex3)
					{
						// Only errors whose message starts with "General network error" are
						// retried. The connection is released and nulled so the finally block does
						// not release it twice, and continue restarts the loop with a new
						// connection. With retryCount 2, the command runs at most three times.
						if (ex3.Message.StartsWith("General network error"))
						{
							connItem.release();
							connItem = null;
							iRetry++;
							if (iRetry <= retryCount) continue; else throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, ex3);
						}
						throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, ex3);
					}
				}
				catch (Exception ex2)
				{
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, ex2);
				}
				finally
				{
					if (cmd != null) cmd.Dispose();
					if (connItem != null) connItem.release();
				}
			} // ...end retry iteration
		}

	protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
	{
		SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
		IDbDataParameter parm = cmd.Parameters.Add("@" + dbName, paramType);
		object parmObj = info.get(name, "externalTrusted");
		if (parmObj is IBizObj) parmObj = ((IBizObj)parmObj).Xml; else if (parmObj is IBizObjList) parmObj = ((IBizObjList)parmObj).Xml;
		parm.Value = ((parmObj == null) ? DBNull.Value : parmObj);
	}

		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj whereCriteriaObj = null;

			if (info.containsField("criteria")) whereCriteriaObj = info.get("criteria") as IBizObj;

			sb.Append(@"
		SELECT        id, keywordSetId, keyword, displayName
		FROM            ArticleKeywords
		WHERE        (keywordSetId = @setId)
		order by keyword
	");

			// Resource references in the SQL text are resolved against the fields of info, read
			// through a dictionary wrapper.
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
	public class ArticleKeywordFormatter : AdoNetFormatter
	{
		protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
		protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }

		protected IBizObjDefinition m_bizObjDefinition = null;
		private IBizObjList m_list;

		public ArticleKeywordFormatter() { m_bizObjType = "{0}"; }

		public object format(INameAddressSupport info, IDataReader reader)
		{
			int maxRows = -1;
			// _maxRows counts reader rows, not objects; with 5 the loop stops after the fifth row,
			// and zero or a negative value means no limit.
			if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");
			bool isInitialized = false;
			// A new list is created on every call.
			m_list = App.bizObjMgr.createList("ArticleKeyword");
			// The definition is cached from the list's object type on the first call.
			if (m_bizObjDefinition == null) m_bizObjDefinition = m_list.objectType;

			int rows = 0;

			while (reader.Read())
			{
				if (!isInitialized)
				{
					// Column mapping happens once, from the first row's schema; an empty result
					// skips it and returns the empty list.
					mapFieldsFromDataReader(reader.GetSchemaTable());
					isInitialized = true;
				}

				if (!populateBizObj(reader, false, info)) break;

				rows++;
				if ((maxRows > 0) && (rows >= maxRows)) break;

			} // while

			return m_list;
		}

		protected override bool RequiresParentName { get { return false; } }

		public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
		{
			// With no mapped reader fields, the row is skipped but reading continues.
			if (m_dataReaderFields.Count == 0) return true;

			IComparable newId = makeNodeKey(reader);
			// A new object starts when there is no previous key, when the parent signals a change,
			// or when a non-null ID differs from the last one. A null ID never counts as a change
			// once a key exists.
			bool rootKeyChanged = ((LastNodeKey == null) || parentKeyChanged) ? (true) : ((newId == null) ? (false) : (newId.CompareTo(LastNodeKey) != 0));

			if (rootKeyChanged)
			{
				if (newId != null)
				{
					LastNodeKey = newId;
					m_currentBizObj = createBizObj(info, reader);
					processFields(reader);
				}
			}

			if (m_currentBizObj != null)
			{
				// Child formatters get the same change flag, so they can start their own nodes in
				// step with this one.
				foreach (AdoNetFormatter childFormatter in ChildNodes.Values)
				{
					childFormatter.populateBizObj(reader, rootKeyChanged, info);
				}
			}

			if (rootKeyChanged && m_currentBizObj != null) m_list.Add(m_currentBizObj);
			if (rootKeyChanged && m_currentBizObj != null)
			{
				// Clearing dirty flags and isNew makes the object read as loaded from storage, not
				// as an unsaved edit.
				m_currentBizObj.clearDirtyFlags();
				m_currentBizObj.isNew = false;
			}

			return true;
		}

		protected IComparable makeNodeKey(IDataReader reader) 
		{ 
			// The raw ID value is converted through the field's factory type; DBNull yields a null
			// key.
			object id = reader.GetValue(getField("ID").ReaderIndex);
			id = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, id);
			return (id is DBNull) ? null : (IComparable)id;
		}

		protected override string UpperName { get { return "ARTICLEKEYWORD"; } }
		/// <summary>
		/// The definition is looked up lazily and cached, unless format has already set it from the
		/// list.
		/// </summary>
		protected override IBizObjDefinition BizObjType { get { if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("ArticleKeyword"); return m_bizObjDefinition; } }

		protected void customProcessBizObj(IBizObj obj, IDataReader reader)
		{
		}

		protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
		{
			IBizObj obj = null;
			obj = App.bizObjMgr.create("ArticleKeyword");
			return obj;
		}

	}
} // class GetArtcleKeywordSetKeywordsDataAccess
} // namespace Swaf.DataAccess
