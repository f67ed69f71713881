/*
 * Loads one article from the database into a business object. execute gets a connection, builds
 * the SELECT with createSql for the requested detail level, binds the article id, unique title and
 * company id, and passes the reader to ArticleFormatter. ArticleFormatter fills the article from
 * rows whose ID differs from the last one seen, and its nested primaryPictureFormatter fills the
 * article's primaryPicture object from the same rows. The finally block disposes the command and
 * releases any connection still held, each time the try block is left. A failure whose message
 * starts with "General network error" is retried on a fresh connection.
 */
using System;
using System.Data;

using System.Data.SqlClient;
using System.Text;

using Swaf.BizObj;
using Swaf.Container;

using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess {
	public class GetArticleDetailsDataAccess:AdoNetDataAccess {		
		protected override AdoNetFormatter Formatter {
			get { return m_formatter; }
		}		
		
		protected ArticleFormatter m_formatter = new ArticleFormatter();
		
		public GetArticleDetailsDataAccess() {
		}


		/// <summary>
		/// Returns the filled business object, or null when the query yields no rows, and hands the
		/// generated SQL and command back through the out parameters.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
			IConnectionItem connection = null;
			SqlDbType dbType;
			IDbDataParameter param;
			object val;
			
			// retryMax comes from the connection, and retryCount counts network failures across
			// passes of the loop. With retryMax 2, failures one and two loop again and the third
			// throws, so at most three attempts run.
			int retryMax = 0;
			int retryCount = 0;
			sqql = "";
			SqlCommand cmd = null;


			while(true) {
				try {
					// When info carries a _transaction entry, that entry is passed to the lookup
					// instead of info, so the connection and its transaction can be shared with
					// other work in the same transaction.
					connection = (IConnectionItem)this.App.appData.get(App.resMgr.resolve("DB.$ArticleDBConnection$"),info.containsField("_transaction")?info.get("_transaction"):info);
					if(connection == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$ArticleDBConnection$.",null);

					retryMax = connection.retryCount;

					cmd = connection.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;

					// Ten-second timeout; a slow query surfaces as an exception rather than
					// waiting indefinitely.
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)connection.ConnectionTrans;				    
					
					sqql = this.createSql(info,cmd);
					cmd.CommandText = sqql;
					// The generated SQL is written back only when the caller already put a _sqql
					// key in info.
					if(info.containsField("_sqql")) info.put("_sqql",sqql);

				


					// All three parameters are always bound, although the WHERE clause built by
					// createSql uses only @companyId and one of @articleId or @uniqueTitle.
					// Business objects and lists are sent as their Xml, and null becomes DBNull.
					dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@articleId",dbType);				
					val = info.get("articleId","externalTrusted");
					if(val is IBizObj) val = ((IBizObj)val).Xml;
					else if(val is IBizObjList) val = ((IBizObjList)val).Xml;
					param.Value = (val==null || val == System.DBNull.Value)?(object)System.DBNull.Value:(object)val;



					dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniCodeVarChar");
					param = cmd.Parameters.Add("@uniqueTitle",dbType);				
					val = info.get("uniqueTitle","externalTrusted");
					if(val is IBizObj) val = ((IBizObj)val).Xml;
					else if(val is IBizObjList) val = ((IBizObjList)val).Xml;
					param.Value = (val==null || val == System.DBNull.Value)?(object)System.DBNull.Value:(object)val;



					dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@companyId",dbType);				
					val = info.get("companyId","externalTrusted");
					if(val is IBizObj) val = ((IBizObj)val).Xml;
					else if(val is IBizObjList) val = ((IBizObjList)val).Xml;
					param.Value = (val==null || val == System.DBNull.Value)?(object)System.DBNull.Value:(object)val;




					try {
						IDataReader reader;
						reader  = cmd.ExecuteReader();

						// The using block disposes the reader once the formatter has read it,
						// before the outer finally disposes the command.
						using (reader)
							return m_formatter.format(info,reader);						
					} catch(System.Exception e) {
						if(e.Message.StartsWith("General network error")) {
							// The connection is released and nulled here so the finally block does
							// not release it a second time, then the loop fetches a new one.
							connection.release();
							connection = null;
							retryCount++;
							if(retryCount <= retryMax) continue;							
							
							throw new DataRequestException(this.GetType().Name,"General network error executing data command"+sqql,e);
						}
						
						throw new DataRequestException(this.GetType().Name,"Error executing data command"+sqql,e);
					}
				} catch(System.Exception e) {
					throw new DataRequestException(this.GetType().Name,"Failure setting up parameters for query: "+sqql,e);
				} finally {
					if(cmd != null) cmd.Dispose();
					if(connection != null) connection.release();
				}
			}
		}

		/// <summary>
		/// Binds one parameter the same way execute does inline: the type comes from a nickname
		/// such as "UniqueIdentifier", the value from info under name, and the SQL name is "@" plus
		/// dbName.
		/// </summary>
		protected void addParameter(SqlCommand cmd,string name,string dbName,string paramTypeStr,INameAddressSupport info) {
			SqlDbType dbType;
			IDbDataParameter param;
			object val;

			dbType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			param = cmd.Parameters.Add("@"+dbName,dbType);

			val = info.get(name,"externalTrusted");
			if(val is IBizObj) val = ((IBizObj)val).Xml;
			else if(val is IBizObjList) val = ((IBizObjList)val).Xml;
			
			param.Value = (val==null || val == System.DBNull.Value)?(object)System.DBNull.Value:(object)val;
		}

		/// <summary>
		/// Detail levels are cumulative because each block tests with &gt;=, so fullDetails selects
		/// every column of the lower levels plus the body.
		/// </summary>
		protected string createSql(INameAddressSupport info,SqlCommand cmd) {
			StringBuilder sbuf = new StringBuilder(512);

			IBizObj criteria = null;
			
			if(info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;
			
			sbuf.Append(@"
		SELECT        
			a.id
			");

			DetailLevel details = (DetailLevel)info.get("details");
			if(details >= DetailLevel.idAndTitle) {
				sbuf.Append(",a.baseTitle,a.uniqueTitle");
				// These tree columns are selected from the idAndTitle level on, but the
				// ObjectTreeNodes and ObjectTreeCounts joins are always present because the WHERE
				// clause filters on t.
				sbuf.Append(",t.objectId, t.parentId, t.parentHostId, nc.keyName, nc.depth, nc.rootId, nc.treeName");
			}

			if(details >= DetailLevel.idAndTitlePlus) {
				sbuf.Append(",a.readMoreJump,a.isSystem");
				sbuf.Append(",u.lastName AS counts_author_lastName, u.id AS counts_author_id, u.firstName AS counts_author_firstName, u.userName AS counts_author_username");
			}

			if(details >= DetailLevel.basicDetails) {
				sbuf.Append(",a.summary AS baseSummary, a.keyword, a.publishAuthorName, a.publishDate, nc.dateUpdated as counts_dateUpdated, nc.dateCreated as counts_dateCreated,a.metaType as suggestedDisplayType");
				sbuf.Append(",a.id AS primaryPictureId,a.primaryMediaName AS primaryPictureName, a.primaryMediaName AS primaryPictureFileName, a.caption AS primaryPictureCaption");				

				// Translation columns are added only when includeTranslations is the boolean true;
				// a string "true" or a missing value leaves them out.
				if(true.Equals(info.get("includeTranslations")))
					sbuf.Append(",a.translatedTitles,a.translatedSummaries,a.translationDetails,a.translatedCaptions");
			
			}

			if(details >= DetailLevel.fullDetails) {
				if(true.Equals(info.get("includeBody"))) {
					sbuf.Append(",a.body as baseBody");				
					if(true.Equals(info.get("includeTranslations")))
						sbuf.Append(",a.translatedBodies");
				}
			}				

			sbuf.Append(@"
			FROM Articles AS a 
			");
			sbuf.Append("LEFT OUTER JOIN ObjectTreeNodes AS t ON a.id = t.objectId LEFT OUTER JOIN ObjectTreeCounts AS nc on nc.objectId = a.id ");

			// The Users join is added only at idAndTitlePlus or above, the same levels whose
			// select list reads u columns.
			if(details >= DetailLevel.idAndTitlePlus)
				sbuf.Append("LEFT OUTER JOIN Users AS u ON u.id = nc.authorId ");
			
			sbuf.Append(@"
			WHERE 
				a.companyId = @companyId AND (t.objectId = t.parentHostId) AND 
				");

			// A non-null uniqueTitle takes precedence; the article id is used only when no title
			// is given.
			if(info.get("uniqueTitle") != null)
				sbuf.Append(" a.uniqueTitle=@uniqueTitle ");
			else
				sbuf.Append(" a.id=@articleId ");
			
			// The built text is resolved against info before it is returned, so any placeholders
			// in it are replaced from info's values.
			return App.resMgr.resolve(sbuf.ToString(),new NameAddressSupportDictionaryWrapper(info as INameAddressSupport));
			
		}

		
		/// <summary>
		/// Turns reader rows into an Article business object, with a child formatter for the
		/// primaryPicture sub-object.
		/// </summary>
		public class ArticleFormatter:AdoNetFormatter {
			protected override NodeInfoDictionary ChildNodes {
				get { return m_childNodes; }
			}

			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

			private bool stripLeading = true;

			protected IBizObjDefinition m_bizObjDefinition = null;
			
			public ArticleFormatter() {
				this.m_bizObjType = "{0}";
				
				
				m_childNodes["primaryPicture"] = new primaryPictureFormatter(this);
				
			}
			
			/// <summary>
			/// The first row maps the reader's columns and creates the business object; each row is
			/// then offered to populateBizObj. _maxRows, when above zero, caps the rows read.
			/// </summary>
			public object format(INameAddressSupport info,IDataReader reader) {
				int maxRows = -1;				
				if(info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");
				
				bool readSchema = false;
				int rowsRead = 0;
				bool retval;
				while(reader.Read()) {
					if(!readSchema) {
						mapFieldsFromDataReader(reader.GetSchemaTable());
						m_currentBizObj = createBizObj(info,reader);
						if(m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;
						readSchema = true;
					}

					retval = populateBizObj(reader,false,info);
					if(!retval) break;
					rowsRead++;

					if(maxRows > 0 && rowsRead >= maxRows) break;
				}

				return (rowsRead > 0)?this.m_currentBizObj:null;
			}

			protected override bool RequiresParentName {
				get { return false; }
			}

			/// <summary>
			/// Fields are copied only when the row's ID differs from the last one, so repeated rows
			/// for the same article do not overwrite it. Child formatters still see every row and
			/// receive newKey so they reset when the article changes.
			/// </summary>
			public override bool populateBizObj(IDataReader reader,bool parentKeyChanged,INameAddressSupport info) {
				if(this.m_dataReaderFields.Count==0) return true;				

				IComparable nodeKey = makeNodeKey(reader);
				bool newKey = this.LastNodeKey == null || parentKeyChanged || (nodeKey != null && nodeKey.CompareTo(this.LastNodeKey)!=0);

				if(newKey) {				
					this.LastNodeKey = nodeKey;
					processFields(reader);
				}

				if(this.m_currentBizObj != null) {
					foreach(AdoNetFormatter formatter in ChildNodes.Values) {
						formatter.populateBizObj(reader,newKey,info);
					}
				}
					
				//if there was a new key/row then clean top level bizobj
				if(newKey) {
					//strip leading ~!
					try {
						bool doNotStrip = true;
						// Stripping happens unless stripLeading is the boolean false or a string
						// equal to "False" ignoring case. For example "Intro~!My Title" becomes
						// "My Title".
						if(info.get("stripLeading") is bool) doNotStrip = (bool)info.get("stripLeading");
						else if(info.get("stripLeading") is string) doNotStrip = (string.Compare((string)info.get("stripLeading"),"False",true) == 0)?false:true;      						
						
						if(doNotStrip) {
							string title = (string)this.CurrentBizObj.get("baseTitle");
							int idx = title.IndexOf("~!");
							if(idx != -1) this.CurrentBizObj.put("baseTitle",title.Substring(idx+2));
						}
					} catch(System.Exception) {
					}
				}

				if(newKey && this.m_currentBizObj != null) {
					// A freshly loaded article is marked clean and not new, so only later changes
					// count as edits.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
			}

			/// <summary>
			/// The ID column is converted to the field's declared type; DBNull yields null, which
			/// does not by itself count as a new key.
			/// </summary>
			protected IComparable makeNodeKey(IDataReader reader) {				
				object keyVal = reader.GetValue(getField("ID").ReaderIndex);
				keyVal = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType,keyVal);
				return (keyVal is DBNull)?null:(IComparable)keyVal;
			}

			
			protected override string UpperName {
				get {
					return "ARTICLE";
				}
			}

			protected override IBizObjDefinition BizObjType {
				get {
					if(m_bizObjDefinition == null) m_bizObjDefinition = this.App.bizObjMgr.getDefinition("Article");
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj(IBizObj obj,IDataReader reader) {

				

			}
			
			protected IBizObj createBizObj(INameAddressSupport info,IDataReader reader) {
				IBizObj retval = null;
				// An explicit BizObjType in info overrides the default "Article" type; format then
				// stores that type's definition.
				retval = this.App.bizObjMgr.create((info.get("BizObjType")!=null)?info.get("BizObjType").ToString():"Article");
				
				return retval;

			}

			
			/// <summary>
			/// Fills the article's primaryPicture object from the primaryPicture-prefixed columns
			/// the SELECT supplies, such as a.id AS primaryPictureId.
			/// </summary>
			public class primaryPictureFormatter:AdoNetFormatter {
				private ArticleFormatter m_parent;
				
				protected override NodeInfoDictionary ChildNodes {
					get { return m_childNodes; }
				}

				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();

				protected IBizObjDefinition m_bizObjDefinition = null;
			
				public primaryPictureFormatter(ArticleFormatter parent) {
					this.m_bizObjType = "{0}";
					m_parent = parent;
				}
			
				public object format(INameAddressSupport info,IDataReader reader) {
					int maxRows = -1;				
					if(info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");
				
					bool readSchema = false;
					int rowsRead = 0;
					bool retval;
					while(reader.Read()) {
						if(!readSchema) {
							mapFieldsFromDataReader(reader.GetSchemaTable());
							m_currentBizObj = createBizObj(info,reader);
							if(m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;
							readSchema = true;
						}

						retval = populateBizObj(reader,false,info);
						if(!retval) break;
						rowsRead++;

						if(maxRows > 0 && rowsRead >= maxRows) break;
					}

					return (rowsRead > 0)?this.m_currentBizObj:null;
				}

				protected override bool RequiresParentName {
					get { return true; }
				}

				public override bool populateBizObj(IDataReader reader,bool parentKeyChanged,INameAddressSupport info) {
					if(this.m_dataReaderFields.Count==0) return true;				

					IComparable nodeKey = makeNodeKey(reader);
					bool newKey = this.LastNodeKey == null || parentKeyChanged || (nodeKey != null && nodeKey.CompareTo(this.LastNodeKey)!=0);

					if(newKey) {
						// On each new key the target is the parent's current primaryPicture
						// object, so values land inside the article rather than in a separate
						// object.
						if(m_parent != null) m_currentBizObj = m_parent.CurrentBizObj.get("primaryPicture") as IBizObj;

						this.LastNodeKey = nodeKey;
						processFields(reader);
					}

					if(this.m_currentBizObj != null) {
						foreach(AdoNetFormatter formatter in ChildNodes.Values) {
							formatter.populateBizObj(reader,newKey,info);
						}
					}
					
			
					if(newKey && this.m_currentBizObj != null) {
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;

					}

					return true;
				}

				protected IComparable makeNodeKey(IDataReader reader) {				
					object keyVal = reader.GetValue(getField("ID").ReaderIndex);
					keyVal = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType,keyVal);
					return (keyVal is DBNull)?null:(IComparable)keyVal;
				}

			
				protected override string UpperName {
					get {
						return "PRIMARYPICTURE";
					}
				}

				protected override IBizObjDefinition BizObjType {
					get {
						if(m_bizObjDefinition == null) m_bizObjDefinition = this.App.bizObjMgr.getDefinition("Picture");
						return m_bizObjDefinition;
					}
				}

				protected void customProcessBizObj(IBizObj obj,IDataReader reader) {				

				}
			
				protected IBizObj createBizObj(INameAddressSupport info,IDataReader reader) {
					IBizObj retval = null;
					retval = this.App.bizObjMgr.create("Picture");
				
					return retval;

				}
 
			}

		}
	}
}
