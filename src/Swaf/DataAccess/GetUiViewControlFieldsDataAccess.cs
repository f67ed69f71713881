/*
 * Runs a parameterized SQL query that selects the control field rows of one view over the
 * localization database connection, and returns them as a list of "UiControlField" business
 * objects. execute gets a connection item from application data, builds the SQL text through
 * createSql, binds the viewName value and passes the open reader to the nested formatter's format
 * method. format walks the rows and calls populateBizObj for each one. populateBizObj starts a new
 * object whenever the (viewName, fieldName) key changes. If a failure's message starts with
 * "General network error", the query is retried up to the connection's retryCount.
 */
namespace Swaf.DataAccess {
    using Swaf;
    using System;
    using Swaf.BizObj;
    using Swaf.Container;
    using Swaf.DataAccess;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;
    using Swaf.DataAccess.AdoNet;

    public class GetUiViewControlFieldsDataAccess : AdoNetDataAccess {


        protected override AdoNetFormatter Formatter {
            get { return m_formatter; }
        }

        /// <summary>
        /// Because the formatter is a field, it lives as long as this data access object, and
        /// format replaces its list on each call.
        /// </summary>
        protected UiControlFieldFormatter m_formatter = new UiControlFieldFormatter();

        public GetUiViewControlFieldsDataAccess() {

        }

        public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx) {
           IConnectionItem conn = null;
			SqlDbType sqlType;
			IDbDataParameter param;
			object objValue;
			int retries = 0;
			int retryCount = 0;
			sqql = "";
			SqlCommand cmd = null;
			while (true) {
				try {
					// The connection name is resolved through the resource manager first. When
					// info has a "_transaction" field, that value is the lookup context instead of
					// info itself.
					conn = App.appData.get(App.resMgr.resolve("DB.$LocalizationDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info) as IConnectionItem;
					if (conn == null) throw new DataRequestException("Unable to retrieve IConnectionItem DB.$LocalizationDBConnection$.", null);

					retryCount = conn.retryCount;
					cmd = conn.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 130;
					cmd.Transaction = (SqlTransaction)conn.ConnectionTrans;
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					// The generated SQL is written back only when the caller already supplied a
					// "_sqql" field.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);

					sqlType = ((SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UnicodeVarChar"));
					param = cmd.Parameters.Add("@viewName", sqlType, 0);
					// The value is read with the "externalTrusted" qualifier. Business objects and
					// lists are bound as their Xml text, and null becomes DBNull so SQL NULL is
					// sent.
					objValue =  info.get("viewName", "externalTrusted");
					if (objValue is IBizObj)
						objValue = (((IBizObj)objValue).Xml);
					else if (objValue is IBizObjList)
						objValue = (((IBizObjList)objValue).Xml);
					param.Value = objValue == null ? DBNull.Value : objValue;

					try {
						// The reader is disposed before the finally block disposes the command and
						// releases the connection, so all reading must finish inside format.
						using (IDataReader rdr = cmd.ExecuteReader())
							return m_formatter.format(info, rdr);
					} catch (Exception x) {
						// For a network error the connection is released, the counter grows and
						// continue restarts the loop to fetch a new connection. With retryCount 2,
						// the third such failure throws.
						if (x.Message.StartsWith("General network error")) {
							conn.release(); // Close this one so that a new one can be allocated
							retries += 1;
							if (retries > retryCount)
								throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, x);
							else
								continue;
						} else
							throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, x);
					}
				} catch (Exception x) {
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, x);
				} finally {
					// This runs on every exit from an attempt, including return and continue.
					if (cmd != null) cmd.Dispose();
					if (conn != null) conn.release();
				}
			}
		}

        /// <summary>
        /// The value is read by name but bound as "@" plus dbName. It is converted the same way as
        /// viewName in execute: Xml for business objects, DBNull for null.
        /// </summary>
        protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info) {
            SqlDbType paramType = ((SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr));
            IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
            object objValue = info.get(name, "externalTrusted");
            if (objValue is IBizObj)
                objValue = (((IBizObj)objValue).Xml);
            else if (objValue is IBizObjList)
                objValue = (((IBizObjList)objValue).Xml);
            param.Value = objValue == null ? DBNull.Value : objValue;
        }

