/*
 * Looks up one payment term by its id and returns it as a business object. execute gets a
 * connection item, builds the SELECT through createSql, binds the @id parameter from info's
 * paymentMethod.id, and hands the reader to the nested eComPaymentTermFormatter. The formatter
 * learns the column layout from the first row and creates an object of the type named in that row.
 * If the error message starts with "General network error", execute releases the connection and
 * retries up to the connection item's retryCount. Any other failure is wrapped in a
 * DataRequestException.
 */
using System;
using System.Data.SqlClient;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;
using System.Text;
using System.Data;
using Swaf.DataAccess;

namespace Swaf.DataAccess {

	/// <summary>
	/// ALRONEX Codegen comment: Custom DataAccess
	/// </summary>
	public class GetPaymentTermDataAccess : Swaf.DataAccess.AdoNet.AdoNetDataAccess
	{

		protected override Swaf.DataAccess.AdoNet.AdoNetFormatter Formatter {
			get {
				return m_formatter;
			}
		}
		/// <summary>
		/// One formatter per data-access instance; it keeps the current object and last node key
		/// between rows, so calls on one instance should not overlap.
		/// </summary>
		protected eComPaymentTermFormatter m_formatter = new eComPaymentTermFormatter();

		public GetPaymentTermDataAccess()
		{
		}

		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
			IConnectionItem connItem = null;
			int retryCount = 0;
			int executeCount = 0;
			sqql = "";
			IDbDataParameter param; 
			System.Type dataType;
			System.Data.SqlDbType dbType;
			SqlCommand cmd = null;
			cmdx = null;

			while (true) {
				try {
					// If info carries a "_transaction" field, that is the key for the connection
					// lookup, so the command joins the caller's connection; otherwise info itself
					// is the key.
					connItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB."+"$eComDBConnection$"),info.containsField("_transaction")?info.get("_transaction"):info);
					if (connItem == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB."+"$eComDBConnection$.", null); 
					// Each pass rereads retryCount from the connection item it just got.
					retryCount = connItem.retryCount;
					cmd = connItem.Connection.CreateCommand() as SqlCommand;
					cmdx= cmd;
					cmd.CommandTimeout = 10;
					// SqlClient rejects a command on a connection with an open transaction unless
					// the command is enlisted in it.
					cmd.Transaction = (SqlTransaction)connItem.ConnectionTrans;
					sqql = createSql(info,cmd);
					cmd.CommandText = sqql;
					// The SQL text is written back only when the caller already put a "_sqql"
					// field in info.
					if (info.containsField("_sqql")) info.put("_sqql",sqql);

					dbType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@id",dbType,0);
					object value = info.get("paymentMethod.id","externalTrusted");
					// Business objects and lists are sent as their Xml text; a null value is sent
					// as DBNull.
					if (value is IBizObj) value = ((INameAddressSupport)value).Xml;
					else if (value is IBizObjList) value = ((IBizObjList)value).Xml;
					param.Value = value == null ? DBNull.Value : value;


					try {
						using (IDataReader reader = cmd.ExecuteReader()) {
							return m_formatter.format(info,reader);
						}
					} catch (System.Exception ex) {
						// With retryCount 2, the third network error throws; the first two fall
						// through, and the loop runs again with a new connection item.
						if (ex.Message.StartsWith("General network error")) {
							connItem.release();
							// Set to null so the finally block does not release it a second time.
							connItem = null;
							executeCount++;
							if (executeCount>retryCount) {
								throw new DataRequestException(this.GetType().Name,"General network error executing data command"+sqql,ex);
							} // else we continue to theloop!
						} else {
							throw new DataRequestException(this.GetType().Name,"Error executing data command"+sqql,ex);
						}
					}
				} catch (System.Exception ex) {
					throw new DataRequestException(this.GetType().Name,"Failure setting up parameters for query: "+sqql,ex);
				} finally {
					// Runs on every pass, including retries, so each attempt creates and disposes
					// its own command.
					if (cmd != null) cmd.Dispose();
					if (connItem != null) connItem.release();
				}
			}
		}

