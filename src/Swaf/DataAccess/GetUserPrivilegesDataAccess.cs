/*
 * Loads the privilege rows of one user group and builds a UserGroup business object whose
 * appPrivileges list holds one AppFunction per row. execute opens a command on the user-login
 * connection, binds the group id, runs the SQL from createSql and passes the reader to the nested
 * UserGroupFormatter. That formatter fills the group from the first row, and its child
 * appPrivilegesFormatter adds list entries as its row key changes. A "General network error"
 * releases the connection and retries up to the connection's retryCount.
 */
using System;
using System.Xml;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	public class GetUserPrivilegesDataAccess : AdoNetDataAccess
	{
		/// <summary>
		/// Hands the base class the nested formatter instance, so base code and execute use the
		/// same object.
		/// </summary>
		protected override AdoNetFormatter Formatter
		{
			get { return m_formatter; }
		}
		protected UserGroupFormatter m_formatter = new UserGroupFormatter();

		public GetUserPrivilegesDataAccess()
		{
		}

		/// <summary>
		/// Returns the formatted UserGroup, or null when no rows come back; sqql and cmdx expose
		/// the SQL text and command to the caller.
		/// </summary>
		public override object execute(Swaf.Container.INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem dbItem = null;
			int retryCount = 0;
			int tryCount = 0;
			sqql = "";
			SqlCommand cmd = null;
			while (true)
			{
				try
				{
					// When info carries a _transaction field, the connection is looked up against
					// it instead of info, so the command can join that transaction.
					dbItem = (IConnectionItem) App.appData.get(App.resMgr.resolve("DB.$UserLoginDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
					if (dbItem == null) 
					{
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$UserLoginDBConnection$.", null);
					}
					retryCount = dbItem.retryCount;

					cmd = dbItem.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;

					// SqlCommand.CommandTimeout is in seconds.
					cmd.CommandTimeout = 10;
					cmd.Transaction = (SqlTransaction)dbItem.ConnectionTrans;
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					// The SQL is written back only when the caller already put a _sqql field in
					// info.
					if (info.containsField("_sqql")) info.put("_sqql", sqql);

					SqlDbType param1type = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					IDbDataParameter param1 = cmd.Parameters.Add("@id", param1type);
					// Business objects and lists are bound as their XML text; a missing value is
					// sent as DBNull.
					object tmp1 = info.get("id", "externalTrusted");
					if (tmp1 is IBizObj) 
						tmp1 = ((IBizObj) tmp1).Xml;
					else if (tmp1 is IBizObjList) 
						tmp1 = ((IBizObjList) tmp1).Xml;
					param1.Value = tmp1 == null ? (object)DBNull.Value : tmp1;

					try
					{
						// execute
						IDataReader reader;
						using (reader = cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					}
					catch (Exception e)
					{
						// Only this message prefix triggers a retry. The connection is released
						// and set to null first, so the finally block does not release it again.
						// With retryCount 2, tryCount reaches 1 and 2 and retries; at 3 it throws,
						// so at most three executions are made.
						if (e.Message.StartsWith("General network error"))
						{	// release connection and retry
							dbItem.release();
							dbItem = null;
							tryCount += 1;
							if (tryCount > retryCount) throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
							// Leaving the try through continue still runs the finally block, which
							// disposes this command before the next pass builds a new one.
							continue;
						}
						else 
							throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);
					}
				}
				catch (System.Exception ex)
				{
					// Every exception raised in the try, including the DataRequestExceptions
					// thrown above, is caught here and wrapped again.
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				}
				finally
				{
					if (cmd != null) cmd.Dispose();
					if (dbItem != null) dbItem.release();
				}
			}
		}

		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, Swaf.Container.INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
			object tmp = info.get(name, "externalTrusted");
			if (tmp is IBizObj) 
				tmp = ((IBizObj) tmp).Xml;
			else if (tmp is IBizObjList) 
				tmp = ((IBizObjList) tmp).Xml;
			param.Value = tmp == null ? (object)DBNull.Value : tmp;
		}

		protected string createSql(Swaf.Container.INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder sb = new StringBuilder(512);
			IBizObj obj = null;
			if (info.containsField("criteria")) obj = info.get("criteria") as IBizObj;
			string nl = "\r\n";	// newline

			sb.AppendFormat("{0}", nl);
			sb.AppendFormat("\t\tSELECT @id AS id, 0 AS autoNotify, id AS appPrivilegesid, privilegeLevel AS appPrivilegesprivilege{0}", nl);
			sb.AppendFormat("\t\tFROM PrivilegeLevel AS p{0}", nl);
			sb.AppendFormat("\t\tWHERE (userGroupId =  @id){0}", nl);
			sb.Append("\t");
			return App.resMgr.resolve(sb.ToString(), new Swaf.Container.NameAddressSupportDictionaryWrapper(info));
		}

		public class UserGroupFormatter: AdoNetFormatter
		{
			protected override NodeInfoDictionary ChildNodes
			{
				get { return m_childNodes; }
			}
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition = null;
			/// <summary>
			/// The child formatter is registered under "appPrivileges", the same name as the list
			/// field it fills and the prefix of its columns.
			/// </summary>
			public UserGroupFormatter()
			{
				// details
				this.m_bizObjType = "{0}";

				// children
				this.m_childNodes["appPrivileges"] = new appPrivilegesFormatter(this);
			}

			/// <summary>
			/// _maxRows caps the rows read when it is above zero. Field mapping and the UserGroup
			/// are created only on the first row; with no rows the method returns null.
			/// </summary>
			public object format(Swaf.Container.INameAddressSupport info, IDataReader reader)
			{
				int maxRows = -1;
				if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");
				bool initialized = false;
				int rowCount = 0;
				while (reader.Read())
				{
					if (!initialized)
					{
						mapFieldsFromDataReader(reader.GetSchemaTable());
						m_currentBizObj = createBizObj(info, reader);
						if (m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;
						initialized = true;
					}
					if (!this.populateBizObj(reader, false, info)) break;
					rowCount += 1;
					if (maxRows > 0 && rowCount >= maxRows) break;
				}
				return rowCount > 0 ? m_currentBizObj : null;
			}

			protected override bool RequiresParentName
			{
				get { return false; }
			}
			/// <summary>
			/// makeNew is true for the first row, for a changed parent key, or for a non-null key
			/// that differs from the last one. Child formatters get makeNew as their
			/// parentKeyChanged, so a new group also restarts its children.
			/// </summary>
			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, Swaf.Container.INameAddressSupport info)
			{
				// With no mapped reader fields, the row is skipped but reading continues.
				if (m_dataReaderFields.Count == 0) return true;

				IComparable nodeKey = makeNodeKey(reader);
				bool makeNew = LastNodeKey == null || parentKeyChanged || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);

				if (makeNew)
				{
					LastNodeKey = nodeKey;
					processFields(reader);
				}

				// child formatters
				if (m_currentBizObj != null) 
				{
					foreach (AdoNetFormatter childFormatter in ChildNodes.Values)
					{
						childFormatter.populateBizObj(reader, makeNew, info);
					}
				}

				// The group is marked clean and not new after loading, so later edits alone count
				// as changes.
				if (makeNew && m_currentBizObj != null) 
				{
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
			}
			/// <summary>
			/// Reads the ID field, converts it through the field's factory type, and turns DBNull
			/// into null so the key comparisons can test for null.
			/// </summary>
			protected IComparable makeNodeKey(IDataReader reader)
			{
				object obj = reader.GetValue(getField("ID").ReaderIndex);
				obj = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, obj);
				return (obj is DBNull ? null : (IComparable)obj);
			}
			protected override string UpperName
			{
				get { return "USERGROUP"; }
			}

			protected override IBizObjDefinition BizObjType
			{
				// Loads the UserGroup definition once and caches it.
				get { if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("UserGroup"); return m_bizObjDefinition; }
			}

			protected void customProcessBizObj(IBizObj obj, IDataReader reader)
			{
			}
			protected IBizObj createBizObj(Swaf.Container.INameAddressSupport info, IDataReader reader)
			{
				IBizObj obj = null;
				obj = App.bizObjMgr.create("UserGroup");
					
					
				return obj;
			}

			public class appPrivilegesFormatter: AdoNetFormatter
			{
				UserGroupFormatter m_parent;
				IBizObjList m_list;
				protected override NodeInfoDictionary ChildNodes
				{
					get { return m_childNodes; }
				}
				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
				protected IBizObjDefinition m_bizObjDefinition = null;

				/// <summary>
				/// Keeps the parent so each new row can find the parent's current appPrivileges
				/// list.
				/// </summary>
				public appPrivilegesFormatter(UserGroupFormatter parent)
				{
					// details
					this.m_bizObjType = "{0}";

					m_parent = parent;
				}

				/// <summary>
				/// Reads rows by itself with the same _maxRows cap and returns the list last
				/// fetched from the parent.
				/// </summary>
				public object format(Swaf.Container.INameAddressSupport info, IDataReader reader)
				{
					int maxRows = -1;
					if (info.containsField("_maxRows")) maxRows = (int)info.get("_maxRows");
					bool initialized = false;
					int rowCount = 0;
					while (reader.Read())
					{
						if (!initialized)
						{
							mapFieldsFromDataReader(reader.GetSchemaTable());
							initialized = true;
						}
						if (!this.populateBizObj(reader, false, info)) break;
						rowCount += 1;
						if (maxRows > 0 && rowCount >= maxRows) break;
					}
					return m_list;
				}

				protected override bool RequiresParentName
				{
					get { return true; }
				}
				/// <summary>
				/// A row whose key is null creates nothing, and m_currentBizObj keeps its earlier
				/// value.
				/// </summary>
				public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, Swaf.Container.INameAddressSupport info)
				{
					if (m_dataReaderFields.Count == 0) return true;

					IComparable nodeKey = makeNodeKey(reader);
					bool makeNew = LastNodeKey == null || parentKeyChanged || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);

					if (makeNew)
					{
						if (nodeKey != null)
						{
							LastNodeKey = nodeKey;
							// The list is fetched again from the parent's current object for each
							// new key, so entries go to the group being built.
							m_list = m_parent.CurrentBizObj.get("appPrivileges") as IBizObjList;
							m_currentBizObj = createBizObj(info, reader);
							processFields(reader);
						}
					}

					// child formatters
					if (m_currentBizObj != null) 
					{
						foreach (AdoNetFormatter childFormatter in ChildNodes.Values)
						{
							childFormatter.populateBizObj(reader, makeNew, info);
						}
					}

					// Only rows that started a new key add an entry; repeated keys only pass
					// through to child formatters.
					if (makeNew && m_currentBizObj != null) m_list.Add(m_currentBizObj);
					if (makeNew && m_currentBizObj != null) 
					{
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}

					return true;
				}
				protected IComparable makeNodeKey(IDataReader reader)
				{
					object obj = reader.GetValue(getField("ID").ReaderIndex);
					obj = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, obj);
					return (obj is DBNull ? null : (IComparable)obj);
				}
				protected override string UpperName
				{
					get { return "APPPRIVILEGES"; }
				}

				protected override IBizObjDefinition BizObjType
				{
					// AppFunction is the type of the entries; the definition is loaded once and
					// cached.
					get { if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition("AppFunction"); return m_bizObjDefinition; }
				}

				protected void customProcessBizObj(IBizObj obj, IDataReader reader)
				{
				}
				protected IBizObj createBizObj(Swaf.Container.INameAddressSupport info, IDataReader reader)
				{
					IBizObj obj = null;
					obj = App.bizObjMgr.create("AppFunction");
						
						
					return obj;
				}
			}
		}
	}

}
