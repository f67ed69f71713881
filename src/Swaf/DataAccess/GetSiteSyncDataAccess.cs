/*
 * Loads the SiteSyncSettings row whose id matches the caller's "id" value and returns it as a
 * single SiteSync business object, or null when no row matches. execute gets a connection from the
 * application data, builds the SELECT through createSql and binds @id. It then hands the open
 * reader to the nested SiteSyncFormatter, which maps the columns on the first row and fills the
 * object. A failure whose message starts with "General network error" releases the connection and
 * runs the loop again, up to the connection's retryCount. One formatter instance is created per
 * access object and reused by every execute call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Swaf.BizObj;
using Swaf;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;
namespace Swaf.DataAccess {
	public class GetSiteSyncDataAccess : AdoNetDataAccess {
		protected override AdoNetFormatter Formatter {
			get{ return m_formatter;}
		}
		protected SiteSyncFormatter m_formatter = new SiteSyncFormatter() ;

		public GetSiteSyncDataAccess() {
		}

		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
			IConnectionItem conn = null;
			SqlDbType type;
			IDbDataParameter dataParm;
			object paramValue;
			int maxRetries = 0;
			int tryCount = 0;
			sqql = "";
			SqlCommand cmd = null;
			while (true) {
				try {
					// When info holds a "_transaction" field, its value is passed as the lookup
					// context in place of info itself.
					conn = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$BackupRestoreDBConnection$"), info.containsField("_transaction")?info.get("_transaction"):info);
					if (conn == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem " + "DB.$BackupRestoreDBConnection$.", null);
					// retryCount is read again on every pass, from whichever connection this pass
					// obtained.
					maxRetries = conn.retryCount;
					cmd=conn.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)(conn.ConnectionTrans);

					//build and populate the criteria
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					// The built SQL is written back only when the caller already supplied a
					// "_sqql" field.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);

					type = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					dataParm = cmd.Parameters.Add("@id", type, 0);
					// An IBizObj or IBizObjList value is sent as its Xml text, and null is sent as
					// DBNull.
					paramValue = info.@get("id", "externalTrusted");
					if (paramValue is IBizObj)
						paramValue = ((IBizObj)paramValue).Xml;
					else if (paramValue is IBizObjList)
						paramValue = ((IBizObjList)paramValue).Xml;
					dataParm.Value = paramValue == null ? DBNull.Value : paramValue;
					IDataReader reader;
					try {
						reader = cmd.ExecuteReader();
						// The using block disposes the reader as soon as format returns, so format
						// must finish all its reading first.
						using (reader)
							return m_formatter.format(info, reader) ;
					}catch (Exception ex) {
						// Network failures are recognised only by this message prefix. With
						// retryCount 2, the first two such failures retry and the third throws,
						// because tryCount 3 is greater than 2, so there are at most retryCount +
						// 1 attempts.
						if (ex.Message.StartsWith("General network error")) {
							conn.release();
							conn = null;
							tryCount++;
							if (tryCount > maxRetries) {
								throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, ex) ;
							}
							// continue still runs the finally block, which disposes cmd; conn was
							// set to null just above, so it is not released a second time.
							continue;
						}
						throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, ex) ;
					}
				} catch (Exception ex) {
					// Every exception from the try block reaches this catch, including the
					// DataRequestExceptions thrown above, which end up nested inside this one.
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				} finally {
					if (cmd != null)
						cmd.Dispose();
					if (conn != null)
						conn.release();	// Finally works even with the continues!
				}
			}//while			
		}
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info) {
			SqlDbType type = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter dataParm = cmd.Parameters.Add("@"+dbName, type);
			object paramValue = info.@get(name, "externalTrusted");
			if (paramValue is IBizObj){
				paramValue = ((IBizObj)paramValue).Xml;
			}else{
				if (paramValue is IBizObjList)
					paramValue = ((IBizObjList)paramValue).Xml;
			}
			dataParm.Value = paramValue==null?DBNull.Value:paramValue;
		}
		protected string createSql(INameAddressSupport info, SqlCommand cmd) {
			//standard query string
			StringBuilder sb = new StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria"))
				criteria = info.@get("criteria") as IBizObj;
			
			sb.Append("\r\n\t\tSELECT id, companyId, name, serverUrl, remoteCompanyId, localCompanyId, syncMode, conflictMode, lastGoodSync, direction, dataOptions\r\n\t\tFROM SiteSyncSettings\r\n\t\tWHERE id = @id\r\n\t");

			// The resource manager resolves the text against info, so the SQL returned can differ
			// from the literal above.
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}/* createSql */

		public class SiteSyncFormatter : AdoNetFormatter {
			protected override NodeInfoDictionary ChildNodes {
				get{ return m_childNodes ;}
			}
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition = null;
			public SiteSyncFormatter(){
				m_bizObjType = "{0}";	//no key by default
			}
			/// <summary>
			/// Without "_maxRows", maxRows stays at -1 and every row is read; with "_maxRows" set
			/// to 1, reading stops after the first row.
			/// </summary>
			public object format(INameAddressSupport info, IDataReader reader) {
				// Set maxRows
				int maxRows = -1;
				if (info.containsField("_maxRows"))
					maxRows = (int) info.get("_maxRows");
				bool schemaRead = false;
				int rowsLoaded = 0;

				while (reader.Read()) {
					if (!schemaRead) {
						// The column mapping and the object are created only once, on the first
						// row, so an empty result leaves rowsLoaded at 0 and format returns null.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						m_currentBizObj = createBizObj(info, reader);
						if (m_bizObjDefinition == null)
							m_bizObjDefinition = m_currentBizObj.type;
						schemaRead = true;
					}
					if (!populateBizObj(reader, false, info))
						break;
					rowsLoaded++;
					if (maxRows > 0 && rowsLoaded >= maxRows)
						break;
				}
				return rowsLoaded > 0 ? m_currentBizObj:null;
			}/* format */
			protected override bool RequiresParentName {
				get{ return false ;}
			}
			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info) {
				// When no fields are mapped, nothing is populated, yet true is returned so format
				// keeps reading.
				if (m_dataReaderFields.Count == 0)
					return true;		// We're at the end of the data reader.
				IComparable nodeKey = makeNodeKey(reader) ;
				// The key counts as changed on the first row, when the parent changed, or when the
				// ID differs. Later rows with the same ID feed only the child formatters.
				bool bKeyChanged = (LastNodeKey == null || parentKeyChanged) ||
					(nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0) ;
				if (bKeyChanged) {
					LastNodeKey = nodeKey ;
					processFields(reader) ;
				}
				if (m_currentBizObj != null) {
					foreach (AdoNetFormatter child in ChildNodes.Values)
						child.populateBizObj(reader, bKeyChanged, info) ;
				}
				if (bKeyChanged && m_currentBizObj != null) {
					// A freshly loaded object is marked clean and not new, so it reads as
					// unchanged stored data.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}
				return true;
			}/* populateBizObj */
			protected IComparable makeNodeKey(IDataReader reader) {
				// The key is the "ID" column converted by the field factory; a DBNull ID becomes a
				// null key.
				object objKey = reader.GetValue(getField("ID").ReaderIndex);
				objKey = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, objKey);
				return (objKey is DBNull) ? null : (IComparable)objKey;
			}
			protected override string UpperName { get {return "SITESYNC" ;}}	
			protected override IBizObjDefinition BizObjType {
				get {
					// The "SiteSync" definition is fetched on first use and cached in the field.
					if (m_bizObjDefinition == null)
						m_bizObjDefinition = App.bizObjMgr.getDefinition("SiteSync");
					return m_bizObjDefinition;
				}
			}
			protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
			}
			/// <summary>
			/// info and reader are not used; a new, empty SiteSync object is always returned.
			/// </summary>
			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
				IBizObj bizObj = null;
				bizObj = App.bizObjMgr.create("SiteSync");
				return bizObj;
			}
		}
	}
}