        protected string createSql(INameAddressSupport info, SqlCommand cmd) {

			StringBuilder sb = new StringBuilder(512);
			IBizObj crit = null;
			if (info.containsField("criteria")) crit = info.get("criteria") as IBizObj;
			// @viewName is the only placeholder and is bound in execute. The text is then resolved
			// against the request fields through the dictionary wrapper.
			sb.Append("\r\n\t\tSELECT\r\n\t\t\tviewName, fieldName, textId as native_textId\r\n\t\tFROM\r\n\t\t\tUiControlFields\r\n\t\tWHERE\r\n\t\t\tviewName = @viewName\r\n\t");
			return App.resMgr.resolve(sb.ToString(), new NameAddressSupportDictionaryWrapper(info));

		}

        public class UiControlFieldFormatter : AdoNetFormatter {
            private IBizObjList m_list = null;
            protected override NodeInfoDictionary ChildNodes {
                get { return m_childNodes; }
            }

            protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
            protected IBizObjDefinition m_bizObjDefinition = null;

            public UiControlFieldFormatter() {
                m_bizObjType = "{0}";
            }
            public object format(INameAddressSupport info, IDataReader reader) {
				// A limit of zero or less, including this default of -1, means no limit. For
				// example, _maxRows 5 stops after the fifth populated row.
				int maxRows = -1;
				if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");
				bool gotRows = false;
                m_list = App.bizObjMgr.createList("UiControlField");
				if (m_bizObjDefinition == null) m_bizObjDefinition = m_list.objectType;

				int rowCount = 0;
				while (reader.Read()) {
					if (!gotRows) {
						// Columns are mapped once, from the schema of the first row. An empty
						// reader leaves the list empty.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						gotRows = true;
					}
					if (!populateBizObj(reader, false, info))
						break;
					rowCount++;
					if ((maxRows > 0) && (rowCount >= maxRows))
						break;
				}
				return m_list; 
			}

			protected override bool RequiresParentName {
				get {
					return false;
				}
			}

			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info) {
                // With no mapped columns, each row is skipped but reading goes on.
                if (m_dataReaderFields.Count == 0) return true;
                IComparable nodeKey = makeNodeKey(reader);
				// A row is new when there is no previous key, when parentKeyChanged is set, or
				// when its key differs from LastNodeKey. format passes false, so adjacent rows
				// with the same view and field form one object.
				bool isNewNode = !((LastNodeKey != null) && !parentKeyChanged)
					|| ((nodeKey != null) && (nodeKey.CompareTo(LastNodeKey) != 0));
				if(isNewNode) {
					// This is a new object, create, populate and call for children
					if(nodeKey != null) {
                        LastNodeKey = nodeKey;
                        m_currentBizObj = createBizObj(info, reader);
						processFields(reader);
					}
				}

				if(m_currentBizObj != null) {
					// We have an active object to populate with children
					foreach(AdoNetFormatter formatter in ChildNodes.Values) {
						// Child formatters get the new-node flag. m_childNodes starts empty.
						formatter.populateBizObj(reader, isNewNode, info);
					}
				}

                if (isNewNode && m_currentBizObj != null) m_list.Add(m_currentBizObj);
				// Clearing the dirty flags and isNew makes loaded objects read as unchanged rows
				// that already exist.
				if(isNewNode && m_currentBizObj != null) {
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

                return true;
            }

            /// <summary>
            /// The key combines VIEWNAME and FIELDNAME in that order, storing DBNull as null. It is
            /// null only when both columns are null, so ("Main", null) is still a key.
            /// </summary>
            protected IComparable makeNodeKey(IDataReader reader) {
				CompositeComparable cc = new CompositeComparable(true);
				bool isNull = true;
				object val;

				val = reader.GetValue(getField("VIEWNAME").ReaderIndex);
				if (!(val is System.DBNull || val == null)) isNull = false;
				cc.Add((val is DBNull)?null:val);
				val = reader.GetValue(getField("FIELDNAME").ReaderIndex);
				if (!(val is System.DBNull || val == null)) isNull = false;
				cc.Add((val is DBNull)?null:val);
				return isNull?null:cc;
			}

			protected override string UpperName {
				get {
					return "UICONTROLFIELD";
				}
			}

			protected override IBizObjDefinition BizObjType {
				get {
					// The definition is loaded lazily, though format usually sets it first from
					// the list's objectType.
					if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("UiControlField");
					return m_bizObjDefinition;
				}
			}

			protected void customProcessBizObj(IBizObj obj, IDataReader reader) {
			}

			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader) {
				IBizObj m_pCurrentBizObj = null;
				// The object starts blank, and processFields fills it from the current row.
				m_pCurrentBizObj = App.bizObjMgr.create("UiControlField");
				return m_pCurrentBizObj;
			}
        }
    }
}
