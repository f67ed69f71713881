/*
 * Loads the attachment groups of one article, together with each group's files, from SQL Server.
 * It turns the flat rows of a join into a list of ArticleAttachmentGroup business objects. execute
 * gets a connection, builds the command text with createSql, binds @articleId, and hands the
 * reader to ArticleAttachmentGroupFormatter.format. That formatter starts a new group whenever the
 * group id changes. Its nested filesFormatter runs on every row and appends a file to the current
 * group's "files" list. Because filesFormatter reads the parent's CurrentBizObj, it must run after
 * the parent has set that object for the row.
 */
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.DataAccess.AdoNet;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace Swaf.DataAccess
{
	public class GetArticleAttachmentGroupsWithFilesDataAccess:AdoNetDataAccess
	{
		protected override AdoNetFormatter Formatter
		{
			get
			{ 
				return m_formatter; 
			}
		}
		protected ArticleAttachmentGroupFormatter m_formatter = new ArticleAttachmentGroupFormatter();
		public GetArticleAttachmentGroupsWithFilesDataAccess()
		{
		}

		/// <summary>
		/// A retry happens only when the exception message starts with "General network error". The
		/// connection is released and the loop runs again until tries exceeds the connection's
		/// retryCount. For example, with retryCount 2 the third such failure makes tries 3, which
		/// is greater than 2, so it throws and there are at most three attempts.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem conn = null;
			SqlDbType paramType;
			IDbDataParameter param;
			object paramValue;

			int retryCount = 0;
			int tries = 0;

			sqql = "";
			SqlCommand cmd = null;

			while (true)
			{
				try
				{
					// When info has a "_transaction" entry, that entry is the second argument to
					// the connection lookup; otherwise info itself is passed.
					conn = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
					if (conn == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.");

					retryCount = conn.retryCount;
					cmd = conn.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					// Ten seconds, since SqlCommand.CommandTimeout is in seconds.
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)conn.ConnectionTrans;

					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;

					// The generated SQL is written back only when the caller already put a "_sqql"
					// field into info.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);

					paramType = (SqlDbType)(App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier"));
					param = cmd.Parameters.Add("@articleId", paramType, 0);

					// Business objects and lists are bound as their Xml text, and null is bound as
					// DBNull.Value.
					paramValue = info.get("articleId", "externalTrusted");
					if (paramValue is IBizObj)
						paramValue = ((IBizObj)paramValue).Xml;
					else if (paramValue is IBizObjList)
						paramValue = ((IBizObjList)paramValue).Xml;
					param.Value = paramValue == null ? DBNull.Value : paramValue;


					try
					{
						// format reads every row it needs into a list before it returns, so
						// disposing the reader afterwards loses nothing.
						using (IDataReader reader = cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					}
					catch (Exception err)
					{
						if (err.Message.StartsWith("General network error"))
						{
							conn.release();
							// Setting conn to null before continue keeps the finally block from
							// releasing the same connection a second time; the finally still
							// disposes the command.
							conn = null;
							tries++; 
							if (tries > retryCount)
								throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, err);
							continue;
						}
						throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, err);
					}
				}
				catch (Exception err)
				{
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, err);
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

		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType)(App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr));
			IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
			object paramValue = info.get(name, "externalTrusted");
			if (paramValue is IBizObj)
				paramValue = ((IBizObj)paramValue).Xml;
			else if (paramValue is IBizObjList)
				paramValue = ((IBizObjList)paramValue).Xml;
			param.Value = paramValue == null ? DBNull.Value : paramValue;
		}

		/// <summary>
		/// The query text is fixed. The file columns carry a "files" prefix, matching the child
		/// formatter registered under "files", while the group columns keep their plain names. The
		/// text is passed through App.resMgr.resolve, with info wrapped as a dictionary, before it
		/// is returned.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj bizObjCrit = null;
			if (info.containsField("criteria"))
				bizObjCrit = info.get("criteria") as IBizObj;

			 // There is no ORDER BY. Because the formatter starts a new group whenever the id
			 // differs from the previous row's id, rows of one group become a single object only
			 // when they arrive next to each other.
			 sb.Append("\r\n\t  SELECT        ArticleFileAttachments.id AS filesid, ArticleFileGroups.id, ArticleFileGroups.authorizedArticleId, ArticleFileGroups.unauthorizedArticleId,\r\n\t  ArticleFileAttachments.filePathName AS filesfilePathName, ArticleFileAttachments.fileCacheName AS filesfileCacheName, ArticleFileAttachments.description AS filesdescription\r\n\t  FROM            ArticleFileAttachments INNER JOIN\r\n\t  ArticleFileGroups ON ArticleFileAttachments.fileGroupId = ArticleFileGroups.id\r\n\t  WHERE        (ArticleFileGroups.articleId = @articleId)\r\n  ");

			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
		public class ArticleAttachmentGroupFormatter:AdoNetFormatter
		{
			private IBizObjList m_list;
			protected override NodeInfoDictionary ChildNodes
			{
				get
				{ 
					return m_childNodes; 
				}
			}
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition = null;
			public ArticleAttachmentGroupFormatter()
			{
				m_bizObjType = "{0}";
				// The key "files" names the child node that receives the file columns of each row.
				m_childNodes["files"] = new filesFormatter(this);
			}

			/// <summary>
			/// A "_maxRows" value of zero or less means no limit, and the limit counts rows, not
			/// groups. For example, a limit of 5 with two groups of three files each reads 5 rows:
			/// the first group gets 3 files and the second gets 2. With no rows the result is an
			/// empty list.
			/// </summary>
			public object format(INameAddressSupport info, IDataReader reader)
			{
				int max = -1;
				if (info.containsField("_maxRows"))
					max = (int)info.get("_maxRows");


				bool mappedOk = false;

				// A new list is made on each call and kept in m_list so that populateBizObj can
				// add groups to it.
				m_list = App.bizObjMgr.createList("ArticleAttachmentGroup");
			
				if (m_bizObjDefinition == null)
					m_bizObjDefinition = m_list.objectType;


				for (int x = 0; (max <= 0 || x < max) && reader.Read(); )
				{
					if (!mappedOk)
					{
						// The schema is mapped once, on the first row, before any row is
						// populated.
						mapFieldsFromDataReader(reader.GetSchemaTable());

						mappedOk = true;
					}

					if (!populateBizObj(reader, false, info))
						break;
					x++;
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
				// If no reader fields were mapped, the row is skipped but reading goes on.
				if (m_dataReaderFields.Count == 0)
					return true;

				// ** Make the nodeKey out of the data in the current row.
				IComparable nodeKey = makeNodeKey(reader);

				// For group ids A, A, B, a new group is created on rows 1 and 3, and row 2 only
				// adds its file to the first group.
				bool needParent = LastNodeKey == null || parentKeyChanged || ( nodeKey != null && nodeKey.CompareTo(LastNodeKey)!= 0);
				if (needParent)
				{
					// A null key, from a DBNull id, keeps the previous group current, and the
					// children still fill that group.
					if (nodeKey != null)
					{
						LastNodeKey = nodeKey;
						
						m_currentBizObj = createBizObj(info, reader); 

						processFields(reader);
					}
				}

				if (m_currentBizObj != null)
				{
					
					// needParent is passed down so that a change of group forces filesFormatter to
					// start a new file, even when the file id repeats.
					foreach (AdoNetFormatter obj in ChildNodes.Values)
						obj.populateBizObj(reader, needParent, info);
				}

				// The group is added only after its children have run. Its dirty flags are then
				// cleared and isNew is set to false, so the loaded objects look unchanged.
				if (needParent && m_currentBizObj != null)
					m_list.Add(m_currentBizObj);

				if (needParent && m_currentBizObj != null)
				{
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
			}
			protected IComparable makeNodeKey(IDataReader reader)
			{
				// The raw "ID" column is converted through the field factory of the field's type,
				// so it can be compared with LastNodeKey.
				object nodeKey = reader.GetValue(getField("ID").ReaderIndex);

				nodeKey = BaseBizObj.BizObjFieldFactory.createFromNickName((getField("ID")).FieldType.FactoryType, new object[]{nodeKey});

				return nodeKey is DBNull ? null : (IComparable)nodeKey;
			}

			protected override string UpperName
			{
				get
				{ 
					return "ARTICLEATTACHMENTGROUP"; 
				}
			}
			protected override IBizObjDefinition BizObjType
			{
				get
				{ 
					// The definition is looked up once and then cached.
					if(m_bizObjDefinition == null)
						m_bizObjDefinition = App.bizObjMgr.getDefinition("ArticleAttachmentGroup");
					return m_bizObjDefinition; 
				}
			}

			protected void customProcessBizObj(IBizObj obj, IDataReader reader)
			{
			}
			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
			{
				IBizObj obj = null;
				obj = App.bizObjMgr.create("ArticleAttachmentGroup");
				return obj;
			}
			public class filesFormatter : AdoNetFormatter
			{
				private ArticleAttachmentGroupFormatter m_parent;
				private IBizObjList m_list;
				protected override NodeInfoDictionary ChildNodes
				{
					get
					{ 
						return m_childNodes; 
					}
				}
				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
				protected IBizObjDefinition m_bizObjDefinition = null;
				public filesFormatter(ArticleAttachmentGroupFormatter parent)
				{
					m_bizObjType = "{0}";
					m_parent=parent;
				}

				public object format(INameAddressSupport info, IDataReader reader)
				{
					int max = -1;
					if (info.containsField("_maxRows"))
						max = (int)info.get("_maxRows");


					bool mappedOk = false;


					for (int x = 0; (max <= 0 || x < max) && reader.Read(); )
					{
						if (!mappedOk)
						{
							mapFieldsFromDataReader(reader.GetSchemaTable());

							mappedOk = true;
						}

						if (!populateBizObj(reader, false, info))
							break;
						x++;
					}

					return m_list;
				}
				protected override bool RequiresParentName
				{
					get
					{ 
						return true; 
					}
				}

				public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
				{
					if (m_dataReaderFields.Count == 0)
						return true;

					// ** Make the nodeKey out of the data in the current row.
					IComparable nodeKey = makeNodeKey(reader);

					// A true parentKeyChanged starts a new file even when its id equals the last
					// one, so a file row under a new group is never merged into the previous
					// group.
					bool needParent = LastNodeKey == null || parentKeyChanged || ( nodeKey != null && nodeKey.CompareTo(LastNodeKey)!= 0);
					if (needParent)
					{
						if (nodeKey != null)
						{
							LastNodeKey = nodeKey;
						
							// The target list is fetched again from the parent's current group, so
							// each file lands in the group of its own row.
							m_list = m_parent.CurrentBizObj.get("files") as IBizObjList; 
							m_currentBizObj = createBizObj(info, reader); 

							processFields(reader);
						}
					}

					if (m_currentBizObj != null)
					{
					
						foreach (AdoNetFormatter obj in ChildNodes.Values)
							obj.populateBizObj(reader, needParent, info);
					}

					// m_list here is always the list of the group that was current when this file
					// started.
					if (needParent && m_currentBizObj != null)
						m_list.Add(m_currentBizObj);

					if (needParent && m_currentBizObj != null)
					{
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}

					return true;
				}
				protected IComparable makeNodeKey(IDataReader reader)
				{
					object nodeKey = reader.GetValue(getField("ID").ReaderIndex);

					nodeKey = BaseBizObj.BizObjFieldFactory.createFromNickName((getField("ID")).FieldType.FactoryType, new object[]{nodeKey});

					return nodeKey is DBNull ? null : (IComparable)nodeKey;
				}

				protected override string UpperName
				{
					get
					{ 
						return "FILES"; 
					}
				}
				protected override IBizObjDefinition BizObjType
				{
					get
					{ 
						if(m_bizObjDefinition == null)
							m_bizObjDefinition = App.bizObjMgr.getDefinition("ArticleFileAttachment");
						return m_bizObjDefinition; 
					}
				}

				protected void customProcessBizObj(IBizObj obj, IDataReader reader)
				{
				}
				protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
				{
					IBizObj obj = null;
					obj = App.bizObjMgr.create("ArticleFileAttachment");
					return obj;
				}
			}
		}
	}
}
