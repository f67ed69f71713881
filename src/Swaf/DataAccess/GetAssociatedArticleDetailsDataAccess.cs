/*
 * Loads the articles linked to one related item under one association name, for one company, and
 * returns them as an "Article" business-object list. execute gets a pooled connection, builds the
 * SQL in createSql, binds three parameters from info and hands the open reader to
 * ArticleFormatter. ArticleFormatter turns reader rows into Article objects, and its nested
 * primaryPictureFormatter fills each article's primaryPicture from the same rows. A "General
 * network error" makes execute release the connection and run the whole sequence again, up to the
 * connection's retryCount.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;



namespace Swaf.DataAccess
{
	/// <summary>
	/// Data-access command whose result is whatever ArticleFormatter.format returns for the query
	/// built in createSql.
	/// </summary>
	public class GetAssociatedArticleDetailsDataAccess: AdoNetDataAccess
	{
		/// <summary>
		/// One formatter per instance; format resets its list each call but keeps the cached
		/// definition between calls.
		/// </summary>
		protected ArticleFormatter m_formatter = new ArticleFormatter();

		#region Public methods
		public GetAssociatedArticleDetailsDataAccess()
		{
		}

		/// <summary>
		/// Each loop pass acquires a connection, creates the command, builds SQL and parameters,
		/// then reads; the finally block disposes the command and releases the connection on every
		/// exit, including a retry via continue. sqql and cmdx report the text and command to the
		/// caller.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem cx =  null;

			sqql = "";
			SqlCommand cmd = null; 
			int retryCount = 0;
			int retry = 0;
			while(true)
			{
				try
				{
					// When info carries "_transaction", that object is the lookup context, so the
					// caller's transaction connection is reused rather than a fresh one.
					cx = App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"), info.containsField("_transaction") ?   info.get("_transaction")  : info) as IConnectionItem;
					if(cx == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.", null);                

					// Read from the connection each pass; with retryCount 2 the query runs at most
					// three times.
					retryCount = cx.retryCount;

					cmd = cx.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;

					// CommandTimeout is in seconds, so a query running past 10 seconds fails.
					cmd.CommandTimeout = 10;
					// Enlists the command in the connection's transaction when there is one; the
					// cast gives null otherwise.
					cmd.Transaction = cx.ConnectionTrans as SqlTransaction;


					// SQL must be built before the parameters are added because createSql only
					// reads info and never touches cmd.Parameters.
					sqql = createSql(info, cmd);

					cmd.CommandText = sqql;
					// Echoes the SQL back only when the caller has already placed a "_sqql" field
					// to receive it.
					if(info.containsField("_sqql"))
						info.put("_sqql", sqql);

			
					
					#region @relatedItemId - UniqueIdentifier
					// The SqlDbType comes from the factory nickname, so the parameter type follows
					// the nickname's registration.
					System.Data.SqlDbType sqlRelatedItemIdType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					System.Data.IDbDataParameter paramRelatedItemId = cmd.Parameters.Add("@relatedItemId", sqlRelatedItemIdType);
					// Business objects and lists are bound as their XML text, and null becomes
					// DBNull so the parameter is sent as SQL NULL.
					object relatedItemId = info.get("relatedItemId", "externalTrusted");
					if(relatedItemId is IBizObj)
						relatedItemId = ((IBizObj)relatedItemId).Xml;
					else if (relatedItemId is IBizObjList)
						relatedItemId = ((IBizObjList)relatedItemId).Xml;
					paramRelatedItemId.Value = relatedItemId == null ? System.DBNull.Value : relatedItemId;
					#endregion
				
					#region @associationName - UnicodeVarChar
					System.Data.SqlDbType sqlAssociationNameType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar");
					System.Data.IDbDataParameter paramAssociationName = cmd.Parameters.Add("@associationName", sqlAssociationNameType);
					object associationName = info.get("associationName", "externalTrusted");
					if(associationName is IBizObj)
						associationName = ((IBizObj)associationName).Xml;
					else if (associationName is IBizObjList)
						associationName = ((IBizObjList)associationName).Xml;
					paramAssociationName.Value = associationName == null ? System.DBNull.Value : associationName;
					#endregion

					#region @companyId - UniqueIdentifier
					System.Data.SqlDbType sqlCompanyIdType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					System.Data.IDbDataParameter paramCompanyId = cmd.Parameters.Add("@companyId", sqlCompanyIdType);
					object companyId = info.get("companyId", "externalTrusted");
					if(companyId is IBizObj)
						companyId = ((IBizObj)companyId).Xml;
					else if (companyId is IBizObjList)
						companyId = ((IBizObjList)companyId).Xml;
					paramCompanyId.Value = companyId == null ? System.DBNull.Value : companyId;
					#endregion




					IDataReader reader; 
					try
					{
						// The reader is disposed by the using block once format has consumed it,
						// before the finally disposes the command.
						reader = cmd.ExecuteReader();

						using (reader)
							return m_formatter.format(info, reader);

					}
					catch (System.Exception ex)
					{
						// Only errors whose message begins with this text are retried; the
						// connection is released and cleared here so the finally does not release
						// it a second time.
						if (ex.Message.StartsWith("General network error"))
						{
							cx.release();
							cx = null;
							++retry;
							if (retry <= retryCount)
								continue;

							throw new DataRequestException(this.GetType().Name, 
								"General network error executing data command" + sqql, ex);
						}

						throw new DataRequestException(this.GetType().Name, 
							"Error executing data command" + sqql, ex);
					}
				}
				catch (System.Exception ex)
				{
					throw new DataRequestException(this.GetType().Name, 
						"Failure setting up parameters for query: " + sqql, ex);
				}
				finally
				{
					if(cmd != null)
						cmd.Dispose();
					if(cx != null)
						cx.release();
				}
			}
		}

		#endregion

		#region Protected
		protected override Swaf.DataAccess.AdoNet.AdoNetFormatter Formatter { get { return m_formatter; } }

		/// <summary>
		/// Performs the same type lookup, value conversion and NULL mapping as each inline
		/// parameter block in execute, for a parameter named "@" + dbName read from info field
		/// name.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			System.Data.SqlDbType sqlParamType = 
				(System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			System.Data.IDbDataParameter param = cmd.Parameters.Add("@" + dbName, sqlParamType);
			object paramValue = info.get(name, "externalTrusted");
			if(paramValue is IBizObj)
				paramValue = ((IBizObj)paramValue).Xml;
			else if (paramValue is IBizObjList)
				paramValue = ((IBizObjList)paramValue).Xml;
			param.Value = paramValue == null ? System.DBNull.Value : paramValue;
		}

		/// <summary>
		/// Builds the SELECT column by column from the "details" level, then the joins and the
		/// fixed filter on the three parameters.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			System.Text.StringBuilder sb = new StringBuilder(512);
			IBizObj criteria = null;
			// criteria is read when present but the generated text does not depend on it.
			if(info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;
			// info must contain "details"; the unboxing cast fails if it is null or not a
			// DetailLevel.
			DetailLevel dl = (DetailLevel)info.get("details");

			// Every optional fragment ends in a comma and the closing column list starts without
			// one, so any combination of levels still yields valid SQL.
			sb.Append(@"
		SELECT
		a.id,
		");
			// Levels are compared by order, so basicDetails also gets the idAndTitle columns and
			// fullDetails gets all of them.
			if(dl >= DetailLevel.idAndTitle)
			sb.Append(@"a.baseTitle,a.uniqueTitle,a.readMoreJump,");
			if(dl >= DetailLevel.basicDetails)
			sb.Append(@"
						a.summary AS baseSummary, a.keyword, a.dateUpdated, a.dateCreated,
						u.lastName AS counts_author_lastName, u.id AS counts_author_id, u.firstName AS counts_author_firstName, u.userName AS counts_author_username, 
						p.id AS primaryPictureId,
						p.name AS primaryPictureName, p.fileName AS primaryPictureFileName, p.caption AS primaryPictureCaption, 
					");
			// Translation columns are added only when "includeTranslations" is the boxed value
			// true; a null or the string "true" leaves them out.
			if(dl >= DetailLevel.basicDetails && true.Equals(info.get("includeTranslations")))
			sb.Append(@"a.translatedTitles,a.translatedSummaries,a.translationDetails,");
			if(dl >= DetailLevel.fullDetails)
			{
			sb.Append(@"a.body as baseBody,");
				if(true.Equals(info.get("includeTranslations")))
				sb.Append(@"a.translatedBodies,");
			}
			// Tree node and count joins are outer joins, so an article without a tree node still
			// returns a row with NULLs in those columns.
			sb.Append(@"
		t.objectId, t.parentId, t.parentHostId, c.keyName, c.depth, c.rootId
		FROM
		ArticleAssociations AS aa
		INNER JOIN Articles AS a on a.id = aa.articleId
		LEFT OUTER JOIN	ObjectTreeNodes AS t ON a.id = t.objectId
		LEFT OUTER JOIN ObjectTreeCounts as c on c.objectId = t.objectId
		");
			// These joins feed the author and picture columns, so they appear exactly when those
			// columns were selected at basicDetails or higher.
			if(dl >= DetailLevel.basicDetails)
			sb.Append(@"
					LEFT OUTER JOIN ObjectTreeCounts AS nc on nc.objectId = a.id 
					LEFT OUTER JOIN	Users AS u ON u.id =  nc.authorId 
					LEFT OUTER JOIN	Pictures AS p ON p.id = a.id 
				");
			sb.Append(@"
		WHERE
			a.companyId = @companyId AND 
			aa.associationName = @associationName AND 
			aa.relatedItemId = @relatedItemId
	");

			// The finished text is passed through the resource manager with info wrapped as a
			// dictionary, so macros in it can resolve against info's fields.
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}
		#endregion

		#region Formatters
		/// <summary>
		/// Turns the flat, possibly repeated, joined rows into one Article per distinct ID, with
		/// child formatters filling nested objects from the same rows.
		/// </summary>
		public class ArticleFormatter : AdoNetFormatter
		{
			/// <summary>
			/// Result list for the current format call; populateBizObj appends to it.
			/// </summary>
			private IBizObjList m_list;

			protected override Swaf.DataAccess.AdoNet.NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
			
			protected Swaf.DataAccess.AdoNet.NodeInfoDictionary m_childNodes = new Swaf.DataAccess.AdoNet.NodeInfoDictionary();
			protected Swaf.BizObj.IBizObjDefinition m_bizObjDefinition = null;

			public ArticleFormatter()
			{
				m_bizObjType = "{0}";

				// Registered under the Article field name it fills, so each row is also offered to
				// the picture formatter.
				m_childNodes["primaryPicture"] = new primaryPictureFormatter(this);
			}
			
			public object format(INameAddressSupport info, IDataReader reader)
			{
				// _maxRows counts reader rows, not articles: with 5 and two rows per article, at
				// most three articles come back.
				int maxRows = -1;
				if(info.containsField("_maxRows"))
					maxRows = (int) info.get("_maxRows");

				bool gotMetadata = false;

				// A new list per call, so results never carry over between executions.
				this.m_list = this.App.bizObjMgr.createList("Article");
				if(m_bizObjDefinition == null)
					m_bizObjDefinition = m_list.objectType;

				int count = 0;
				while(reader.Read())
				{
					if(!gotMetadata)
					{
						// Column mapping runs once, on the first row, since the schema is the same
						// for every row.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						gotMetadata = true;					
					}
					
					if(!populateBizObj(reader, false, info))
						break;

					++count;

					// A zero or negative maxRows means no limit.
					if(maxRows > 0 && count >= maxRows)
						break;
				}

				return this.m_list;
			}

			protected override bool RequiresParentName { get { return false; } }

			/// <summary>
			/// Rows sharing an ID extend the current article instead of creating a new one; the
			/// method always returns true, so format stops only at end of data or maxRows.
			/// </summary>
			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, Swaf.Container.INameAddressSupport info) 
			{
				const string modName = "Article.ArticleAdoNetFormatter.ArticleAdoNetFormatter";
				// Nothing was mapped, so the row is skipped but reading continues.
				if(m_dataReaderFields.Count == 0)
					return true;

				IComparable key = makeNodeKey(reader);
				// True on the first row (LastNodeKey null) or when the parent key changed or the
				// ID differs; rows with IDs A, A, B give a new article at the first A and at B
				// only.
				bool keyChanged = !(LastNodeKey != null && !parentKeyChanged)  || (key != null && key.CompareTo(LastNodeKey) != 0);
				if(keyChanged)
				{
					// A NULL ID creates no new article, so the row only feeds child formatters of
					// the previous one.
					if(key != null)
					{
						LastNodeKey = key;
						m_currentBizObj = createBizObj(info, reader);
						processFields(reader);
					}
				}

				if(m_currentBizObj != null)
				{
					// Children receive keyChanged so they rebind to the new article's nested
					// objects.
					foreach(Swaf.DataAccess.AdoNet.AdoNetFormatter formatter in this.ChildNodes.Values)
						formatter.populateBizObj(reader, keyChanged, info);

				}

				if(keyChanged)
				{
					try
					{
						// An empty mediaCacheName is replaced by info's "defaultCacheName".
						if(this.CurrentBizObj.get("mediaCacheName").ToString().Length == 0)
							this.CurrentBizObj.put("mediaCacheName", info.get("defaultCacheName"));
					}
					catch(Exception ex)
					{
						// Failures are written to error.txt under the BaseArticleStore macro,
						// replacing earlier contents, and the article is still added.
						string errorFile = String.Format("{0}error.txt" ,App.resMgr.getMacro("BaseArticleStore"));
						System.IO.File.WriteAllText(errorFile, String.Format("{0}:{1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : ""));
					}

					try
					{
						// A body that starts with "_scs_" or ends in ".txt" is treated as a file
						// path and replaced by that file's text.
						string body = this.CurrentBizObj.get("baseBody").ToString();
						IBizObjSource s = null;
						if(body.StartsWith("_scs_"))
							this.CurrentBizObj.put("baseBody", System.IO.File.ReadAllText(this.CurrentBizObj.get("baseBody").ToString()));
						else if(body.Length > 4 && ".txt".Equals(body.Substring(body.Length - 4)))
							this.CurrentBizObj.put("baseBody", System.IO.File.ReadAllText(this.CurrentBizObj.get("baseBody").ToString()));

						// Only the first translated entry's "v" is tested; when it names a file,
						// the whole list is replaced by the "ArticleLT" list parsed from that
						// file's XML.
						IBizObjList blist = this.CurrentBizObj.get("translatedBodies") as IBizObjList;
						if(blist.numElements > 0)
						{
							string f = ((INameAddressSupport)blist[0]).get("v").ToString();
							if(f.StartsWith("_scs_"))
								this.CurrentBizObj.put("translatedBodies", App.bizObjMgr.createList(SourceType.XmlSource, System.IO.File.ReadAllText(f), "ArticleLT", null));
							else if(f.Length > 4 && ".txt".Equals(f.Substring(f.Length - 4)))
								this.CurrentBizObj.put("translatedBodies", App.bizObjMgr.createList(SourceType.XmlSource, System.IO.File.ReadAllText(f), "ArticleLT", null));
						}
					}
					catch(Exception ex)
					{
						string errorFile = String.Format("{0}error.txt" ,App.resMgr.getMacro("BaseArticleStore"));
						System.IO.File.WriteAllText(errorFile, String.Format("{0}:{1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : ""));
					}
				}

				// Added once, on the row that created it, so repeated join rows do not duplicate
				// articles.
				if(keyChanged && m_currentBizObj != null)
					this.m_list.Add(m_currentBizObj);

				if(keyChanged && m_currentBizObj != null)
				{
					// Clearing dirty flags and isNew marks the object as loaded from storage
					// rather than edited or created.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
			}
			/// <summary>
			/// The key is the mapped "ID" column converted to its field type; DBNull maps to null
			/// so a missing ID never counts as a key.
			/// </summary>
			protected System.IComparable makeNodeKey(IDataReader reader)
			{
				object objID = reader.GetValue(getField("ID").ReaderIndex);
				objID = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, objID);
				return objID is System.DBNull ? null : (System.IComparable)objID;
			}
			
			protected override string UpperName { get { return "ARTICLE"; } }
			/// <summary>
			/// Looked up once and cached; format may set it earlier from the list's object type.
			/// </summary>
			protected override Swaf.BizObj.IBizObjDefinition BizObjType
			{
				get
				{
					if(this.m_bizObjDefinition == null)
						this.m_bizObjDefinition = App.bizObjMgr.getDefinition("Article");
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj(Swaf.BizObj.IBizObj obj, IDataReader reader)
			{
			}

			/// <summary>
			/// info and reader are ignored; every article starts as an empty "Article" object that
			/// processFields then fills.
			/// </summary>
			protected Swaf.BizObj.IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
			{
				IBizObj obj = null;
				obj = App.bizObjMgr.create("Article");
				return obj;
			}

			#region child classes
			/// <summary>
			/// Fills the Picture already held in the parent article's primaryPicture field from the
			/// picture columns of each row.
			/// </summary>
			public class primaryPictureFormatter : AdoNetFormatter
			{
				private ArticleFormatter m_parent = null;

				protected override Swaf.DataAccess.AdoNet.NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
			
				protected Swaf.DataAccess.AdoNet.NodeInfoDictionary m_childNodes = new Swaf.DataAccess.AdoNet.NodeInfoDictionary();
				protected Swaf.BizObj.IBizObjDefinition m_bizObjDefinition = null;


				/// <summary>
				/// Keeps the parent so it can reach the article currently being built.
				/// </summary>
				public primaryPictureFormatter(ArticleFormatter parent)
				{
					m_bizObjType = "{0}";

					m_parent = parent;
				}
			
				/// <summary>
				/// Standalone reading path: returns the last populated picture, or null when the
				/// reader had no rows.
				/// </summary>
				public object format(INameAddressSupport info, IDataReader reader)
				{
					int maxRows = -1;
					if(info.containsField("_maxRows"))
						maxRows = (int) info.get("_maxRows");

					bool gotMetadata = false;

					int count = 0;
					while(reader.Read())
					{
						if(!gotMetadata)
						{
							mapFieldsFromDataReader(reader.GetSchemaTable());
							m_currentBizObj = createBizObj(info, reader);
							if(m_bizObjDefinition == null)
								m_bizObjDefinition = m_currentBizObj.type;
							gotMetadata = true;					
						}
					
						if(!populateBizObj(reader, false, info))
							break;

						++count;

						if(maxRows > 0 && count >= maxRows)
							break;
					}

					return count > 0 ? m_currentBizObj : null;
				}

				protected override bool RequiresParentName { get { return true; } }

				/// <summary>
				/// Same key logic as the parent's, but keyChanged passed in from a new article
				/// forces it to rebind to that article's picture.
				/// </summary>
				public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, Swaf.Container.INameAddressSupport info) 
				{
					const string modName = "Article.ArticleAdoNetFormatter.primaryPictureFormatter";
					if(m_dataReaderFields.Count == 0)
						return true;

					IComparable key = makeNodeKey(reader);
					bool keyChanged = !(LastNodeKey != null && !parentKeyChanged)  || (key != null && key.CompareTo(LastNodeKey) != 0);
					if(keyChanged)
					{
						// Writes into the object the parent article owns rather than creating one,
						// so processFields fills the article's nested picture in place.
						if(m_parent != null)
							m_currentBizObj = (m_parent.CurrentBizObj as INameAddressSupport).get("primaryPicture") as IBizObj;
						LastNodeKey = key;
						processFields(reader);
					}

					if(m_currentBizObj != null)
					{
						foreach(Swaf.DataAccess.AdoNet.AdoNetFormatter formatter in this.ChildNodes.Values)
							formatter.populateBizObj(reader, keyChanged, info);

					}

					if(keyChanged && m_currentBizObj != null)
					{
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}

					return true;
				}
				/// <summary>
				/// Reads the picture's own mapped "ID" column; DBNull gives a null key, as for
				/// articles.
				/// </summary>
				protected System.IComparable makeNodeKey(IDataReader reader)
				{
					object objID = reader.GetValue(getField("ID").ReaderIndex);
					objID = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, objID);
					return objID is System.DBNull ? null : (System.IComparable)objID;
				}
				
				protected override string UpperName { get { return "PRIMARYPICTURE"; } }
				/// <summary>
				/// Resolves the "Picture" definition on first use and caches it.
				/// </summary>
				protected override Swaf.BizObj.IBizObjDefinition BizObjType
				{
					get
					{
						if(this.m_bizObjDefinition == null)
							this.m_bizObjDefinition = App.bizObjMgr.getDefinition("Picture");
						return m_bizObjDefinition;
					}
				}

				protected void customProcessBizObj(Swaf.BizObj.IBizObj obj, IDataReader reader)
				{
				}

				protected Swaf.BizObj.IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
				{
					IBizObj obj = null;
					obj = App.bizObjMgr.create("Picture");
					return obj;
				}
			}
			#endregion
		}
		#endregion

	}
}
