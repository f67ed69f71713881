using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Text;

using Swaf;
using Swaf.BizObj;
using Swaf.DataAccess.AdoNet;
using Swaf.Container;

namespace Swaf.DataAccess
{
	public class GetUserLocalizationSettingsDataAccess : AdoNetDataAccess
	{
		protected override AdoNetFormatter Formatter
		{ 
			get { return m_formatter; }
		}
		protected UserSettingsFormatter m_formatter = new UserSettingsFormatter();

		public GetUserLocalizationSettingsDataAccess() {}

		///	<summary>According to the incoming criteria set and the event definitions of ALRONEX, this method performs a certain
		///	amount of setup and the returns the data populated Business Object or list</summary>
		public override object execute(INameAddressSupport info, out string sqql, out IDbCommand cmdx)
		{
			IConnectionItem conn = null;
			int numRetries = 0, execCount = 0;
			sqql = "";

			SqlCommand cmd = null;
			while (true)
			{
				try
				{
					// When the info object carries a "_transaction" field, it is passed as the
					// lookup context so the query can join that transaction.
					conn = (IConnectionItem) App.appData.get(App.resMgr.resolve("DB.$LocalizationDBConnection$"), info.containsField("_transaction") ? info.get("_transaction") : info);
					if (conn == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$LocalizationDBConnection$.", null);
					numRetries = conn.retryCount;
					cmd = conn.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					// The timeout is in seconds.
					cmd.CommandTimeout = 10;
                    // The command must be enlisted in the connection's transaction when there is
                    // one, because SqlClient rejects a command on a connection with a pending
                    // transaction unless it is enlisted.
                    cmd.Transaction = (SqlTransaction)conn.ConnectionTrans;
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
                    if (info.containsField("_sqql"))
                        info.put("_sqql", sqql);
	
					IDbDataParameter __id = cmd.Parameters.Add("@id", (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier"));
					// The id is read with the "externalTrusted" qualifier. A business object or
					// list is sent as its XML, and a missing id is sent as DBNull, which matches
					// no row.
					object idFromSetup = (info.get("id", "externalTrusted"));
					if (idFromSetup is IBizObj)
						idFromSetup = ((IBizObj)idFromSetup).Xml;
					else
						if (idFromSetup is IBizObjList)
							idFromSetup = ((IBizObjList)idFromSetup).Xml;
					__id.Value = (idFromSetup == null) ? DBNull.Value : idFromSetup;

					IDataReader reader = null;
					try
					{
						reader = cmd.ExecuteReader();
						return m_formatter.format(info, reader);
					}
					catch (Exception e)
					{
						// Only errors whose message starts with "General network error" are
						// retried. Any other failure is wrapped and thrown at once.
						if (e.Message.StartsWith("General network error"))
						{
							conn.release();
							conn = null;
							execCount++;
							// With retryCount 2 the command runs at most three times. The third
							// network error is thrown.
							if (execCount > numRetries)
								throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, e);
							// The retry begins by fetching a connection again, since the one just
							// used has been released.
							continue;
						}
						throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, e);
					}
					finally
					{
						if (reader != null)
							reader.Dispose();
					}
				}
				catch (Exception e)
				{
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, e);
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

		///	<summary>Adding a single parameter to the command matching the appropriate parameter name found
		///	in the Alronex Info Obj.
		///	</summary>
		///	<param name='cmd'> The Command to add the parameter to </param> 
		///	<param name='name'> Name of the ALRONEX field to map the parameter to </param> 
		///	<param name='dbName'> Name of the SQL parameter to map the parameter to </param> 
		///	<param name='paramTypeStr'> Nickname of the data type </param>
		///	<param name='info'> Info object containing the value </param>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType) App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			// The parameter name gets "@" prepended. Pass dbName without it.
			IDbDataParameter __db = cmd.Parameters.Add("@" + dbName, paramType);
			// As with the id, business objects are sent as XML and null is sent as DBNull.
			object value = info.get(name, "externalTrusted");
			if (value is IBizObj)
				value = ((IBizObj)value).Xml;
			else 
				if (value is IBizObjList)
					value = ((IBizObjList)value).Xml;
			__db.Value = (value == null) ? DBNull.Value : value;
		}

		///	<summary>
		///	This method handles the creation of the actual sql query string.
		///	</summary>
		///	<param name='info'> The Info Object to put data from. </param> 
		///	<returns> The properly formatted Transact SQL query. </returns>
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			StringBuilder retVal = new StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria"))
				criteria = info.get("criteria") as IBizObj;
		
			// The left joins keep the user row even when the translation or its language is
			// missing. In that case ISO6392 comes back null.
			retVal.Append(@"
		SELECT
			userId as id, defaultTranslation as translationId,  defaultTimeZone as defaultTimeZoneid,
			Languages.ISO6392
		FROM
			UserBasicSettings 
			LEFT OUTER JOIN Translations ON UserBasicSettings.defaultTranslation = Translations.id
			LEFT OUTER JOIN	Languages ON Translations.languageId = Languages.id
		WHERE
			UserId = @id;	
	");
		// Placeholders in the SQL text are resolved against the info fields before the text is
		// used, so the returned text is what is stored in sqql.
		return App.resMgr.resolve(retVal.ToString(), new NameAddressSupportDictionaryWrapper(info) );
		}

		public class UserSettingsFormatter : AdoNetFormatter
		{
			protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition = null;

			public UserSettingsFormatter()
				: base()
			{
				m_bizObjType = @"{0}";
				
				// The key must be "defaultTimeZone", because the child formatter looks up the
				// nested object under that same field name.
				m_childNodes["defaultTimeZone"] = new defaultTimeZoneFormatter(this);
				
			}

			///	<summary>This method takes the passed in reader and converts it into a proper ALRONEX BizObj.
			///	An optional _maxRows field on the info object limits the number of rows read.</summary>
			///	<param name='info'> The INameAddressSupport object containing the parameters for the query.</param>
			///	<param name='reader'> The ADO.NET datareader to use for population.</param>
			///	<returns>The Populated BizObj, or null when no rows were read.</returns>
			public object format(INameAddressSupport info, IDataReader reader)
			{
				// A value of -1, 0 or less means no limit. With _maxRows 1, reading stops after
				// the first row that is populated.
				int maxRows = -1;
				if (info.containsField("_maxRows"))
					maxRows = (int) info.get("_maxRows");

				bool firstTime = false;
				int numRows = 0;
				while (reader.Read())
				{
					if (!firstTime)
					{
						// The column map and the result object are built once, from the first row.
						// Later rows reuse them.
						mapFieldsFromDataReader(reader.GetSchemaTable());
						m_currentBizObj = createBizObj(info, reader);
				
						if (m_bizObjDefinition == null)
							m_bizObjDefinition = m_currentBizObj.type;
					
						firstTime = true;
					}

					if (!populateBizObj(reader, false, info))
						break;
					numRows++;
					if (maxRows > 0 && numRows >= maxRows)
						break;
				}
				// When no row is read, the result is null rather than an empty settings object.
				return (numRows > 0) ? m_currentBizObj : null;
			}

			protected override bool RequiresParentName
			{
				get { return false; }
			}

			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				// When no reader column maps to this node, the row is skipped but the read still
				// continues.
				if (m_dataReaderFields.Count == 0)
					return true;

				IComparable nodeKey = makeNodeKey(reader);
				
				// A key change is signalled when nothing has been read yet, when the caller
				// reports a parent change, or when the ID differs from the previous row. A null
				// key on a later row does not count as a change.
				bool nodeKeyChanged = (LastNodeKey == null || parentKeyChanged) || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);
				if (nodeKeyChanged)
				{
					LastNodeKey = nodeKey;
					processFields(reader);
				}

				if (m_currentBizObj != null)
				{
					foreach (AdoNetFormatter childFormatter in ChildNodes.Values)
					{
						// Child formatters run on every row, not only on key changes, and receive
						// whether this node's key changed so they can start their own node.
						childFormatter.populateBizObj(reader, nodeKeyChanged, info);
					}
				}

				// Dirty flags are cleared and isNew is set to false only after all fields and
				// children are filled, so the returned object reads as loaded, not as edited or
				// new.
				if (nodeKeyChanged && m_currentBizObj != null)
				{
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}
		
				return true;
			}

			protected IComparable makeNodeKey(IDataReader reader)
			{
				// The node key is the column mapped to "ID", converted to its field type. DBNull
				// becomes a null key.
				object o = reader.GetValue(getField("ID").ReaderIndex);

				o = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, o);
				return (o is DBNull) ? null : (IComparable) o;
			}

