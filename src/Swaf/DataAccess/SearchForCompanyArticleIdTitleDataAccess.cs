/*
 * Runs a company-scoped article title search against the database named by
 * DB.$ArticleDBConnection$ and returns the rows as a list of Article bizobjs. execute gets a
 * connection item, builds the SQL through createSql, binds @companyId, @treeName and @search from
 * info, and hands the reader to the nested ArticleFormatter. ArticleFormatter turns consecutive
 * rows that share an ID into one bizobj, then optionally strips a title prefix, fills a default
 * media cache name and rebases depth. A "General network error" releases the connection and
 * retries the whole sequence up to the connection's retryCount.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Swaf.DataAccess.AdoNet;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Implements IDataAccess. This is a AdoNetDataAccess derived
	/// class that searches the articles of a company by title and
	/// formats the output from the query into a bizobj list of articles.
	/// </summary>
	public class SearchForCompanyArticleIdTitleDataAccess : AdoNetDataAccess
	{
		#region Overrides
		/// <summary>
		/// Hands the base class the single ArticleFormatter instance, so formatter state persists
		/// across execute calls on this object.
		/// </summary>
		override protected AdoNetFormatter Formatter { get { return m_formatter; } }
		#endregion

		protected ArticleFormatter		m_formatter = new ArticleFormatter();

		public SearchForCompanyArticleIdTitleDataAccess()
			: base()
		{
		}

		#region IDataAccess Members
		override public object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem	connItem = null;
			SqlDbType		dbType;
			IDbDataParameter param;
			object			objTmp;
			int				retry = 0;
			int				tryCount = 0;

			sqql = "";
			SqlCommand	cmd = null;

			while (true)
			{
				try
				{
					// When info carries "_transaction", that value is the lookup context, so the
					// command joins that caller's connection and transaction; otherwise info
					// itself is the context.
					connItem = (IConnectionItem)App.appData.get( App.resMgr.resolve("DB.$ArticleDBConnection$"), (info.containsField("_transaction") ? info.get("_transaction") : info));
					if (connItem == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);
	
					// The retry limit comes from the connection item and is re-read on every
					// attempt.
					retry = connItem.retryCount;
					cmd = connItem.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)connItem.ConnectionTrans;
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
	
					// The generated SQL is written back only if the caller already put a "_sqql"
					// field in info.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);
	
					dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@companyId", dbType);
					objTmp = info.get("companyId", "externalTrusted");
					if (objTmp is IBizObj)
						objTmp = ((IBizObj)objTmp).Xml;
					else if (objTmp is IBizObjList)
						objTmp = ((IBizObjList)objTmp).Xml;
					// Bizobj values are sent as their XML and null becomes DBNull, so an absent
					// value binds SQL NULL rather than dropping the parameter.
					param.Value = objTmp == null ? DBNull.Value : objTmp;

					dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					param = cmd.Parameters.Add("@treeName", dbType);
					objTmp = info.get("treeName", "externalTrusted");
					if (objTmp is IBizObj)
						objTmp = ((IBizObj)objTmp).Xml;
					else if (objTmp is IBizObjList)
						objTmp = ((IBizObjList)objTmp).Xml;
					param.Value = objTmp == null ? DBNull.Value : objTmp;

					dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("String");
					param = cmd.Parameters.Add("@search", dbType);
					objTmp = info.get("search", "externalTrusted");
					if (objTmp is IBizObj)
						objTmp = ((IBizObj)objTmp).Xml;
					else if (objTmp is IBizObjList)
						objTmp = ((IBizObjList)objTmp).Xml;
					param.Value = objTmp == null ? DBNull.Value : objTmp;

					try
					{
						using (IDataReader reader = cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					}
					catch (Exception e)
					{
						// Only errors whose message begins "General network error" are retried;
						// any other failure is wrapped and thrown at once.
						if (e.Message.StartsWith("General network error"))
						{
							// Releasing here and nulling connItem stops the finally block from
							// releasing the same item a second time before the next attempt.
							connItem.release();
							connItem = null;
							tryCount++;

							// With retryCount 2 the first and second network errors retry and the
							// third throws, so up to three attempts run.
							if (tryCount > retry)
								throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, e);
							continue;
						}
						else
							throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, e);
					}
				}
				catch (Exception e)
				{
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, e);
				}
				finally
				{
					// Runs on return, throw and continue alike, disposing the command and
					// releasing any connection still held.
					if (cmd != null)
						cmd.Dispose();
					if (connItem != null)
						connItem.release();
				}
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Binds one parameter named "@" + dbName, resolving the SQL type from its nickname and
		/// converting bizobj values to XML and null to DBNull, as execute does inline.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType			dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter	param = cmd.Parameters.Add("@" + dbName, dbType);
			object				objTmp = info.get(name, "externalTrusted");
			if (objTmp is IBizObj)
				objTmp = ((IBizObj)objTmp).Xml;
			else if (objTmp is IBizObjList)
				objTmp = ((IBizObjList)objTmp).Xml;
			param.Value = objTmp == null ? DBNull.Value : objTmp;
		}

		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj		oSearch = null;

			if (info.containsField("criteria"))
				oSearch = info.get("criteria") as IBizObj;

			// The search term is wrapped in % on both sides, so "port" matches any title
			// containing it; rows are ordered by keyName, not by article ID.
			sb.Append("\r\n\t\tSELECT\r\n\t\t\tArticles.id, baseTitle, translatedTitles, translationDetails, c.keyName\r\n\t\tFROM\r\n\t\t\tArticles\r\n\t\t\tLEFT OUTER JOIN ObjectTreeNodes t ON t.objectId = Articles.id\r\n\t\t\tLEFT OUTER JOIN ObjectTreeCounts c on t.objectId = c.objectId\r\n\t\tWHERE\r\n\t\t\tcompanyId = @companyId AND treeName = @treeName AND\r\n\t\t\tbaseTitle like '%' + @search + '%'\r\n\t\tORDER BY\r\n\t\t\tc.keyName\r\n\t");

			// The SQL text is passed through the resource manager with info wrapped as a
			// dictionary before it is used.
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
		#endregion

		public class ArticleFormatter : AdoNetFormatter
		{
			#region Overrides
			override protected NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
			#endregion

			#region Private Fields
			private IBizObjList					m_list;
			protected NodeInfoDictionary		m_childNodes = new NodeInfoDictionary();
			/// <summary>
			/// firstDepth, resetDepth, stripLeading and setup are never reset in format, so values
			/// read on the first call carry into later calls on the same instance.
			/// </summary>
			private int firstDepth = -1;
			private bool resetDepth = false;
			private bool stripLeading = true;
			private bool setup = false;

			protected IBizObjDefinition	m_bizObjDefinition = null;
			#endregion

			public ArticleFormatter()
			{
				m_bizObjType = "{0}";
			}
	
			public object format(INameAddressSupport info, IDataReader reader)
			{
				// A _maxRows of zero or less, or none at all, means no row limit.
				int int_maxRows = -1;
				if (info.containsField("_maxRows"))
					int_maxRows = (int)info.get("_maxRows");

				bool	fieldInitialized = false;
				m_list = App.bizObjMgr.createList("Article");
				if ( m_bizObjDefinition == null )
					m_bizObjDefinition = m_list.objectType;
				
				int rowCount = 0;
				while (reader.Read())
				{
					if (!fieldInitialized)
					{
						// Field mapping uses the schema of the first row only, and happens only if
						// at least one row is returned.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						fieldInitialized = true;
					}				
				
					if (!populateBizObj(reader, false, info))
						break;
					rowCount++;
					
					if (int_maxRows > 0 && rowCount >= int_maxRows)
						break;
				}
				
				return m_list;
			}
	
			#region AdoNetFormatter Overrides
			override public bool populateBizObj(System.Data.IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				if (m_dataReaderFields.Count == 0)
					return true;

				#region Populate key from dataReader
				IComparable key = makeNodeKey(reader);
				// A new article starts when the ID differs from the previous row's, so rows A, A,
				// B give two bizobjs; repeated IDs merge only when adjacent.
				bool newNodeKey = (LastNodeKey == null || parentKeyChanged) || (key != null && key.CompareTo(LastNodeKey) != 0);

				if (newNodeKey)
				{
					if (key != null)
					{
						LastNodeKey = key;
						m_currentBizObj = createBizObj(info, reader);
						processFields(reader);
					}
				}
				#endregion

				#region Process Children
				if (m_currentBizObj != null)
					foreach (AdoNetFormatter childFormatter in ChildNodes.Values)
						childFormatter.populateBizObj(reader, newNodeKey, info);
				#endregion

				#region Add or handle BizObj
				if ( newNodeKey )
				{
					try
					{
						if (!setup)
						{
							// stripLeading is on unless info gives false or a string equal to
							// "False" in any case; resetDepth needs the string "true".
							if ( info.get("stripLeading") is bool )
								stripLeading = (bool)info.get( "stripLeading" );
							else if ( info.get("stripLeading") is string )
								stripLeading = string.Compare((string)info.get("stripLeading"),"False",true) != 0;

							resetDepth = info.get("resetDepth") is string &&
										 string.Compare((string)info.get("resetDepth"),"true",true) == 0;

							setup = true;
						}

						// An exception thrown here is caught below and also skips the title
						// stripping for that row.
						if ( CurrentBizObj.get("mediaCacheName").ToString().Length == 0 )
							CurrentBizObj.put("mediaCacheName",info.get("defaultCacheName"));

						if ( stripLeading )
						{
							string title = (string)CurrentBizObj.get("baseTitle");
							// Only text after the first "~!" is kept, so "07~!Intro" becomes
							// "Intro".
							int sep = title.IndexOf("~!");
							if ( sep != -1 )
								CurrentBizObj.put("baseTitle",title.Substring(sep+2));
						}
					}
					catch (Exception)
					{}

					try
					{
						if ( resetDepth )
						{
							if ( firstDepth == -1 )
								firstDepth = (int)CurrentBizObj.get("depth");

							// Depths are made relative to the first article seen, so 3, 4, 5
							// become 0, 1, 2.
							CurrentBizObj.put("depth",((int)CurrentBizObj.get("depth")) - firstDepth);
						}
					}
					catch (Exception)
					{}
				}

				if ( newNodeKey && m_currentBizObj != null )
					m_list.Add(m_currentBizObj);

				if ( newNodeKey && m_currentBizObj != null)
				{
					// Clearing flags and isNew makes each loaded article look unchanged and
					// already stored.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}
				#endregion

				return true;
			}
	
			protected IComparable makeNodeKey(System.Data.IDataReader reader)
			{
				// The key comes from the mapped "ID" column, converted to that field's bizobj
				// type; DBNull yields a null key, which starts no new article.
				object val = reader.GetValue(getField("ID").ReaderIndex);
				val = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
				return val is DBNull ? null : (IComparable)val;
			}
	
			override protected bool RequiresParentName { get { return false; } }
			#endregion

			#region Overrides
			override protected string UpperName { get { return "ARTICLE"; } }
			override protected IBizObjDefinition BizObjType
			{
				get
				{
					// The Article definition is fetched lazily once and then cached, unless format
					// has already set it from the list type.
					if ( m_bizObjDefinition == null )
						m_bizObjDefinition = App.bizObjMgr.getDefinition("Article");
					return m_bizObjDefinition;
				}
			}

			#endregion

			#region Protected Helper Methods
			protected void customProcessBizObj(IBizObj obj, IDataReader reader)
			{
			}

			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
			{
				IBizObj obj = null;
				// Always a fresh Article, whatever the row holds; fields are filled afterwards by
				// processFields.
				obj = App.bizObjMgr.create("Article");
				return obj;
			}
			#endregion
		}
	}
}
