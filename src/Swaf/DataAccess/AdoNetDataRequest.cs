namespace Swaf.DataAccess
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Runtime.Serialization.Formatters.Binary;
	using System.Text;
	using System.Xml;
	using System.Data;
	using Swaf.Container;
	using Swaf.BGuid;
	using Swaf.BizObj;
	using Swaf.Logging;

	/// <summary>
	/// 
	///     A DataAccessRequest that uses ADO.NET.  
	/// 
	/// </summary>
	/// <remarks>
	///		
	///		<ennsure>
	/// 
	///     This class obeys all existing constraints on its superclasses plus
	///     the constraints outlined below.
	///     
	/// 
	///  1) It requires that the given root element be of type "SqlStoredProc"
	///     or "SqlStatement" to dictate query type.
	///     
	///  2) It will check for any sub elements with a Param element type and
	///     add them to this query.
	///     
	///  3) It will check for any sub elements with a FieldMapping element
	///     and include them in this query.
	/// 
	///		</ennsure>
	/// </remarks>
	/// 
	public class AdoNetDataRequest : IDataRequest, INameAddressSupport, IEnumerable, ICatalogItem
	{
		public IApplication App{ get{ return Application.currentApp; } }
		/// <summary>
		/// 
		///     Type of response to return.
		///
		/// </summary>
		/// <remarks>
		/// 
		///     This is used to determine the <see cref="IDataResponse"/>
		///     instance to generate when a Request is executed
		/// 
		/// </remarks>
		protected Type m_dataResponseType = typeof(AdoNetDataResponse);

		/// <summary>
		/// 
		///     List of Params this statement accepts
		///
		/// </summary>
        protected IList m_sqlParams;
		
		
		/// <summary>
		/// 
		///     Field Mappings that must be performed
		///
		/// </summary>
        protected IDictionary m_fieldMappings;
		
		
		/// <summary>
		/// 
		///     ID of connection retrieved from Db Catalog.
		///
		/// </summary>
        protected string m_connectId;
		
		
		/// <summary>
		/// 
		///     Indicates if we are using a stored proc or not
		///
		/// </summary>
        protected bool m_isStoredProc;
		
		
		/// <summary>
		/// 
		///     Either the name of the stored procedure or the query.
		///
		/// </summary>
        protected string m_sqlInfo;
		
		
		/// <summary>
		/// 
		///     Flags this query as being one that returns a result.
		///
		/// </summary>
        protected bool m_hasResults;
		
		
		/// <summary>
		/// 
		///     The helper to be used.
		///
		/// </summary>
        protected IAdoNetHelper m_helper;

		/// <summary>
		/// 
		///     The default format info of the response we will build for this DAR.
		///
		/// </summary>
        protected string m_defaultFormatterInfo;
		
		
		/// <summary>
		/// 
		///     The name that this object has in the catalog.
		///
		/// </summary>
        protected string m_catalogName = null;

        /// <summary>
        /// Will be null if this DAR was declared inline
        /// </summary>
        protected string m_catalogEntryName = null;
		
		/// <summary>
		/// 
		///     Milliseconds of time for a sql request to take in order to 
		///     have it logged as being abnormally long
		/// 
		/// </summary>
		protected int m_longRunningQueryThreshold = 3000;

		/// <summary>
		/// the time forthe command to run before having a timeout.
		/// </summary>
		protected int m_commandTimeout = 60;

		// cache specific:
		protected string	m_expiration = null;
		protected string	m_key = null;
		protected string	m_searchPath = null;
			
		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>
		/// 
		///     Builds an instance that can execute a pre-defined stored
		///     procedure or sql statement.
		/// 
		///     This constructor builds the sql based on the parameters
		///     passed in.  There are also methods on this class that
		///     allow the caller to assume control of building the sql
		///     being run by this data request.
		/// 
		/// </remarks>
		/// <param name="req">
		/// This is an Xml node to describe how to build this query.
		/// The Connection information will be obtained from the App's
		/// ConnectionCatalog 
		/// </param>
		/// 
		public AdoNetDataRequest( XmlElement req, string catalogName )
		{
			m_catalogEntryName = catalogName;
			m_sqlParams = new ArrayList();
			m_connectId = req.GetAttribute("connection");
			m_defaultFormatterInfo = req.GetAttribute("defaultFormatter");
			// The helper is chosen by the "type" attribute after resource resolution, so the
			// attribute may hold a $name$ resolved per application.
			m_helper = ( IAdoNetHelper )Application.currentApp.factories["AdoNetHelpers"].createFromNickName( Application.currentApp.resMgr.resolve( req.GetAttribute( "type" ) ) );
			// The threshold must be stored in app data as a boxed int; any other type makes the
			// cast throw here.
			m_longRunningQueryThreshold = ( int )((INameAddressSupport)Application.currentApp.appData).get( "LongRunningQueryThreshold-Log" );

			try
			{
				// GetAttribute returns an empty string for a missing attribute, so an absent
				// commandTimeout keeps the 60 second default.
				string commandTimeStr = req.GetAttribute( "commandTimeout" );
				m_commandTimeout = ( commandTimeStr == null || commandTimeStr.Equals("") )
					? m_commandTimeout 
					: int.Parse( commandTimeStr );
			}
			catch( Exception ex )
			{
				// Wraps only parse failures such as "abc" or overflow; a negative number parses
				// without error and is not rejected here.
				throw new DataRequestException("Invalid property value for commandTimeout.  Only positive integers are acceptable for this property.", ex );
			}
			foreach (XmlNode node in req.ChildNodes)
			{
				if ( !(node is XmlElement) )
				{
					continue;
				}

				XmlElement element = (XmlElement)node;

				String nodeName = element.Name;

                if (nodeName.CompareTo("Param") == 0)
				{
					// Found param node
					string name = element.GetAttribute("name");
				
					// A Param without dbName binds to the database under its logical name.
					string dbName = element.GetAttribute("dbName");
					if (dbName == "")
					{
                        dbName = name;
					}

					string direction = element.GetAttribute("direction");
					// An empty direction becomes "Input"; Param then falls through to Enum.Parse,
					// which accepts it case-insensitively.
					if(direction.Length == 0)
						direction = "Input";
					string paramType = element.GetAttribute("type");
					
					string sscale = element.GetAttribute( "scale" );
					bool optional = false;
					// A malformed optional attribute is swallowed and the param stays required.
					try
					{
						string optionalattr = element.GetAttribute("optional");
						if ( optionalattr != null && optionalattr.Length != 0 )
							optional = bool.Parse( optionalattr );
					}
					catch ( Exception )
					{}
					int scale = 0;
					if ( sscale != null && sscale.Length != 0 )
					{
						try
						{
							scale = int.Parse( sscale );
						}
						catch( Exception ex )
						{
							throw new DataRequestException( string.Format("Invalid scale option specified for param '{0}': '{1}'",
								name, sscale ), ex );
						}

					}

					// Params are kept in document order, which is the order they are added to the
					// command.
					m_sqlParams.Add( new Param( name, dbName, direction, paramType,scale, optional) );
				}
				else if (nodeName.CompareTo("FieldMapping") == 0)
				{
					// Found Field Mapping node
					if(m_fieldMappings == null)
						m_fieldMappings = new Hashtable();
					// Both names are checked before anything is stored, so a bad mapping leaves no
					// partial entry.
					if(element.GetAttribute("dbName") == "")
						throw new DataRequestException("You must specify a dbName attribute for every field mapping and one does not for this dar");
					if(element.GetAttribute("name") == "")
						throw new DataRequestException("You must specify a name attribute for every field mapping and one does not for this dar");
					// Case ignored
					m_fieldMappings[element.GetAttribute("dbName").ToUpper()] = element.GetAttribute("name").ToUpper().Replace(".", ""); // Remove any "." to make it easier later
				}
				else if (nodeName.CompareTo("SqlStoredProc") == 0)
				{
					// If both SqlStoredProc and SqlStatement appear, the last one in the document
					// wins.
					m_isStoredProc = true;
					m_sqlInfo = element.GetAttribute("name");
					m_hasResults = false;

					if (String.Compare(element.GetAttribute("hasResults"),
						"true", true) == 0)
					{
						m_hasResults = true;
					}
				}
				else if (nodeName.CompareTo("SqlStatement") == 0)
				{
					m_isStoredProc = false;
					// Statement text is trimmed; it is still resolved against the call's values at
					// execute time.
					m_sqlInfo = element.InnerText.Trim();
					m_hasResults = false;

					if (String.Compare(element.GetAttribute("hasResults"),
						"true", true) == 0)
					{
						m_hasResults = true;
					}
				}
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Sets the type of object the caller expects in response to this data request being executed.
		/// </summary>
		/// <remarks>
		/// 
		///     This is used to determine the response class to be returned when
		///     this instance of an object is executed.  By default, 
		///     the AdoNetDataResponse class is used as the underlying data response type to be
		///     returned.  This class can be easily changed to a user defined type
		///     to accommodate different data return formats.  The minimum requirement
		///     of the Response object is that it implement the IDataResponse Interface
		/// 
		/// </remarks>
		/// <param name="respType">Response Type</param>
		public void setDataResponseType( Type respType )
		{
			// Null restores the default response type rather than leaving the field unset.
			if ( respType == null )
				m_dataResponseType = typeof(AdoNetDataResponse);
			else
				m_dataResponseType = respType;
		}

		/// <summary>
		///     Execute the data request.
		/// </summary>
		public virtual IDataResponse execute(INameAddressSupport info)
		{
			IDataResponse response = null;

			IConnectionItem db = null;
			IDataReader reader = null;
			IApplication app = Application.currentApp;
			// TickCount is in milliseconds and compares directly with the long-running threshold.
			long executeBeginTime = System.Environment.TickCount;
			DateTime dtStart = DateTime.Now;

			int retryCount = 0, retryLogic = 0;
			bool bDone = false;
			try
			{
				// Get the database tp use to run this request
				string dbSection;
				dbSection = Application.currentApp.resMgr.resolve( "$DbConnectionCatalog$" );
				// resolve returns its input unchanged when no value is defined, so an unchanged
				// token means use the "DB" section.
				if( dbSection.Equals( "$DbConnectionCatalog$" ) )
				{
					dbSection = "DB";
				}

				string def = Application.currentApp.resMgr.resolve( m_connectId );
				// A connection id without a dot is qualified with the section, e.g. "Main" becomes
				// "DB.Main".
				if( def.IndexOf( ".", 0 ) == -1 )
					def = dbSection + "." + def;

				// Each pass fetches a fresh connection item, so a retry after db.close() gets a
				// new connection.
				while( !bDone )
				{
					// When the call carries a "_transaction" value, that is passed instead of the
					// info so the lookup can return the transaction's connection.
					db = (IConnectionItem)((INameAddressSupport)app.appData).get(def, info.containsField("_transaction") ? info.get("_transaction") : info);
					if (db == null)
					{
						throw new DataRequestException(string.Format("Unable to retrieve IConnectionItem {0}.",def),null );
					}

					// The retry limit comes from the connection item and is re-read on each pass.
					retryCount = db.retryCount;
					IDbCommand cmd = db.Connection.CreateCommand();
					cmd.CommandTimeout = this.m_commandTimeout;
					if (m_isStoredProc)
					{
						cmd.CommandType = CommandType.StoredProcedure;
					}
					cmd.Transaction = (IDbTransaction)(db.ConnectionTrans);

					IDictionary dInfo = info as IDictionary;
					if(dInfo == null)
						dInfo = new NameAddressSupportDictionaryWrapper(info);
					// The SQL text or proc name is resolved against the call's values, so the
					// statement may differ per call.
					cmd.CommandText = Application.currentApp.resMgr.resolve( m_sqlInfo, dInfo );

					// Add the expected params
					foreach (object paramAsObj in m_sqlParams )
					{
						Param param = (Param)paramAsObj;
						// Out params don't need to have a value passed in
						if ( param.direction == ParameterDirection.Output )
						{
							m_helper.addCommandParam( app, cmd, param.dbName, param.type,param.scale, param.direction );
						}
						else
						{
							object objVal = null;
							try
							{
								// "externalTrusted" is passed as the extra argument to every input
								// parameter lookup.
								objVal = checkParamType(info.get(param.name, "externalTrusted"), param);
							}
							catch(Exception ex)
							{
								db.release();
								cmd.Dispose();
								throw new DataRequestException( m_catalogEntryName, string.Format( "Bad Param element with name '{0}' specified in DAR", param.name  ), ex );
							}

							// A null or DBNull value is still accepted when the field is present
							// in info, so callers can pass null explicitly.
							if( ( objVal == null || objVal == DBNull.Value ) && !param.optional && !info.containsField( param.name ) )
							{
								db.release();
								cmd.Dispose();
								throw new DataRequestException( m_catalogEntryName, string.Format( "Param element named '{0}' specified in DAR, but was not passed as a value to execute.  Make sure you INameAddressSupport is populated with all the needed values such as this one", param.name  ), null );
							}
							// Optional params with no value are left off the command, so the
							// database default applies; required null values are still bound.
							if( !param.optional || (objVal != null && objVal != DBNull.Value ))
								m_helper.addCommandParam( app, cmd, param.dbName, param.type, param.scale,param.direction, objVal );
						}
					}

					// Incremented inside the loop but decremented once in the outer finally, so
					// every retry adds to the gauge without a matching decrement.
					Cmn.PerfMon.incrementCounter("ConcurrentDataRequests");
					if (m_hasResults )
					{

						try
						{
							reader = cmd.ExecuteReader();
						}
						catch( Exception ex )
						{
							// Retry is chosen by matching the exception message text, so only
							// errors whose message starts with that phrase are retried.
							if( ex.Message.StartsWith( "General network error" ) )
							{
								// Assume the network is down.  Close the connection and try again
								// until we make it through cleanly or exceed the number of attempts.
								db.close();
								++retryLogic;
								app.Trace.write(TraceLevels.Low, "Error executing request {0}. Error was {1}", new object[]{m_catalogEntryName, ex.ToString() } );
								// With retryCount 2 the command is tried up to three times before
								// failing.
								if(retryLogic> retryCount)
								{
									throw new DataRequestException( m_catalogEntryName, "General network error executing data command", ex );
								}
								else
								{
									continue;
								}
							}
							else
							{
								db.release();
								cmd.Dispose();
								throw new DataRequestException( m_catalogEntryName, "Error executing data command", ex );
							}
						}
						// On the reader path the connection and command are not released here;
						// they pass to the response, which owns them from now on.
						response = Cmn.createType(m_dataResponseType,
							new Type[] { typeof(AdoNetDataRequestInfo), typeof( string ) },
							new object[] { new AdoNetDataRequestInfo(db, cmd, reader, info, m_sqlParams,
								m_fieldMappings,
								m_helper ), m_defaultFormatterInfo }, true)
							as AdoNetDataResponse;
					}
					else
					{
						try
						{
							try
							{
								// Out parameter values are readable only after the command has
								// run, so they are copied back after ExecuteNonQuery.
								cmd.ExecuteNonQuery();
							}
							catch( Exception ex )
							{
								if( ex.Message.StartsWith( "General network error" ) )
								{
									// Assume the network is down.  Close the connection and try again
									// until we make it through cleanly or exceed the number of attempts.
									db.close();
									++retryLogic;
									app.Trace.write(TraceLevels.Low,"Error executing request {0}. Error was {1}", new object[]{ m_catalogEntryName, ex.ToString() } );
									if(retryLogic> retryCount)
									{
										throw new DataRequestException( m_catalogEntryName, "General network error executing data command", ex );
									}
									else
									{
										continue;
									}
								}
								else
								{
									throw new DataRequestException( m_catalogEntryName, "Error executing data command", ex );
								}
							}

							// Initialize any OUT params that are requested
							foreach (object paramAsObj in m_sqlParams )
							{
								Param param = (Param)paramAsObj;
								if ( param.direction == ParameterDirection.Output || param.direction == ParameterDirection.InputOutput )
								{
									try
									{
										// Out values are written back into the caller's info under
										// the logical name, not the db name.
										info.put( param.name, m_helper.getParamValue( cmd.Parameters, param.dbName ) );
									}
									catch(
										Exception ex )
									{
										// A failure to read one out param is only traced, so the
										// call still succeeds without that value.
										app.Trace.write(BaseException.ExceptionTraceLevel, "Unable to Add Out Param {0}.  Exception was {1}.", new object[]{ param.name, ex.ToString() } );
									}
								}
							}
						}
						finally
						{
							// Non-query requests always return null, and their connection is
							// released here even when a retry follows.
							response = null;
							db.release();
							cmd.Dispose();
						}
					}
					// Reached only after a successful run; continue skips it so the loop tries
					// again.
					bDone = true;
				}
			}
			catch( DataRequestException )
			{
				Cmn.PerfMon.incrementCounter("DataAccessExceptions");
				// Already wrapped exceptions are rethrown as-is so their message is not wrapped
				// twice.
				throw;
			}
			catch( InvalidConnectionClassException ex )
			{
				Cmn.PerfMon.incrementCounter("DataAccessExceptions");
				throw new DataRequestException( m_catalogEntryName, ex );
			}
			catch( Exception ex )
			{
				Cmn.PerfMon.incrementCounter("DataAccessExceptions");
				// Unexpected errors carry the parameter values for diagnosis.
				throw new DataRequestException( m_catalogEntryName, buildParamInfo( info ), ex );
			}
			finally
			{
				Cmn.PerfMon.decrementCounter("ConcurrentDataRequests");
			}
			// Timing covers every retry attempt, so the logged duration includes time spent on
			// failed tries.
			long queryDuration = System.Environment.TickCount - executeBeginTime;
			if( queryDuration > m_longRunningQueryThreshold )
			{
				app.Log.println( "Data Access Request {0} on thread {1} took {2} milliseconds to execute.",new object[]{ m_catalogEntryName,
																														 AppDomain.GetCurrentThreadId(), 
																														 queryDuration } );
			}

			Cmn.PerfMon.incrementCounter("DataAccessRequestCompleted");
			Cmn.PerfMon.incrementCounter("AverageDataAccessCallLength", DateTime.Now.Ticks - dtStart.Ticks);
			return response;
		} // End Execute

		/// <summary>
		///     Checks the data type against the requested storage type.
		/// </summary>
		/// <remarks>
		///     Certain ADO drivers require that the data types we pass are
		///     in a certain format.  This method checks the data type and
		///     makes any conversions needed.  
		/// 
		///     Currently converts Guids to string types when the request is
		///     for a string data type.
		/// 
		///     To change how incoming params with specific types are
		///     handled, simply change the switch statement to add the
		///     conversion need or changed how it is done.  
		/// </remarks>
		/// <param name="val"></param>
		/// <param name="p"></param>
		/// <returns></returns>
		protected virtual object checkParamType(object val, Param p)
		{
			// Depending on the parameter specified, data be of a different type.
			// This builds a SqlDataRequest with any junk on it, it will build the type
			// to be what was specified because we KNOW what type is the right one.
			// As we run into more types, add them below.
			if (val is Swaf.BGuid.Guid)
				return ((p.type.EndsWith("Char"))? val.ToString() : ((Swaf.BGuid.Guid)val).ToType(typeof(System.Guid), null));
			// Text parameters take business objects as their XML, as the generated requests do.
			else if ((val is IBizObj || val is IBizObjList) && (p.type == "Text" || p.type == "String"))
				return val is IBizObj ? ((IBizObj)val).Xml : ((IBizObjList)val).Xml;
			else if (val is IBizObj || val is IBizObjList)
			{
				Binary b = null;
				try
				{
					BinaryFormatter formatter = new BinaryFormatter();
					b = new Binary();
					formatter.Serialize(b.DataStream, val);
					// The stream is rewound after serialization before its bytes are read.
					b.DataStream.Seek(0, SeekOrigin.Begin);
					byte [] buf = b.Bytes;
					Console.WriteLine("Ado.NET binary param size is {0}", buf.Length);
					val = buf;
				}
				finally
				{
					// b can be null if the Binary constructor throws, and then Dispose here would
					// throw a NullReferenceException.
					b.Dispose();
				}
			}
			return val;
		}
		
		protected virtual string buildParamInfo( INameAddressSupport info )
		{
			StringBuilder fullParamInfo = new StringBuilder( 100 );
			fullParamInfo.Append("Params: ");
			// Marks where the list starts so the trailing ", " is trimmed only when at least one
			// param was written.
			int idxBegin = fullParamInfo.Length;
			foreach (object paramAsObj in m_sqlParams)
			{
				Param param = (Param)paramAsObj;
				if ( param.direction == ParameterDirection.Output )
				{
					fullParamInfo.AppendFormat("[out]{0}:{1}", param.name,param.type );
				}
				else
				{
					object objVal = null;
					try
					{
						objVal = info.get(param.name);
					}
					catch( Exception )
					{
						// A failing lookup is shown as a marker so building the error text never
						// throws.
						objVal = "<<ErrorValue>>";
					}
					string direction = "[in]";
					if ( param.direction == ParameterDirection.InputOutput )
					{
						direction = "[inout]";
					}
					fullParamInfo.AppendFormat( "{0} {1}:{2} passed as '{3}'",direction,param.name,param.type, objVal );	
				}

				fullParamInfo.AppendFormat( ", " );
			}
			if( fullParamInfo.Length > idxBegin )
				return fullParamInfo.ToString( 0, fullParamInfo.Length - 2 );
			else
				return fullParamInfo.ToString();
		}
		#endregion

		#region IDataRequest Members
		IDataResponse IDataRequest.execute(IDictionary info )
		{
			return null;
		}

		public bool containsField( string nameAddress )
		{
			return false;
		}

		public bool isGetOnly
		{
			get{ return true; }
		}	

		public XmlSerializationSupport SerializationSupport
		{
			get{ return XmlSerializationSupport.None; }
		}

		public void put( string nameAddress, object val, object extraInfo )
		{
			get( nameAddress, val );
		}

		public void put( string nameAddress, object val )
		{
			get( nameAddress, val );
		}

		public string getXml( string options )
		{
			return null;
		}
		public object get(string nameAddress, object oneArg)
		{
			// A null argument returns the request itself instead of running it.
			if(oneArg == null)
				return this;
			IDataResponse response = null;
			if(oneArg is INameAddressSupport)
				response = execute( (INameAddressSupport)oneArg );
			else if( oneArg is IDictionary )
				response = execute( new FlexiMap( (IDictionary)oneArg, true ) );
			return response == null ? null : response.formatResults();				
		}
		public object get(string nameAddress)
		{

			// The cast to object[] selects the params overload; a plain null would pick the
			// single-object overload.
			return get(nameAddress, (object[])null); //NOTE:  If this hit the absctract method, there would be a recursive loop
		}
		public virtual object get( string nameAddress, params object[] infoArgs )
		{
			// With no arguments the request object itself is returned, so a catalog lookup hands
			// back the DAR unexecuted.
			if(infoArgs == null || infoArgs.Length == 0)
				return this;
			else
				return get( nameAddress , infoArgs[ 0 ] );
		}

		public string Xml
		{
			get{ return null; }
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			return null;
		}

		#endregion

		#region ICatalogItem Members

		public string catalogName
		{
			get
			{
				return m_catalogName;
			}
			set
			{
				m_catalogName = value;

			}
		}

		#endregion

		#region INameAddressSupport in memory caching Support
		public string expiration
		{
			get
			{
				return m_expiration;
			}
			set
			{
				m_expiration = value;
			}
		}

		public string key
		{
			get
			{
				return m_key;
			}
			set
			{
				m_key = value;
			}
		}

		public string searchPath
		{
			get
			{
				return m_searchPath;
			}
			set
			{
				m_searchPath = value;
			}
		}

		public bool isCacheable
		{
			get
			{
				return true;
			}
		}
		#endregion
	}


	public class Param
	{
		public string name;
		public string dbName;
		public string type;
		public int scale;
		public bool optional;
		public ParameterDirection direction;
		public Param( string name, string dbName, string dir, string type, int scale, bool optional )
		{
			this.name = name;
			this.dbName = dbName;
			this.type = type;
			this.scale = scale;
			this.optional = optional;
			// Short forms "in", "out" and "inout" are matched case-insensitively; other values
			// must name a ParameterDirection member or Enum.Parse throws.
			if(string.Compare( dir, "out", true ) == 0)
				direction = ParameterDirection.Output;
			else if(string.Compare( dir, "in", true ) == 0)
				direction = ParameterDirection.Input;
			else if(string.Compare( dir, "inout", true ) == 0)
				direction = ParameterDirection.InputOutput;
			else
				direction = (ParameterDirection)Enum.Parse( typeof( ParameterDirection ), dir, true );


		}
	}

	/// <summary>
	/// 
	///     Exposes raw data access to data reader and connection object
	/// 
	/// </summary>
	public class AdoNetDataRequestInfo
	{
		protected IConnectionItem m_db;
		protected IDataReader m_reader;
		protected INameAddressSupport m_passedInfo;
		protected IDbCommand m_cmd;
		protected IList m_sqlParams;
		protected IAdoNetHelper m_helper;
		protected IDictionary m_fieldMappings;

		public AdoNetDataRequestInfo( IConnectionItem db, IDbCommand cmd, IDataReader reader, INameAddressSupport passedInfo, 
			IList sqlParams,
			IDictionary fieldMappings, IAdoNetHelper helper )
		{
			m_db = db;
			m_cmd = cmd;
			m_reader = reader;
			m_passedInfo = passedInfo;
			m_sqlParams = sqlParams;
			m_fieldMappings = fieldMappings;
			m_helper = helper;
		}

		public IConnectionItem DbConnection
		{
			get
			{
				return m_db;
			}
		}

		public IDataReader DataReader
		{
			get
			{
				return m_reader;
			}
		}

		public IDbCommand DbCommand
		{
			get
			{
				return m_cmd;
			}
		}

		public IList SqlParams
		{
			get
			{
				return m_sqlParams;
			}
		}

		public IDictionary FieldMappings
		{
			get
			{
				// A shared empty table is returned when no mappings were declared, so callers need
				// not check for null.
				return m_fieldMappings == null ? s_emptyFieldMapping : m_fieldMappings;
			}
		}

		public IAdoNetHelper ADONetHelper
		{
			get
			{
				return m_helper;
			}
		}

		public object getPassedItem(string key )
		{
			return m_passedInfo.get(key);
		}

		public void putPassedItem( string key, object val )
		{
			m_passedInfo.put( key, val );
		}

		public INameAddressSupport  PassedInfo
		{
			get
			{
				return m_passedInfo;
			}
		}

		protected static IDictionary s_emptyFieldMapping = new Hashtable();
	}
}