		/// <summary>
		/// Sets up up parameters based on name.
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="name"></param>
		/// <param name="dbName"></param>
		/// <param name="paramTypeStr"></param>
		/// <param name="info"></param>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info) {
			// The named type is turned into a SqlDbType by the registered factory; the value is
			// read from info by name and bound as "@" plus dbName.
			System.Data.SqlDbType dbType = (System.Data.SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add("@"+dbName,dbType);
			object value = info.get(name,"externalTrusted");
			if (value is IBizObj) value = ((INameAddressSupport)value).Xml;
			else if (value is IBizObjList) value = ((IBizObjList)value).Xml;
			param.Value = value == null ? DBNull.Value : value;
		}

		protected string createSql(INameAddressSupport info, SqlCommand cmd) {
			StringBuilder builder = new StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;
			builder.Append("\r\n\t\tSELECT id, bizObjType AS bizObjTypeName, mustPayAtCheckOut, externalProcessing\r\n\t\tFROM\r\n\t\t\teComPaymentTerms\r\n\t\tWHERE id=@id\r\n\t");

			// The fixed query text is passed through the resource manager with info wrapped as a
			// dictionary, so markers in the text can be resolved from info.
			return App.resMgr.resolve(builder.ToString(),new NameAddressSupportDictionaryWrapper(info));
		}
		

		/// <summary>
		/// ALRONEX Codegen comment: Custom bizObjType eComPaymentTerm
		/// </summary>
		public class eComPaymentTermFormatter : AdoNetFormatter
		{
			protected override NodeInfoDictionary ChildNodes {
				get {
					return m_childNodes;
				}
			}
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition = null;

			public eComPaymentTermFormatter() {
				this.m_bizObjType = "{0}";
			}

			public object format(INameAddressSupport info, IDataReader reader) {
				int maxRows = -1;
				// A "_maxRows" field of zero or less sets no limit.
				if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");

				bool gotRows = false;
				int count = 0;
				while ( reader.Read() ) {
					if (!gotRows) {
						// The column map and the object are set up only on the first row; later
						// rows reuse them.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						m_currentBizObj = createBizObj(info, reader);
						if (m_bizObjDefinition == null)  m_bizObjDefinition = m_currentBizObj.type;
						gotRows=true;
					}

					if (! populateBizObj(reader,false,info) ) break;

					// hit the max, bail out....
					count++;
					if (maxRows>0 && count>=maxRows) break;
				}
			
				// With no rows the method returns null and leaves m_currentBizObj as it was.
				return  count > 0  ?  m_currentBizObj  :  null;
			}

			#region Maintaining our node keys.
			protected override bool RequiresParentName {
				get {
					return false;
				}
			}

			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info) {
				// With no mapped fields nothing is read, and the row still counts as handled.
				if (m_dataReaderFields.Count==0) return true;
				IComparable nodeKey = makeNodeKey(reader);

				// A new key is taken on the first row, when the parent key changes, or when the id
				// differs from the last one. A repeated id skips processFields but still feeds the
				// child formatters.
				bool newKey = (LastNodeKey == null || parentKeyChanged) || (nodeKey != null && nodeKey.CompareTo(LastNodeKey)!=0);

				if (newKey) {
					LastNodeKey = nodeKey;
					processFields(reader);
				}

				if (m_currentBizObj != null) {
					foreach (AdoNetFormatter childFormatter in ChildNodes.Values) {
						childFormatter.populateBizObj(reader,newKey,info);
					}
				}

				if (newKey && m_currentBizObj!=null) {
					// Freshly loaded values are marked clean and not new, so only later edits
					// count as changes.
					m_currentBizObj.clearDirtyFlags();			// aka not dirty
					m_currentBizObj.isNew = false;
				}

				return true;
			}

			protected IComparable makeNodeKey(IDataReader reader) {
				object id = reader.GetValue(getField("ID").ReaderIndex);
				id = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType,id);
				// A DBNull id gives a null key.
				return  id is DBNull  ?  null  :  (IComparable) id;
			}
			#endregion


			#region Dynamic BizObjType handling

			protected override string UpperName {
				get {
					return "ECOMPAYMENTTERM";
				}
			}

			protected override IBizObjDefinition BizObjType {
				get {
					// The definition is looked up once and cached; format may also fill it from
					// the first created object.
					if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("eComPaymentTerm");
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
			}
			#endregion
		
			#region BizObj create
			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
				IBizObj obj = null;
				// The object's type comes from the bizObjTypeName column, so each stored row
				// decides which type is built.
				obj = App.bizObjMgr.create(reader.GetString(getField("bizObjTypeName").ReaderIndex));
				return obj;
			}
			#endregion
		}
	}
}
