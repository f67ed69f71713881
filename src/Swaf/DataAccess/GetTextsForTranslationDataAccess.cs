/*
 * Runs one fixed query against the localization database and turns the rows into a
 * "TranslationTextSet" list, pairing each base-language text with its translation in a second
 * language when one exists. execute gets a pooled connection, binds the two GUIDs @baseId and
 * @transId from the request, runs the SQL from createSql and hands the reader to the nested
 * TranslationTextSetFormatter. The formatter maps columns on the first row, then builds one
 * business object per textId. On a "General network error" execute releases the connection and
 * starts the whole attempt again, up to the connection's retry count.
 */
using System;
using System.Text;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;
using System.Data;
using System.Data.SqlClient;
using Swaf.BizObj;


namespace Swaf.DataAccess {
	/// Read data for objects. 
	/// GetTextsForTranslationDataAccess.
	public class GetTextsForTranslationDataAccess : AdoNetDataAccess {
		protected override AdoNetFormatter Formatter {
			get { return m_formatter; }
		}

		#region Instance Members
		public GetTextsForTranslationDataAccess() {}

		/// <summary>
		/// One formatter per data-access instance; its list field is replaced on every format call,
		/// so the same instance should not format two readers at once.
		/// </summary>
		protected TranslationTextSetFormatter m_formatter = new TranslationTextSetFormatter();

		/// <summary>
		/// A do it all method to save ths need for multiple implementations.
		/// </summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
			IConnectionItem cnInfo = null;
			sqql = "";
			int retryCount = 0;
			int count = 0;

			SqlCommand cmd = null;
			
