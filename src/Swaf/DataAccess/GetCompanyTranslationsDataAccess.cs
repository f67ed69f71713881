/*
 * Loads the translations linked to one company from the localization database and returns them as
 * a list of Translation business objects, each with a nested Language object. execute gets a
 * connection, builds the SQL through createSql, binds @companyId and passes the open reader to
 * TranslationFormatter.format. That formatter walks the rows, starts a new Translation whenever
 * the ID key changes, and hands every row to its child languageFormatter, which fills the
 * "language" object of the current Translation. A "General network error" while reading makes
 * execute release the connection and loop again, up to the connection's retry count.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Config;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Data access for the company translation query; the base class uses Formatter to turn reader
	/// rows into business objects.
	/// </summary>
	public class GetCompanyTranslationsDataAccess: AdoNetDataAccess
	{
		public class TranslationFormatter: AdoNetFormatter
		{
			/// <summary>
			/// Created anew by each format call; populateBizObj appends to it, so populateBizObj
			/// depends on format having run first.
			/// </summary>
			private IBizObjList		m_list;
			protected override NodeInfoDictionary ChildNodes
			{
				get
				{
					return m_childNodes;
				}
			}
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition = null;
			/// <summary>
			/// Child formatter registered under "language"; it fills the parent's current
			/// Translation rather than building its own list.
			/// </summary>
			public class languageFormatter: AdoNetFormatter
			{
				private TranslationFormatter m_parent;
				protected override NodeInfoDictionary ChildNodes
				{
					get
					{
						return m_childNodes;
					}
				}
				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
				protected IBizObjDefinition m_bizObjDefinition = null;
				/// <summary>
				/// The parent is kept so populateBizObj can reach the parent's current Translation.
				/// </summary>
				public languageFormatter(TranslationFormatter parent)
				{
					m_bizObjType = "{0}";
					m_parent = parent;
				}
				public object format(INameAddressSupport info, System.Data.IDataReader reader)
				{
					// Only a positive _maxRows stops the loop early; -1 or 0 means every row is
					// read.
					int maxRows = -1;
					if (info.containsField("_maxRows"))
						maxRows = (int)info.get("_maxRows");
				
					bool dataReaderMapped = false;
					int count = 0;
					while (reader.Read())
					{
						if (!dataReaderMapped)
						{
							mapFieldsFromDataReader(reader.GetSchemaTable());

							m_currentBizObj = createBizObj(info, reader);

							if (m_bizObjDefinition == null)
								m_bizObjDefinition = m_currentBizObj.type;
						
							dataReaderMapped = true;
						}

						if (populateBizObj(reader, false, info))
						{
							++count;
							if ((maxRows > 0) && (count >= maxRows))
								break;
						}
						else
							break;
					}
					// Returns the Language object only if at least one row was populated,
					// otherwise null.
					return count > 0 ? m_currentBizObj : null;
				}
				protected override bool RequiresParentName
				{
					get
					{
						return true;
					}
				}
				/// <summary>
				/// Called by the parent for each row, with parentKeyChanged true whenever the
				/// parent started a new Translation.
				/// </summary>
				public override bool populateBizObj(System.Data.IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
				{
					// With no mapped reader fields there is nothing to copy, so the row counts as
					// handled.
					if (m_dataReaderFields.Count == 0)
						return true;

					IComparable lastNodeKey = makeNodeKey(reader);
						
					// A new set begins when no key was seen yet, the parent changed, or this row's
					// ID differs from the last one.
					bool changeSet = LastNodeKey == null || parentKeyChanged || (lastNodeKey != null && lastNodeKey.CompareTo(LastNodeKey) != 0);
					if (changeSet)
					{
						// Reuses the Language object already held in the parent's "language"
						// field, so the parent must have set CurrentBizObj before calling its
						// children.
						if (m_parent != null)
							m_currentBizObj = m_parent.CurrentBizObj.get("language") as IBizObj;
						
						LastNodeKey = lastNodeKey;
						processFields(reader);
					}

					if (m_currentBizObj != null)
					{
						foreach (AdoNetFormatter fmt in ChildNodes.Values)
							fmt.populateBizObj(reader, changeSet, info);
					}
				
					// Loaded values are marked clean and not new, so the object does not appear
					// modified after loading.
					if (changeSet && (m_currentBizObj != null))
					{
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}

					return true;
				}
				protected IComparable makeNodeKey(System.Data.IDataReader reader)
				{
					// Reads the raw ID column, converts it through the field factory for the ID
					// field's type, and maps DBNull to a null key.
					object val = reader.GetValue(getField("ID").ReaderIndex);
					val = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
				
					return val is DBNull ? null : (IComparable)val;
				}
				protected override string UpperName
				{
					get
					{
						return "LANGUAGE";
					}
				}
				protected override IBizObjDefinition BizObjType
				{
					get
					{
						if (m_bizObjDefinition == null)
							m_bizObjDefinition = App.bizObjMgr.getDefinition("Language");
						return m_bizObjDefinition;
					}
				}
				protected void customProcessBizObj(IBizObj obj, System.Data.IDataReader reader)
				{
				}

				protected IBizObj createBizObj(INameAddressSupport info, System.Data.IDataReader reader)
				{
					IBizObj obj = null;

					obj = App.bizObjMgr.create("Language");
				
					return obj;
				}
			}

			public TranslationFormatter()
			{
				m_bizObjType = "{0}";
				m_childNodes["language"] = new languageFormatter(this);
			}
			/// <summary>
			/// Fields are mapped once from the first row's schema; later rows reuse that mapping.
			/// </summary>
			public object format(INameAddressSupport info, System.Data.IDataReader reader)
			{
				int maxRows = -1;
				if (info.containsField("_maxRows"))
					maxRows = (int)info.get("_maxRows");
				
				bool dataReaderMapped = false;
				m_list = App.bizObjMgr.createList("Translation");
				if (m_bizObjDefinition == null)
					m_bizObjDefinition = m_list.objectType;

				int count = 0;
				while (reader.Read())
				{
					if (!dataReaderMapped)
					{
						mapFieldsFromDataReader(reader.GetSchemaTable());
						dataReaderMapped = true;
					}

					if (populateBizObj(reader, false, info))
					{
						++count;
						if ((maxRows > 0) && (count >= maxRows))
							break;
					}
					else
						break;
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
			public override bool populateBizObj(System.Data.IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				if (m_dataReaderFields.Count == 0)
					return true;

				IComparable lastNodeKey = makeNodeKey(reader);
						
				// Example: two adjacent rows with the same Translations.id give the second row
				// changeSet false, so no second Translation is created.
				bool changeSet = LastNodeKey == null || parentKeyChanged || (lastNodeKey != null && lastNodeKey.CompareTo(LastNodeKey) != 0);
				if (changeSet)
				{
					// A row whose ID is null starts no new Translation.
					if (lastNodeKey != null)
					{
						LastNodeKey = lastNodeKey;
						m_currentBizObj = createBizObj(info, reader);
						processFields(reader);
					}
				}

				if (m_currentBizObj != null)
				{
					// Children receive changeSet as parentKeyChanged, so the language data is
					// refreshed for each new Translation.
					foreach (AdoNetFormatter fmt in ChildNodes.Values)
						fmt.populateBizObj(reader, changeSet, info);
				}
				
				// Each Translation is added to the list once, on the first row of its key.
				if (changeSet && (m_currentBizObj != null))
					m_list.Add(m_currentBizObj);
				if (changeSet && (m_currentBizObj != null))
				{
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
			}
			protected IComparable makeNodeKey(System.Data.IDataReader reader)
			{
				object val = reader.GetValue(getField("ID").ReaderIndex);
				val = BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, val);
				
				return val is DBNull ? null : (IComparable)val;
			}
			protected override string UpperName
			{
				get
				{
					return "TRANSLATION";
				}
			}
			protected override IBizObjDefinition BizObjType
			{
				get
				{
					if (m_bizObjDefinition == null)
						m_bizObjDefinition = App.bizObjMgr.getDefinition("Translation");
					return m_bizObjDefinition;
				}
			}
			protected void customProcessBizObj(IBizObj obj, System.Data.IDataReader reader)
			{
			}

			protected IBizObj createBizObj(INameAddressSupport info, System.Data.IDataReader reader)
			{
				IBizObj obj = null;

				obj = App.bizObjMgr.create("Translation");
				
				return obj;
			}
		}
		protected override AdoNetFormatter Formatter
		{
			get
			{
				return m_formatter;
			}
		}
		/// <summary>
		/// One formatter instance serves every execute call on this data access object.
		/// </summary>
		protected TranslationFormatter m_formatter = new TranslationFormatter();

		public GetCompanyTranslationsDataAccess()
		{
		}
		public override object execute(INameAddressSupport info, out string sqql, out System.Data.IDbCommand cmdx)
		{
			IConnectionItem dbc = null;
			SqlDbType idType;
			System.Data.IDbDataParameter cprm;
			object cval;
			// start counts network failures; retryCount comes from the connection and caps them.
			int start = 0, retryCount = 0;
			sqql = "";
			SqlCommand cmd = null;
			do
			{
				try
				{
					// When info carries _transaction, that object is the lookup context, so the
					// query runs on the caller's transaction connection.
					dbc = App.appData.get(App.resMgr.resolve("DB.$LocalizationDBConnection$"), 
						info.containsField("_transaction") ? info.get("_transaction") : info) as IConnectionItem;
					if (dbc == null)
						throw new DataRequestException("Unable to retrieve IConnectionItem DB.$LocalizationDBConnection$.", null);

					retryCount = dbc.retryCount;

					cmd = dbc.Connection.CreateCommand() as SqlCommand;
					cmdx = cmd;
					cmd.CommandTimeout = 10;
					cmd.Transaction = dbc.ConnectionTrans as SqlTransaction;
				
					sqql = createSql(info, cmd);
					cmd.CommandText = sqql;
					// The generated SQL is written back only when the caller already supplied a
					// _sqql field.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);
				
					idType = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName("UniqueIdentifier");
					cprm = cmd.Parameters.Add("@companyId", idType);
					// Business objects and lists are sent as their Xml; a missing value becomes
					// DBNull.
					cval = info.get("companyId", "externalTrusted");
					if (cval is IBizObj)
						cval = ((IBizObj)cval).Xml;
					else if (cval is IBizObjList)
						cval = ((IBizObjList)cval).Xml;
					cprm.Value = cval == null ? DBNull.Value : cval;
					try
					{
						using (System.Data.IDataReader rdr = cmd.ExecuteReader())
							return m_formatter.format(info, rdr);
					}
					catch (Exception exc)
					{
						// Example with retryCount 2: the first and second network errors loop
						// again, the third throws, so at most three attempts run.
						if (exc.Message.StartsWith("General network error"))
						{
							// Released here and set to null so the finally block does not release
							// the same connection twice.
							dbc.release();
							dbc = null;
							++start;
							if (start > retryCount)
								throw new DataRequestException(GetType().Name, "General network error executing data command" + sqql, exc);
						}
						else
							throw new DataRequestException(GetType().Name, "Error executing data command" + sqql, exc);
					}
				}
				catch (Exception exc)
				{
					throw new DataRequestException(GetType().Name, "Failure setting up parameters for query: " + sqql, exc);
				}
				finally
				{
					// Runs on every pass, including a return from inside the using block, so each
					// attempt frees its command and connection.
					if (cmd != null)
						cmd.Dispose();
					if (dbc != null)
						dbc.release();
				}
			} while (true);
		}
		/// <summary>
		/// Binds one named value from info as "@" plus dbName, converting business objects to Xml
		/// the same way execute does for companyId.
		/// </summary>
		protected void addParameter(SqlCommand cmd, string name, string dbName, string paramTypeStr, INameAddressSupport info)
		{
			SqlDbType type = (SqlDbType)App.factories["System.Data.SqlDbType"].createFromNickName(paramTypeStr);
			System.Data.IDbDataParameter cprm = cmd.Parameters.Add("@" + dbName, type);
			object cval = info.get(name, "externalTrusted");
			if (cval is IBizObj)
				cval = ((IBizObj)cval).Xml;
			else if (cval is IBizObjList)
				cval = ((IBizObjList)cval).Xml;
			cprm.Value = cval == null ? DBNull.Value : cval;
		}
		protected string createSql(INameAddressSupport info, SqlCommand cmd)
		{
			// Sorted by Translations.name, so grouping by key change relies on each translation's
			// rows being adjacent; the inner join gives each translation one language row.
			StringBuilder sql = new StringBuilder(@"
		SELECT
		Translations.id, Translations.name, Translations.dateCreated, Translations.lastUpdated,
		Translations.autoTranslate,
		Languages.id as languageid,
		Languages.iso6392 as languageiso6392,
		Languages.iso6391 as languageiso6391,
		Languages.regionCode as languageregionCode,
		Languages.englishName as languageenglishName,
		Languages.nativeName as languagenativeName
		FROM
		CompanyTranslations INNER JOIN
		Translations ON CompanyTranslations.translationId = Translations.id INNER JOIN
		Languages ON Translations.languageId = Languages.id
		WHERE
		CompanyTranslations.companyId = @companyId
		ORDER BY
		Translations.name
	");

			// Macros in the SQL text are resolved against the values in info before the command
			// runs.
			return App.resMgr.resolve( sql.ToString(), new Swaf.Container .NameAddressSupportDictionaryWrapper(info));
		}
	}
}