			protected override string UpperName
			{ 
				get { return "USERSETTINGS";  } 
			}

			protected override IBizObjDefinition BizObjType
			{ 
				get 
				{ 
					// Several properties on IBizObj are dependent on being able to call this
					// property without causing an exception, so we check here for it
					if (m_bizObjDefinition == null)
						m_bizObjDefinition = App.bizObjMgr.getDefinition("UserSettings"); 
					return m_bizObjDefinition;
				} 
			}

			///
			/// Allowing space to tweak Obj if needed..
			///
			protected void customProcessBizObj(IBizObj obj, IDataReader reader) {}
			
			///	<summary>Builds the BizObj that will eventually be returned to the caller.</summary>
			///	<param name='info'> The Info Object that contains any information that the creation of the
			///	BizObj might need. </param>
			///	<param name='reader'> The ADO.NET datareader being read. </param>
			protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
			{
				IBizObj retCollection = null;

				retCollection = App.bizObjMgr.create("UserSettings");
				
				return retCollection;
			}

			public class defaultTimeZoneFormatter : AdoNetFormatter
			{
				private UserSettingsFormatter m_parent;
				protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
				protected IBizObjDefinition m_bizObjDefinition = null;

				public defaultTimeZoneFormatter(UserSettingsFormatter parent)
					: base()
				{
					m_bizObjType = @"{0}";
					m_parent = parent;
					
				}