			while (true) {
				try {
					// A pending "_transaction" in the request is used as the lookup context so the
					// command joins that transaction; otherwise the request itself is used.
					cnInfo = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$LocalizationDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
					if (cnInfo == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$LocalizationDBConnection$.", null);

					// retryCount is read from the connection on each attempt, and the loop allows
					// count to exceed it once before giving up. With retryCount 2, for example,
					// the query runs up to three times.
					retryCount = cnInfo.retryCount;
					cmd = cnInfo.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;

					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)cnInfo.ConnectionTrans;
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					// The generated SQL is written back only when the caller already put a "_sqql"
					// field in the request.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);

					SqlDbType sqlType;
					IDbDataParameter param;
					object val = null;
					sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@baseId", sqlType, 0);
					val = info.get("baseId", "externalTrusted");
					// A business object or list is bound as its XML; null becomes DBNull so the
					// parameter is still sent.
					if (val is IBizObj) val = ((IBizObj)val).Xml; else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
					param.Value = (val == null) ? DBNull.Value : val;


					sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@transId", sqlType, 0);
					val = info.get("transId", "externalTrusted");
					if (val is IBizObj) val = ((IBizObj)val).Xml; else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
					param.Value = (val == null) ? DBNull.Value : val;


					try {
						using (IDataReader reader = cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					} 
					catch (System.Exception ex) {
						if (ex.Message.StartsWith("General network error")) {
							// The failed connection is released and nulled so the finally block
							// does not release it a second time before the next attempt fetches a
							// new one.
							cnInfo.release();
							cnInfo = null;

							count++;
							if (count > retryCount)
								throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, ex);
							// continue still runs the finally block, which disposes this command,
							// so each attempt builds a fresh command and parameters.
							continue;
						}
						else
							throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, ex);
					}
				}
				catch (System.Exception ex) {
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				} 
				finally {
					// Clean Up the Command Object
					if (cmd != null)
						cmd.Dispose();
					if (cnInfo != null)
						cnInfo.release();
				}
			}
		}

		/// <summary>
		/// Individual Parameter Creators
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info) {
			SqlDbType sqlType;

			sqlType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			// The SQL name is "@" plus dbName, while the value is read from the request field
			// called name, so the two may differ.
			IDbDataParameter param = cmd.Parameters.Add("@" + dbName, sqlType);
			object val = info.get(name, "externalTrusted");
			if (val is IBizObj) val = ((IBizObj)val).Xml; else if (val is IBizObjList) val = ((IBizObjList)val).Xml;
			param.Value = (val == null) ? DBNull.Value : val;
		}
		
		/// <summary>
		/// Create the select statement.
		/// </summary>
		protected string createSql(INameAddressSupport info, SqlCommand cmd) {
			StringBuilder sql = new StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;

			// The right outer join keeps every text in the base translation. t2 columns are null
			// where no text exists for @transId, and the ORDER BY sorts rows by base text.
			sql.Append(@"
		SELECT        
			t1.textId, t1.translationId AS base_translationId, t1.text AS base_text, 
			t2.translationId AS trans_translationId, t2.text AS trans_text
		FROM            TranslationTexts AS t2 RIGHT OUTER JOIN
		TranslationTexts AS t1 ON t2.textId = t1.textId AND (t2.translationId = @transId OR
		t2.translationId IS NULL)
		WHERE        (t1.translationId = @baseId) AND (t2.translationId = @transId OR
		t2.translationId IS NULL)
		ORDER BY base_text
	");

			// The SQL is passed through the resource manager with the request fields before it is
			// returned.
			return App.resMgr.resolve(sql.ToString(), new Swaf.Container.NameAddressSupportDictionaryWrapper(info));
		}
			
		#endregion

		#region Data Management
		public class TranslationTextSetFormatter : AdoNetFormatter {

			#region IFormatter Members
			/// <summary>
			/// A _maxRows of zero or less, or a missing one, means no limit. With 5, reading stops
			/// after the fifth row that populateBizObj accepts.
			/// </summary>
			public object format(INameAddressSupport info, IDataReader reader) {
				int maxRows = -1;
				if (info.containsField("_maxRows"))
					maxRows = (int)info.get("_maxRows");
				bool haveInitizalized = false;

				// The list must be created before any populateBizObj call, because populateBizObj
				// appends to this field.
				m_list = App.bizObjMgr.createList("TranslationTextSet");
				if (m_bizObjDefinition == null)
					m_bizObjDefinition = m_list.objectType;

				int count = 0;

				while (reader.Read()) {
					if (!haveInitizalized) {
						// Columns are mapped from the reader's schema only once, on the first row,
						// so an empty result never maps any fields.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						haveInitizalized = true;
					}

					bool rc = populateBizObj(reader, false, info);
					if (!rc)
						break;
																	
					count++;
					if (maxRows > 0 && count >= maxRows)
						break;
				}

				return m_list;
			}
			#endregion

			private IBizObjList m_list;

			protected override Swaf.DataAccess.AdoNet.NodeInfoDictionary ChildNodes {
				get {
					return m_childNodes;
				}
			}
	        
			protected Swaf.DataAccess.AdoNet.NodeInfoDictionary m_childNodes = new Swaf.DataAccess.AdoNet.NodeInfoDictionary();

			protected IBizObjDefinition m_bizObjDefinition = null;

			public TranslationTextSetFormatter()
				: base() {
					m_bizObjType = "{0}";
			}
				
			protected override bool RequiresParentName {
				get { return false; }
			}

			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info) {
				// Without mapped fields there is nothing to read, and true lets the row loop go
				// on.
				if (m_dataReaderFields.Count == 0)
					return true;

				// Node Key Checking
				IComparable nodeKey = makeNodeKey(reader);
				// A new object starts on the first row, when a parent formatter signals a new
				// parent, or when textId differs from the previous row. Consecutive rows with the
				// same textId therefore fold into one object.
				bool createNode = (LastNodeKey == null || parentKeyChanged) || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);
				
				if (createNode) {
					if (nodeKey != null) {
						LastNodeKey = nodeKey;
						m_currentBizObj = createBizObj(info, reader);
						processFields(reader);
					}
				} 

				// Child Sets 
				if (m_currentBizObj != null) {
					foreach (AdoNetFormatter formatter in ChildNodes.Values)
					{
						// Each child formatter gets this row, and createNode tells it that its
						// parent changed.
						formatter.populateBizObj(reader, createNode, info);
					}
				}

				if (createNode && m_currentBizObj != null) {
					m_list.Add(m_currentBizObj);
				}

				if (createNode && m_currentBizObj != null) {
					// Freshly loaded objects are marked clean and not new, so they do not count as
					// pending inserts or edits.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
			}

			protected System.IComparable makeNodeKey(IDataReader reader) {
				// The key is the TEXTID column, converted to its declared field type. A DBNull key
				// becomes null, and populateBizObj then starts no new object for that row.
				object val = reader.GetValue(getField("TEXTID").ReaderIndex);
				val = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("TEXTID").FieldType.FactoryType, val);
				return val is System.DBNull ? null : (System.IComparable)val;
			}

			
			protected override string UpperName {
				get { 
					return "TRANSLATIONTEXTSET";
				}
			}

			protected override Swaf.BizObj.IBizObjDefinition BizObjType {
				get {
					// The definition is looked up lazily, unless format has already filled it from
					// the list's object type.
					if (m_bizObjDefinition == null)
						m_bizObjDefinition = App.bizObjMgr.getDefinition("TranslationTextSet");
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
			}
				
			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
				IBizObj bo = null;
				// Each object is created empty from the definition name; reader and info are not
				// used here, and processFields fills in the values afterwards.
				bo = App.bizObjMgr.create("TranslationTextSet");

				return bo;
			}
		}
		#endregion
	}
}
