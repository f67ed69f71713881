/*
 * Loads every coded discount row for one company from the eComDiscountsCoded table and returns
 * them as an "eComDiscountCode" list. execute gets a pooled connection item, builds the SQL
 * through createSql, binds @companyId, and hands the reader to the nested formatter, which turns
 * rows into business objects. A failure whose message starts with "General network error" releases
 * the connection and restarts the loop with a fresh one, up to the connection item's retryCount.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess {

	public class GetCompanyCodedDiscountsDataAccess : AdoNetDataAccess {

		protected override AdoNetFormatter Formatter {
			get { return m_formatter; }
		}

		protected eComDiscountCodeFormatter m_formatter = new eComDiscountCodeFormatter();

		#region Constructors
		public GetCompanyCodedDiscountsDataAccess() {
		}
		#endregion Constructors

		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
			IConnectionItem connItem = null; 
			SqlDbType type;
			IDbDataParameter param;
			object val;
			int retries = 0;
			int tries = 0;
			sqql = "";
			SqlCommand cmd = null;


			while (true) {
				try {
					// The "_transaction" field, when present, is the lookup context, so the
					// command shares that transaction's connection; otherwise info itself is used.
					connItem = (IConnectionItem)App.appData.get(App.resMgr.resolve("DB.$eComDBConnection$"), (info.containsField("_transaction") ? info.get("_transaction") : info));
					if (connItem == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$eComDBConnection$.", null);
					// retryCount is re-read on each pass, so the retry limit comes from the latest
					// connection item.
					retries = connItem.retryCount;

					cmd = connItem.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					// Timeout is in seconds, so a query longer than 10 seconds fails.
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)connItem.ConnectionTrans;

					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					// The SQL is copied back only when the caller already declared an "_sqql"
					// field.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);

					type = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					param = cmd.Parameters.Add("@companyId", type);
					// Business objects and lists are sent as their Xml text, and a null value is
					// sent as DBNull.
					val = info.get("companyId", "externalTrusted");
					if (val is IBizObj)
						val = ((INameAddressSupport)val).Xml; 
					else if (val is IBizObjList)
						val = ((IBizObjList)val).Xml;
					param.Value = val == null ? DBNull.Value : val;

					try {
						using (IDataReader reader = cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					} catch (Exception e) {
						if (e.Message.StartsWith("General network error")) {
							// Setting connItem to null after releasing keeps the finally block
							// from releasing it a second time before the loop retries.
							connItem.release(); // release the connection
							connItem = null;
							tries++;
							if (tries > retries)
								throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
							else
								continue;
						} else
							throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);
					}
				} catch (Exception e) {
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, e);
				} finally {
					if (cmd != null)
						cmd.Dispose();
					if (connItem != null)
						connItem.release();
				}
			}
		}

		/// <summary>
		/// Binds one parameter named "@" + dbName, typed by the SqlDbType nickname, with the same
		/// Xml and DBNull conversions that execute applies to companyId.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info) {
			SqlDbType type;
			IDbDataParameter param;
			object val;

			type = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			param = cmd.Parameters.Add("@" + dbName, type);
			val = info.get(name, "externalTrusted");
			if (val is IBizObj)
				val = ((INameAddressSupport)val).Xml; 
			else if (val is IBizObjList)
				val = ((IBizObjList)val).Xml;
			param.Value = (val == null ? (object) DBNull.Value : val);
		}

		protected string createSql(INameAddressSupport info, SqlCommand cmd) {
			StringBuilder sbSql = new StringBuilder(512); 
			IBizObj criteria = null;

			if (info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;

			sbSql.Append(@"
		SELECT id, companyId, name, code, baseDiscount, percentCost, bizRuleCalculator
		FROM
		eComDiscountsCoded
		where companyId = @companyId;
	");

			// Placeholders in the SQL text are resolved against info's fields before the text
			// becomes the command text.
			return App.resMgr.resolve(sbSql.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}


		/// <summary>
		/// Builds one business object per distinct ID run in the reader and passes every row to any
		/// child formatters.
		/// </summary>
		public class eComDiscountCodeFormatter : AdoNetFormatter  {

			private IBizObjList m_list;

			protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition= null;

			public eComDiscountCodeFormatter() {
				m_bizObjType = "{0}";
			}

			/// <summary>
			/// maxRows counts rows read, not objects built, and a value of zero or below means no
			/// limit.
			/// </summary>
			public object format(INameAddressSupport info, IDataReader reader) {
				int maxRows = -1;
				if (info.containsField("_maxRows"))
					maxRows = (int)info.get("_maxRows");
				bool parentKeyChanged = false;

				m_list = App.bizObjMgr.createList("eComDiscountCode");
				if (m_bizObjDefinition == null)
					m_bizObjDefinition = m_list.objectType;
				int count = 0;
				while (reader.Read()) {
					if (!parentKeyChanged) {
						// Field mapping comes from the schema table of the first row only;
						// parentKeyChanged here only guards that one-time step.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						parentKeyChanged = true;
					}
					if (!populateBizObj(reader, false, info))
						break;
					count++;

					if (maxRows > 0 && count >= maxRows)
						break;
				}
				return m_list;
			}

			protected override bool RequiresParentName { get { return false; } }

			/// <summary>
			/// Consecutive rows with the same ID merge into one object; for example, rows with IDs
			/// 5, 5, 7 yield two objects, with the second row of 5 reaching only the child
			/// formatters.
			/// </summary>
			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info) {
				// With no mapped fields every row is skipped, yet reading continues.
				if (m_dataReaderFields.Count == 0)
					return true;

				IComparable nodeKey = makeNodeKey(reader);

				// Make sure we haven't already handled this node. Avoid repeats.
				bool nodeChanged = LastNodeKey == null || parentKeyChanged || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);
				if (nodeChanged) {
					if (nodeKey != null) {
						LastNodeKey = nodeKey;
						m_currentBizObj = createBizObj(info, reader);
						//Handle property fields here
						processFields(reader);
					}
				}

				// Now load any child objects
				if (m_currentBizObj != null) {
					foreach (AdoNetFormatter item in ChildNodes.Values)
						item.populateBizObj(reader, nodeChanged, info); // this child object will figure out if it belongs to this parent or not
				}

				if (nodeChanged && m_currentBizObj != null)
					m_list.Add(m_currentBizObj);
				if (nodeChanged && m_currentBizObj != null) {
					// Objects loaded from the database start with no dirty flags and isNew set to
					// false.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
			}

			protected IComparable makeNodeKey(IDataReader reader) {
				object key;
				// The raw ID value is converted by the field's factory type, and a DBNull ID gives
				// a null key.
				key = reader.GetValue(getField("ID").ReaderIndex);
				key = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, key);
				return key is System.DBNull ? null : (IComparable) key;
			}

			protected override string UpperName {
				get { return "ECOMDISCOUNTCODE"; }
			}
			protected override IBizObjDefinition BizObjType {
				get {
					// The definition is fetched lazily here unless format has already taken it
					// from the list's object type.
					if (m_bizObjDefinition == null)
						m_bizObjDefinition = App.bizObjMgr.getDefinition("eComDiscountCode");
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
			}

			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
				IBizObj newObj = null;
					newObj = App.bizObjMgr.create("eComDiscountCode");
				return newObj;
			}
		}
	}
}