				///	<summary>This method takes the passed in reader and converts it into a proper ALRONEX BizObj.
				///	An optional _maxRows field on the info object limits the number of rows read.</summary>
				///	<param name='info'> The INameAddressSupport object containing the parameters for the query.</param>
				///	<param name='reader'> The ADO.NET datareader to use for population.</param>
				///	<returns>The Populated BizObj, or null when no rows were read.</returns>
				public object format(INameAddressSupport info, IDataReader reader)
				{
					int maxRows = -1;
					if (info.containsField("_maxRows"))
						maxRows = (int) info.get("_maxRows");

					bool firstTime = false;
					int numRows = 0;
					while (reader.Read())
					{
						if (!firstTime)
						{
							mapFieldsFromDataReader(reader.GetSchemaTable());
							m_currentBizObj = createBizObj(info, reader);
				
							if (m_bizObjDefinition == null)
								m_bizObjDefinition = m_currentBizObj.type;
					
							firstTime = true;
						}

						if (!populateBizObj(reader, false, info))
							break;
						numRows++;
						if (maxRows > 0 && numRows >= maxRows)
							break;
					}
					return (numRows > 0) ? m_currentBizObj : null;
				}

				protected override bool RequiresParentName
				{
					// This node is read as a child of the settings node, so its columns are
					// matched under the parent's name.
					get { return true; }
				}

				public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
				{
					if (m_dataReaderFields.Count == 0)
						return true;

					IComparable nodeKey = makeNodeKey(reader);
				
					// A new key also starts a new node when the parent's key changed, so each
					// parent row re-binds this formatter to that parent's own time-zone object.
					bool nodeKeyChanged = (LastNodeKey == null || parentKeyChanged) || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);
					if (nodeKeyChanged)
					{
						if (m_parent != null)
							m_currentBizObj = m_parent.CurrentBizObj["defaultTimeZone"] as IBizObj;

						LastNodeKey = nodeKey;
						processFields(reader);
					}

					if (m_currentBizObj != null)
					{
						foreach (AdoNetFormatter childFormatter in ChildNodes.Values)
						{
							childFormatter.populateBizObj(reader, nodeKeyChanged, info);
						}
					}

					if (nodeKeyChanged && m_currentBizObj != null)
					{
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}
		
					return true;
				}

				protected IComparable makeNodeKey(IDataReader reader)
				{
					object o = reader.GetValue(getField("ID").ReaderIndex);

					o = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, o);
					return (o is DBNull) ? null : (IComparable) o;
				}

				protected override string UpperName
				{ 
					get { return "DEFAULTTIMEZONE";  } 
				}

				protected override IBizObjDefinition BizObjType
				{ 
					get 
					{ 
						// Several properties on IBizObj are dependent on being able to call this
						// property without causing an exception, so we check here for it
						if (m_bizObjDefinition == null)
							m_bizObjDefinition = App.bizObjMgr.getDefinition("TimeZone"); 
						return m_bizObjDefinition;
					} 
				}

				///
				/// Allowing space to tweak Obj if needed..
				///
				protected void customProcessBizObj(IBizObj obj, IDataReader reader) {}
			
				///	<summary>Builds the BizObj that will eventually be returned to the caller.</summary>
				///	<param name='info'> The Info Object that contains any information that the creation of the
				///	BizObj might need. </param>
				///	<param name='reader'> The ADO.NET datareader being read. </param>
				protected IBizObj createBizObj(INameAddressSupport info, IDataReader reader)
				{
					IBizObj retCollection = null;

					retCollection = App.bizObjMgr.create("TimeZone");
				
					return retCollection;
				}
			}
		}
	}
}
