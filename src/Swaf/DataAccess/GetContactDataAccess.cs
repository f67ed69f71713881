/*
 * Loads one contact by its id from SQL Server and returns it as a Contact business object with its
 * addresses and each address's country filled in. execute gets a pooled connection, builds the SQL
 * with createSql, binds the id parameter, and hands the open reader to ContactFormatter.
 * ContactFormatter walks the joined rows. For each row it passes the row down to
 * addressesFormatter, which passes it on to countryFormatter. Each formatter compares a key column
 * with the key it saw last, so repeated contact or address values in later rows are not processed
 * twice. General network errors are retried on a fresh connection up to the connection's retry
 * count.
 */
using System;

using System.Data;
using System.Data.SqlClient;
using System.Text;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess.AdoNet;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Summary description for GetContactDataAccess.
	/// </summary>	
	public class GetContactDataAccess : Swaf.DataAccess.AdoNet.AdoNetDataAccess
	{
	
		/// <summary>
		/// The formatter is created once per data access object, so every execute call on this
		/// instance shares it and whatever state it keeps between rows.
		/// </summary>
		protected override Swaf.DataAccess.AdoNet.AdoNetFormatter Formatter { get { return m_formatter; } }
		protected ContactFormatter m_formatter = new ContactFormatter();
		
		public GetContactDataAccess()
		{
		}

		/// <summary>
		/// Returns the formatted Contact, or null when the query yields no rows. It also hands back
		/// the SQL text and the command it built through the out parameters.
		/// </summary>
		public override object execute(INameAddressSupport info, out System.String sqql, out IDbCommand cmdx)
		{	
			IConnectionItem iConn = null;
			SqlDbType paramType;
			IDbDataParameter param;
			object paramValue;
			int maxRetryCount = 0;
			int retryRequestCount = 0;
			sqql = "";
			System.Data.SqlClient.SqlCommand cmd = null;

			while(true)
			{
				try{
					// When info carries a _transaction field, that value is passed to the
					// connection lookup in place of info, so the command can join an existing
					// transaction's connection.
					iConn               = (IConnectionItem) App.appData.get(App.resMgr.resolve("DB.$DefaultDbConnection$"), 
							(info.containsField("_transaction")) ? info.get("_transaction") : info );
                    if (iConn == null)
                        throw new DataRequestException("Unable to retrieve IConnectionItem DB.$DefaultDbConnection$.", null);

					// The retry limit is read again on each attempt, because every retry fetches a
					// new connection.
					maxRetryCount       = iConn.retryCount;
					cmd                 = iConn.Connection.CreateCommand() as SqlCommand;
					cmdx                = cmd;
					// CommandTimeout is in seconds.
					cmd.CommandTimeout  = 10;
					cmd.Transaction     = (SqlTransaction) iConn.ConnectionTrans;
			
					sqql                = createSql(info, cmd);
					cmd.CommandText     = sqql;
					// The SQL is written back only when the caller has already put a _sqql field
					// in info.
					if (info.containsField("_sqql"))
						info.put("_sqql", sqql);
						
					paramType           = (SqlDbType) App.factories [ "System.Data.SqlDbType" ].createFromNickName("UniqueIdentifier");
					param               = cmd.Parameters.Add("@id", paramType, 0);
					// A business object or list is sent as its Xml, and a null id becomes DBNull,
					// so the query then matches no contact.
					paramValue          = info.get("id", "externalTrusted");
					paramValue          = paramValue is IBizObj ? ((INameAddressSupport )paramValue).Xml : (paramValue is IBizObjList ? ((IBizObjList)paramValue).Xml : paramValue);
					param.Value         = paramValue == null ? System.DBNull.Value : paramValue;
					IDataReader reader;
					try
					{
						// The reader is closed before the finally block disposes the command and
						// releases the connection, and this happens on a successful return too.
						using (reader = cmd.ExecuteReader())
							return m_formatter.format(info, reader);
					}
					catch(System.Exception sqlEx)
					{
						// Only errors whose message starts with this text are retried. Example:
						// with retryCount 2, failures one and two raise the count to 1 and 2 and
						// loop again, and a third failure makes it 3, which is greater than 2, so
						// the exception is thrown.
						if (sqlEx.Message.StartsWith("General network error"))
						{
							// The connection is released here and set to null, so the finally
							// block does not release it a second time.
							if (iConn != null) iConn.release();
							iConn = null;
					
							retryRequestCount++;
							if (retryRequestCount > maxRetryCount) 
								throw new DataRequestException(this.GetType().Name, "General network error executing data command" + sqql, sqlEx);                
						
							// The finally block runs on continue as well, so the command is
							// disposed before the next attempt
							// fetches a fresh connection.
							continue;
						}
						else
							throw new DataRequestException(this.GetType().Name, "Error executing data command" + sqql, sqlEx);
					}   
				}
				catch(System.Exception ex)
				{
					// Every exception raised in the try, including the DataRequestException thrown
					// by the inner handler, is wrapped again with this message.
					throw new DataRequestException(this.GetType().Name, "Failure setting up parameters for query: " + sqql, ex);
				}
				finally
				{
					if (cmd != null) cmd.Dispose();
					if (iConn != null) iConn.release();
				}
			}
		}

		/// <summary>
		/// Adds a parameter named "@" plus dbName, with its type found by nickname. Its value is
		/// read from the info field name and converted the same way as the id in execute.
		/// </summary>
		protected void addParameter (System.Data.SqlClient.SqlCommand cmd, System.String name, System.String dbName, System.String paramTypeStr, INameAddressSupport info)
		{
			SqlDbType paramType = (SqlDbType) App.factories [ "System.Data.SqlDbType" ].createFromNickName(paramTypeStr);
			IDbDataParameter param = cmd.Parameters.Add("@" + dbName, paramType);
			object paramVal = info.get(name, "externalTrusted");
			paramVal = paramVal is IBizObj ? ((INameAddressSupport )paramVal).Xml : (paramVal is IBizObjList ? ((IBizObjList)paramVal).Xml : paramVal);		
			param.Value = (paramVal == null) ? System.DBNull.Value : paramVal;
		}

		/// <summary>
		/// The LEFT JOINs give one row per address of the contact. A contact with no address still
		/// gives one row, with null address and country columns. The address and country columns
		/// are aliased with the prefixes addresses and country, so those columns carry the child
		/// node names.
		/// </summary>
		protected System.String createSql(INameAddressSupport info, SqlCommand cmd)
		{
			System.Text.StringBuilder stbQuery = new System.Text.StringBuilder(512);
			IBizObj criteria = null;
			if (info.containsField("criteria")) criteria = info.get("criteria") as IBizObj;
			
			// <createSql>
			stbQuery.Append(@"
		SELECT
		c.id AS id
		,lastName
		,firstName
		,middleName
		,phone
		,mobile
		,email
		,isUser
		,c.typeId
		,companyId
		,addresses.id AS addressesId
		,street1 as addressesStreet1
		,street2 as addressesStreet2
		,street3 as addressesStreet3
		,city as addressesCity
		,stateProvince as addressesStateProvince
		,zipCode as addressesZipCode
		,contactId as addressesContactId
		,countries.code as countryregionCode
		,countries.englishName as countryEnglishName
		FROM Contacts c
		LEFT JOIN ADDRESSES ON ADDRESSES.CONTACTID = c.ID
		LEFT join countries on countries.code  = ADDRESSES.countryCode
		WHERE c.id=@id
	");
			// </createSql>
			
			return App.resMgr.resolve(stbQuery.ToString(), new NameAddressSupportDictionaryWrapper(info));
		}

		#region ContactFormatter
		/// <summary>
		/// Rebuilds the Contact tree from the flat joined rows. Child formatters are registered in
		/// ChildNodes and are called for every row in the order of that dictionary.
		/// </summary>
		public class ContactFormatter : AdoNetFormatter
		{
			protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
			protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
			protected IBizObjDefinition m_bizObjDefinition = null;
			
			public ContactFormatter()
			{
				m_bizObjType = "{0}";
				
								// Registers the address formatter under "addresses", which is also
								// the Contact field it fills.
								m_childNodes["addresses"] = new addressesFormatter(this) ;
							}
	
			/// <summary>
			/// Maps the reader's columns and creates the Contact on the first row only, so later
			/// rows add addresses to the same object. Example: with _maxRows set to 2, the loop
			/// stops after the second row. A value of -1 or 0 never stops it early.
			/// </summary>
			public object format(INameAddressSupport info, IDataReader reader)
			{
				int maxRows = -1;
				if (info.containsField("_maxRows")) maxRows = (int) info.get("_maxRows");
				
				bool schemaProcessed = false;
				
				int i = 0;
			  
				while (reader.Read())
				{
					if (!schemaProcessed)
					{ 
						mapFieldsFromDataReader(reader.GetSchemaTable());

						m_currentBizObj = createBizObj(info, reader);
						if (m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;
						
						schemaProcessed = true;
					}    

					if (!populateBizObj(reader, false, info)) break;
					
					if (++i == maxRows && maxRows > 0) break;
				}
								
				// When no rows are read, null is returned, not an empty Contact.
				return (i > 0) ? m_currentBizObj : null; 
			}

			#region IDataBizObjFormatter protected methods

			protected override bool RequiresParentName { get { return false; } }

			/// <summary>
			/// A row counts as new when it is the first row, when the parent key changed, or when
			/// the ID differs from the last one. Only then are the contact fields copied. Example:
			/// two rows for the same contact with addresses A1 and A2 fill the contact once, and
			/// each row still reaches the address formatter.
			/// </summary>
			public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
			{
				// When no reader columns were mapped there is nothing to fill, so the row is
				// skipped while reading continues.
				if (m_dataReaderFields.Count == 0) return true;

				IComparable nodeKey; 
				bool statusIsNew;

				nodeKey = makeNodeKey(reader);
				statusIsNew = (LastNodeKey == null || parentKeyChanged) || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);

				if (statusIsNew)
				{
					LastNodeKey = nodeKey;
					processFields(reader);
				}

				if (m_currentBizObj != null)
				{
					// statusIsNew is passed down as the children's parentKeyChanged flag, so a new
					// contact forces a new address and country.
					foreach (AdoNetFormatter formatter in ChildNodes.Values)
						formatter.populateBizObj(reader, statusIsNew, info);
				}

				if (statusIsNew && m_currentBizObj != null)
				{
					// The object is marked clean and not new, so values loaded from the database
					// do not look like pending changes.
					m_currentBizObj.clearDirtyFlags();
					m_currentBizObj.isNew = false;
				}

				return true;
				
			}

			/// <summary>
			/// Converts the ID column to the field's own type through the field factory. A DBNull
			/// from the join becomes a null key.
			/// </summary>
			protected System.IComparable makeNodeKey(IDataReader reader)
			{
				object retVal = reader.GetValue(getField("ID").ReaderIndex);

				retVal = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, retVal);
				
				return ((retVal is DBNull) ? null : (System.IComparable) retVal);
			}
			#endregion

			protected override string UpperName { get { return "CONTACT"; } }
			
			/// <summary>
			/// The Contact definition is looked up on first use and cached. format may also set it
			/// from the created object's type.
			/// </summary>
			protected override IBizObjDefinition BizObjType { get { if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition( "Contact"); return m_bizObjDefinition; } }

			
			protected void customProcessBizObj (IBizObj obj, IDataReader reader)
			{
				return; // Nothing to do.
			}

			protected IBizObj createBizObj (INameAddressSupport info, IDataReader reader)
			{    
				IBizObj retVal = null;
				
				retVal = App.bizObjMgr.create( "Contact");
				
				return retVal;
			}         
			
						/// <summary>
						/// Builds one Address object per distinct address id and appends each one
						/// to the current contact's addresses list.
						/// </summary>
						public class addressesFormatter : AdoNetFormatter
			{
				private ContactFormatter m_parent;
				private IBizObjList m_list;
				protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
				protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
				protected IBizObjDefinition m_bizObjDefinition = null;
				
				/// <summary>
				/// The parent is kept so each new address can reach the parent's current Contact.
				/// </summary>
				public addressesFormatter(ContactFormatter parent)
				{
					m_bizObjType = "{0}";
					
										m_childNodes["country"] = new countryFormatter(this) ;
									m_parent = parent;
				}

				/// <summary>
				/// Unlike the parent, this format creates no object itself and returns the list
				/// last taken from a contact, which is null if no address row was processed.
				/// </summary>
				public object format(INameAddressSupport info, IDataReader reader)
				{
					int maxRows = -1;
					if (info.containsField("_maxRows")) maxRows = (int) info.get("_maxRows");
					
					bool schemaProcessed = false;
					
					int i = 0;
				  
					while (reader.Read())
					{
						if (!schemaProcessed)
						{ 
							mapFieldsFromDataReader(reader.GetSchemaTable());
							
							schemaProcessed = true;
						}    

						if (!populateBizObj(reader, false, info)) break;
						
						if (++i == maxRows && maxRows > 0) break;
					}
					return m_list; 
				}

				#region IDataBizObjFormatter protected methods

				protected override bool RequiresParentName { get { return true; } }

				public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
				{
					if (m_dataReaderFields.Count == 0) return true;

					IComparable nodeKey; 
					bool statusIsNew;

					nodeKey = makeNodeKey(reader);
					statusIsNew = (LastNodeKey == null || parentKeyChanged) || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);

					if (statusIsNew)
					{
						// A null key means the LEFT JOIN found no address. In that case no Address
						// is created and the key is left unchanged.
						if (nodeKey != null)
						{
							LastNodeKey = nodeKey;
							// The list is fetched again for every new address, so it always
							// belongs to the contact being filled right now.
							m_list = (m_parent.CurrentBizObj).get("addresses") as IBizObjList;
							m_currentBizObj = createBizObj(info, reader);
							processFields(reader);
						}
					}

					if (m_currentBizObj != null)
					{
						foreach (AdoNetFormatter formatter in ChildNodes.Values)
							formatter.populateBizObj(reader, statusIsNew, info);
					}

					// The address is added to the list only when it is new, so the extra rows that
					// other columns bring for the same address do not add duplicates.
					if (statusIsNew && m_currentBizObj != null) m_list.Add(m_currentBizObj);
					if (statusIsNew && m_currentBizObj != null)
					{
						m_currentBizObj.clearDirtyFlags();
						m_currentBizObj.isNew = false;
					}

					return true;
					
				}

				protected System.IComparable makeNodeKey(IDataReader reader)
				{
					object retVal = reader.GetValue(getField("ID").ReaderIndex);

					retVal = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("ID").FieldType.FactoryType, retVal);
					
					return ((retVal is DBNull) ? null : (System.IComparable) retVal);
				}
				#endregion

				protected override string UpperName { get { return "ADDRESSES"; } }
				
				protected override IBizObjDefinition BizObjType { get { if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition( "Address"); return m_bizObjDefinition; } }

				
				protected void customProcessBizObj (IBizObj obj, IDataReader reader)
				{
					return; // Nothing to do.
				}

				protected IBizObj createBizObj (INameAddressSupport info, IDataReader reader)
				{    
					IBizObj retVal = null;
					
					retVal = App.bizObjMgr.create( "Address");
					
					return retVal;
				}         
				
								
								
								/// <summary>
								/// Fills the country of the current address from the country
								/// columns of the same row.
								/// </summary>
								public class countryFormatter : AdoNetFormatter
				{
					private addressesFormatter m_parent;
					protected override NodeInfoDictionary ChildNodes { get { return m_childNodes; } }
					protected NodeInfoDictionary m_childNodes = new NodeInfoDictionary();
					protected IBizObjDefinition m_bizObjDefinition = null;
					
					public countryFormatter(addressesFormatter parent)
					{
						m_bizObjType = "{0}";
						
												m_parent = parent;
					}

					/// <summary>
					/// Mirrors the contact formatter's format: it creates a Country on the first
					/// row and returns it, or null when there are no rows.
					/// </summary>
					public object format(INameAddressSupport info, IDataReader reader)
					{
						int maxRows = -1;
						if (info.containsField("_maxRows")) maxRows = (int) info.get("_maxRows");
						
						bool schemaProcessed = false;
						
						int i = 0;
					  
						while (reader.Read())
						{
							if (!schemaProcessed)
							{ 
								mapFieldsFromDataReader(reader.GetSchemaTable());

								m_currentBizObj = createBizObj(info, reader);
								if (m_bizObjDefinition == null) m_bizObjDefinition = m_currentBizObj.type;
								
								schemaProcessed = true;
							}    

							if (!populateBizObj(reader, false, info)) break;
							
							if (++i == maxRows && maxRows > 0) break;
						}
										
						return (i > 0) ? m_currentBizObj : null; 
					}

					#region IDataBizObjFormatter protected methods

					protected override bool RequiresParentName { get { return true; } }

					public override bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info)
					{
						if (m_dataReaderFields.Count == 0) return true;

						IComparable nodeKey; 
						bool statusIsNew;

						nodeKey = makeNodeKey(reader);
						statusIsNew = (LastNodeKey == null || parentKeyChanged) || (nodeKey != null && nodeKey.CompareTo(LastNodeKey) != 0);

						if (statusIsNew)
						{
							// The Country object already held in the parent address's country
							// field is reused and filled in place, not replaced.
							if (m_parent != null) m_currentBizObj = (m_parent.CurrentBizObj).get("country") as IBizObj;
							LastNodeKey = nodeKey;
							processFields(reader);
						}

						if (m_currentBizObj != null)
						{
							foreach (AdoNetFormatter formatter in ChildNodes.Values)
								formatter.populateBizObj(reader, statusIsNew, info);
						}

						if (statusIsNew && m_currentBizObj != null)
						{
							m_currentBizObj.clearDirtyFlags();
							m_currentBizObj.isNew = false;
						}

						return true;
						
					}

					/// <summary>
					/// The key is the region code column, not an ID.
					/// </summary>
					protected System.IComparable makeNodeKey(IDataReader reader)
					{
						object retVal = reader.GetValue(getField("REGIONCODE").ReaderIndex);

						retVal = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(getField("REGIONCODE").FieldType.FactoryType, retVal);
						
						return ((retVal is DBNull) ? null : (System.IComparable) retVal);
					}
					#endregion

					protected override string UpperName { get { return "COUNTRY"; } }
					
					/// <summary>
					/// Lazily looks up and caches the Country definition.
					/// </summary>
					protected override IBizObjDefinition BizObjType { get { if (m_bizObjDefinition == null) m_bizObjDefinition = App.bizObjMgr.getDefinition( "Country"); return m_bizObjDefinition; } }

					
					protected void customProcessBizObj (IBizObj obj, IDataReader reader)
					{
						return; // Nothing to do.
					}

					protected IBizObj createBizObj (INameAddressSupport info, IDataReader reader)
					{    
						IBizObj retVal = null;
						
						retVal = App.bizObjMgr.create( "Country");
						
						return retVal;
					}         
					
										
				} // class countryFormatter
			}  // class addressesFormatter
		} // class ContactFormatter
		#endregion
	} // class GetContactDataAccess
}
