/*
 * Builds a data request from an XML definition and runs it against a database connection. The
 * constructor reads the connection id, timeout, parameter list, field mappings and the SQL text or
 * stored procedure name. execute resolves the connection, builds the command and binds parameters
 * from the caller's name-address data. It then either hands an open reader to a response object or
 * runs a non-query and copies output parameters back. The get and put members route name-address
 * calls into execute, and Param turns one Param element into name, database name, type, scale,
 * optional flag and direction.
 */
using System;
using System.IO;
using System.Xml;
using System.Data;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

using Alronex.BizObj;
using Alronex.Container;
using Alronex.Caching;
using System.Text;

namespace Alronex.DataAccess
{
	/// <summary>
	/// Summary description for AdoNetDataRequest.
	/// </summary>
	public class AdoNetDataRequest : IDataRequest, INameAddressSupport, IEnumerable, ICatalogItem
	{		
		/*protected members*/		
		protected IList m_sqlParams;
		/// <summary>
		/// Maps upper-cased database column names to upper-cased field names with dots removed;
		/// stays null when the definition has no FieldMapping elements.
		/// </summary>
		protected IDictionary m_fieldMappings;
		protected string m_connectId;
		protected bool m_isStoredProc;
		/// <summary>
		/// Either a stored procedure name or SQL text, taken from whichever SqlStoredProc or
		/// SqlStatement element comes last; it is resolved against the passed values at execute
		/// time.
		/// </summary>
		protected string m_sqlInfo;
		protected bool m_hasResults;
		protected IAdoNetHelper m_helper;
		/// <summary>
		/// Type built for the reader path through its constructor taking AdoNetDataRequestInfo and
		/// string, as called in execute.
		/// </summary>
		protected Type m_dataResponseType = typeof(AdoNetDataResponse);
		protected string m_defaultFormatterInfo;
		/// <summary>
		/// Milliseconds; execute logs calls that take longer. The constructor replaces this default
		/// with the application's LongRunningQueryThreshold-Log value.
		/// </summary>
		protected int m_longRunningQueryThreshold = 3000;
		/// <summary>
		/// Seconds, applied to IDbCommand.CommandTimeout; stays 60 when the definition gives no
		/// commandTimeout.
		/// </summary>
		protected int m_commandTimeout = 60;

		/*this should be internal but test cases currently need to access*/
		public IApplication App { get { return Application.currentApp; } }
	
		public AdoNetDataRequest(XmlElement req, string catalogName)
		{
			/*
			This code gets called many times,  and might be called MANY times
			So be careful and log only at high levels.

			*/
			
			m_catalogEntryName = catalogName;
				
			m_sqlParams = new ArrayList();
			m_connectId = req.GetAttribute("connection");

			m_defaultFormatterInfo = req.GetAttribute("defaultFormatter");

			// The helper is created by resolving the type attribute and asking the AdoNetHelpers
			// factory for it; execute uses it to add parameters and read output values.
			m_helper = (IAdoNetHelper) Application.currentApp.factories["AdoNetHelpers"].createFromNickName(App.resMgr.resolve(req.GetAttribute("type")), new object[0]);

			m_longRunningQueryThreshold = (int) ((INameAddressSupport)Application.currentApp.appData).@get("LongRunningQueryThreshold-Log");

			/*************************************************************
			 * Retrieve the connection command timeout attribute.
			 *************************************************************/
			try 
			{
				string reqAttr = req.GetAttribute("commandTimeout");
				// GetAttribute returns an empty string for a missing attribute, so missing and
				// empty both keep the default; text such as "abc" makes Parse throw and is
				// reported as a DataRequestException.
				m_commandTimeout = (reqAttr == null || reqAttr.Equals("")) ? m_commandTimeout : Int32.Parse(reqAttr);
			}
			catch (Exception e)
			{
				throw new DataRequestException
					("Invalid property value for commandTimeout.  Only positive integers are acceptable for this property.", e);
			}
			
			// Child elements are handled by name; text nodes, comments and unknown element names
			// are ignored.
			foreach (XmlNode node in req.ChildNodes)
			{
				if (node is XmlElement)
				{
					XmlElement elem = (XmlElement)node;
					string nodeName = elem.Name;
					if (nodeName.CompareTo("Param") == 0)
					{
						string name = elem.GetAttribute("name");
						string dbName = elem.GetAttribute("dbName");
						// A Param without dbName binds under its own name, e.g. name "custId" with
						// no dbName uses "custId".
						if (dbName == "")
						{
							dbName = name;
						}
						string dir = elem.GetAttribute("direction");
						if (dir.Length == 0)
						{
							// "Input" is not one of Param's short forms, so it reaches Enum.Parse,
							// which accepts it case-insensitively.
							dir = "Input";
						}
						string type = elem.GetAttribute("type");
						string scaleStr = elem.GetAttribute("scale");
						bool optional = false;
						try
						{
							// An optional value that is not a valid boolean is swallowed below,
							// leaving the parameter required.
							string opStr = elem.GetAttribute("optional");
							if (opStr != null && opStr.Length != 0)
							{
								optional = Boolean.Parse(opStr);
							}
						}
						catch(Exception){}


						int scale = 0;
						if (scaleStr != null && scaleStr.Length != 0)
						{
							try
							{
								// A scale that is not an integer stops construction, naming the
								// parameter and the bad text.
								scale = Int32.Parse(scaleStr);
							}
							catch(Exception e)
							{
								string msg = string.Format("Invalid scale option specified for param '{0}': '{1}'", name, scaleStr);
								throw new DataRequestException(msg, e);
							}
						}

						m_sqlParams.Add(new Param(name, dbName, dir, type, scale, optional));
					}
					else if (nodeName.CompareTo("FieldMapping") == 0)
					{
						if (m_fieldMappings == null)
						{
							m_fieldMappings = new Hashtable();
						}

						if ( elem.GetAttribute("dbName") == "" )
						{
							throw new DataRequestException("You must specify a dbName attribute for every field mapping and one does not for this dar");							
						}
						
						if ( elem.GetAttribute("name") == "" )
						{
							throw new DataRequestException("You must specify a name attribute for every field mapping and one does not for this dar");							
						}

						// Example: dbName "cust_id" with name "Customer.Id" is stored as key
						// "CUST_ID" and value "CUSTOMERID"; a second mapping for the same dbName
						// replaces the first.
						m_fieldMappings[elem.GetAttribute("dbName").ToUpper()] =  
							elem.GetAttribute("name").ToUpper().Replace(".", "");
					}
					else if (nodeName.CompareTo("SqlStoredProc") == 0)
					{
						m_isStoredProc = true;
						m_sqlInfo = elem.GetAttribute("name");
						m_hasResults = false;
						// hasResults is compared case-insensitively, so "True" also selects the
						// reader path; any other value, or none, means a non-query.
						if (String.Compare(elem.GetAttribute("hasResults"), "true", true) == 0)
						{
							m_hasResults = true;
						}
					}
					else if (nodeName.CompareTo("SqlStatement") == 0)
					{
						m_isStoredProc = false;
						// The statement is trimmed and later resolved against the passed values,
						// so it may contain resolver tokens.
						m_sqlInfo = elem.InnerText.Trim();
						m_hasResults = false;
						if (String.Compare(elem.GetAttribute("hasResults"), "true", true) == 0)
						{
							m_hasResults = true;
						}
					}
				}
			}
		}
		
		public void setDataResponseType(Type respType)
		{
			// Null restores the default AdoNetDataResponse type.
			if (respType == null)
			{
				m_dataResponseType = typeof(AdoNetDataResponse);
			}
			else
			{
				m_dataResponseType = respType;
			}
		}

		
		/// <summary>
		/// Returns a response holding an open reader when hasResults is set, or null for
		/// non-queries. Only exceptions whose message starts with "General network error" make the
		/// loop run again; each pass looks up the connection again and rebuilds the command.
		/// </summary>
		public virtual IDataResponse execute(INameAddressSupport info)
		{
			IDataResponse ret = null;
			IConnectionItem dbItem = null;
			IDataReader reader = null;
			IApplication app = Application.currentApp;

			long start = System.Environment.TickCount;
			
			DateTime callStart = DateTime.Now;

			/* this execute runs on many threads in a typical server*/
			try
			{
				int retryCount = 0;
				int failureCount = 0;
				bool success = false;
			
				while (!success)
				{
					string defaultConnectionCatalog = Application.currentApp.resMgr.resolve("$DbConnectionCatalog$");
					// The code treats the token coming back unchanged as no configured value and
					// falls back to the catalog "DB".
					if ( defaultConnectionCatalog.Equals("$DbConnectionCatalog$") )
					{
						/* try the normal default */
						defaultConnectionCatalog = "DB";
					}
					/*Retrieve the connection*/
					string connItem = Application.currentApp.resMgr.resolve(m_connectId);
					// An id without a dot goes into the default catalog, e.g. "Main" becomes
					// "DB.Main"; "Other.Main" is used as is. For the lookup below, a _transaction
					// entry in the caller's data is passed instead of the whole data.
					if (connItem.IndexOf(".", 0) == -1)
						connItem = defaultConnectionCatalog + "." + connItem;
					
					/*get in request needs the "transaction backpointer.  Otherwise use the info as passed in*/
					dbItem = (IConnectionItem)((INameAddressSupport)app.appData).@get(connItem, info.containsField("_transaction") ? info.@get("_transaction") : info);
	
					if (dbItem == null)
					{
						
						throw new DataRequestException(string.Format("Unable to retrieve IConnectionItem {0}.", connItem), null);
					}
					
					// The connection item sets how many network-error retries are allowed; it is
					// read again on each pass.
					retryCount = dbItem.retryCount;

					/*create and initialize the command*/
					IDbCommand cmd = dbItem.Connection.CreateCommand();
					cmd.CommandTimeout = m_commandTimeout;
					if (m_isStoredProc)
					{
						cmd.CommandType = CommandType.StoredProcedure;
					}
					// The command uses the connection item's current transaction, which may be
					// null.
					cmd.Transaction = dbItem.ConnectionTrans;
					
					/* create dictionary for the command text generation in case it has a sproc.*/
					IDictionary passedInfo = info as IDictionary;
					// Non-dictionary data is wrapped so the resolver can fill tokens in the SQL
					// text from the passed values.
					if(passedInfo == null)
						passedInfo = new NameAddressSupportDictionaryWrapper(info);
					cmd.CommandText = Application.currentApp.resMgr.resolve(m_sqlInfo, passedInfo);
					
					object val;
					/*for each sqlparam in this request*/
					foreach (Param param in m_sqlParams)
					{
						// Output parameters are only declared; no value is read from the caller's
						// data.
						if (param.direction == ParameterDirection.Output)
						{
							m_helper.addCommandParam(app, cmd, param.dbName, param.type, param.scale, param.direction);
						}
						else
						{
							try
							{
								// On a lookup failure the connection is released and the command
								// disposed before throwing.
								val = info.@get(param.name, "externalTrusted");
							}
							catch(Exception ex)
							{
								string msg = string.Format("Bad Param element with name '{0}' specified in DAR", param.name);
								dbItem.release();
								cmd.Dispose();
								throw new DataRequestException(m_catalogEntryName, msg, ex);
							}
							if (val == null || val == System.DBNull.Value)
							{
								// A required parameter fails only when the field is absent; a
								// field present with a null value is still bound with that null.
								if (param.optional == false && info.containsField(param.name) == false)
								{
									string msg = string.Format("Param element named '{0}' specified in DAR, but was not passed as a value to execute.  Make sure you INameAddressSupport is populated with all the needed values such as this one", param.name);
									dbItem.release();
									cmd.Dispose();
									throw new DataRequestException(m_catalogEntryName, msg, null);
								}
							}
							// Required parameters are always bound; optional ones only with a
							// non-null, non-DBNull value, so a missing optional value is left out
							// of the command.
							if (!param.optional || (val != null && val != System.DBNull.Value))
							{
								m_helper.addCommandParam(app, cmd, param.dbName, param.type, param.scale, param.direction, 
									val);
							}
						}
					}

					/*INC COUNTER*/
					Cmn.PerfMon.incrementCounter("ConcurrentDataRequests");

					if (m_hasResults == true)
					{
						try
						{
							// This path neither releases the connection nor disposes the command;
							// both travel to the response inside AdoNetDataRequestInfo.
							reader = cmd.ExecuteReader();
						}
						catch(Exception e)
						{
							/*
							this maximum number of connection attempts will equal retryCount + 1
							so if retryCount is 3, then we will try connecting 4 times.
							if none of those tries succeeds, then DataRequestException will be thrown
							*/
							if(e.Message.StartsWith("General network error"))
							{
								/*close this dead connection and try again*/
								dbItem.close();
								++failureCount;
								Application.currentApp.Trace.write(TraceLevels.General, "Error executing request {0}. Error was {1}", m_catalogEntryName, e.ToString());
								// With retryCount 0 the first network error throws; with 2, the
								// third one does.
								if(failureCount > retryCount)
								{
									throw new DataRequestException(m_catalogEntryName, "General network error executing data command", e);
								}
								// continue skips success = true, so the next pass looks up the
								// connection again and rebuilds the command.
								continue;
							}
							else
							{														
								// Any other error ends the call at once, with no retry.
								dbItem.release();
								cmd.Dispose();
								throw new DataRequestException(m_catalogEntryName, "Error executing data command", e);
							}
						}

						// The response is created through its (AdoNetDataRequestInfo, string)
						// constructor; the as cast yields null if the object is not an
						// AdoNetDataResponse.
						ret = Cmn.createType(m_dataResponseType, 
							new Type[]{typeof(AdoNetDataRequestInfo),	// adonet req type, sp type, params / out params
								typeof(string)},
							new object[]{new AdoNetDataRequestInfo(dbItem, cmd, reader, info, m_sqlParams, m_fieldMappings, m_helper), m_defaultFormatterInfo}, true) as AdoNetDataResponse;
					}
					else
					{
						try 
						{
							try 
							{
								cmd.ExecuteNonQuery();
							}
							catch(Exception e)
							{							
								if(e.Message.StartsWith("General network error"))
								{
									dbItem.close();
									++failureCount;
									Application.currentApp.Trace.write(TraceLevels.General, "Error executing request {0}. Error was {1}", m_catalogEntryName, e.ToString());
									if(failureCount > retryCount)
									{
										throw new DataRequestException(m_catalogEntryName, 
											"General network error executing data command", e);
									}
									continue;
								}
								else
								{														
									throw new DataRequestException(m_catalogEntryName, 
										"Error executing data command", e);
								}
							}
						
							// Output and input-output values are copied back into the caller's
							// data under their field names; a value that cannot be read is traced
							// and skipped.
							foreach (Param param in m_sqlParams)
							{
								if (param.direction == ParameterDirection.Output || param.direction == ParameterDirection.InputOutput)
								{
									try 
									{
										info.put(param.name, m_helper.getParamValue(cmd.Parameters, param.dbName));
									}
									catch (Exception e) 
									{										
										Application.currentApp.Trace.write(
											BaseException.ExceptionTraceLevel, 
											"Unable to Add Out Param {0}.  Exception was {1}.", 
											param.name,
											e.ToString());
									}
								}
							}
						}
						finally
						{
							// This finally also runs on the retry continue, so the connection is
							// released and the command disposed before the next pass; non-query
							// calls return null.
							ret = null;
							dbItem.release(); // return item, all execute done at this point
							cmd.Dispose();
						}
					}
					success = true;
				} 
				
			}
				/*just rethrow - already "handled" we just need to count it*/
			catch (DataRequestException)
			{
				// DataRequestExceptions are only counted and rethrown, not wrapped again.
				Cmn.PerfMon.incrementCounter("DataAccessExceptions");
				throw;
			}
			catch (InvalidConnectionClassException e)
			{
				Cmn.PerfMon.incrementCounter("DataAccessExceptions");
				/*there was an invalid connection class*/
				throw new DataRequestException(m_catalogEntryName, e);
			}
			catch (Exception e)
			{
				// Any other failure is wrapped together with the parameter listing from
				// buildParamInfo.
				Cmn.PerfMon.incrementCounter("DataAccessExceptions");
				/*wrap exception in a data request exception*/
				throw new DataRequestException(m_catalogEntryName, buildParamInfo(info), e);
			}
			finally
			{
				/* DEC COUNTER*/
				Cmn.PerfMon.decrementCounter("ConcurrentDataRequests");
			}

			// TickCount is in milliseconds, matching the threshold; failed calls leave by
			// exception and are never logged here.
			long spCallLen = System.Environment.TickCount - start;
			if (spCallLen > m_longRunningQueryThreshold)
			{
				Application.currentApp.Log.println("Data Access Request {0} on thread {1} took {2} milliseconds to execute.", m_catalogEntryName, System.AppDomain.GetCurrentThreadId(), spCallLen);
			}

			Cmn.PerfMon.incrementCounter("DataAccessRequestCompleted");
			// DateTime ticks are 100-nanosecond units, so this adds the call length in those
			// units, not milliseconds.
			Cmn.PerfMon.incrementCounter("AverageDataAccessCallLength", DateTime.Now.Ticks - callStart.Ticks);
			
			/*return results*/
			return ret;
		}
		
		/// <summary>
		/// A BGuid.Guid becomes a string when the parameter type ends in Char (e.g. "VarChar"),
		/// otherwise a System.Guid; business objects and lists are binary-serialized to a byte
		/// array; anything else passes through unchanged.
		/// </summary>
		protected virtual object checkParamType(object val, Param p)
		{
			if (val is BGuid.Guid)
			{
				if (p.type.EndsWith("Char"))
				{
					return val.ToString();
				}
				return ((BGuid.Guid)val).ToType(typeof(System.Guid), null);
			}
			/* if you are trying to pass bizobjs (or bizobj lists) as a param then you are
				going to get a serialized binary and then have to do your own deserialization. */
			else if (val is IBizObj || val is IBizObjList)
			{
				Binary binVal = null;

				try
				{
					/* just use a formatter to get a byte stream */
					IFormatter formatter = new BinaryFormatter();
					binVal = new Binary();
				
					formatter.Serialize(binVal.DataStream, val);
					// The stream is rewound after serializing, before its bytes are taken.
					binVal.DataStream.Seek(0, SeekOrigin.Begin);
				
					/* This can help you better determine if the size of the
						object being serialized is too big for your database
						varbinary type. */
					byte[] sByte = binVal.Bytes;
					// The size is written to the console for every serialized parameter.
					System.Console.WriteLine("Ado.NET binary param size is {0}", sByte.Length);
					
					/* pass the binary object as a byte array */
					val = sByte;
				}
				finally
				{
					binVal.Dispose();
				}
			}
			return val;
		}
		
		/// <summary>
		/// Example: an input id of 5 and an output total give "Params: [in] id:Int passed as '5',
		/// [out]total:Money"; the last ", " is cut, and with no parameters only "Params: " is
		/// returned. A lookup that throws shows as &lt;&lt;ErrorValue&gt;&gt;.
		/// </summary>
		protected virtual string buildParamInfo(INameAddressSupport info)
		{
			StringBuilder str = new StringBuilder(100);
			str.Append("Params: ");
			int paramLength = str.Length;
			object tempValue;
			foreach (Param param in m_sqlParams)
			{
				if (param.direction == ParameterDirection.Output)
				{
					str.AppendFormat("[out]{0}:{1}",
						param.name, param.type);
				}
				else
				{
					tempValue = null;
					try
					{
						tempValue = info.@get(param.name);
					}
					catch (Exception)
					{
						tempValue = "<<ErrorValue>>";
					}

					string direction = "[in]";
					if ( param.direction == ParameterDirection.InputOutput )
					{
						direction = "[inout]";
					}

					str.AppendFormat("{0} {1}:{2} passed as '{3}'",
						direction, param.name, param.type, tempValue);
				}
				str.AppendFormat(", ");
			}
			if (str.Length > paramLength)
			{
				return str.ToString(0, str.Length - 2);
			}
			else
			{
				return str.ToString();
			}
		}

		
		IDataResponse IDataRequest.execute(IDictionary info)
		{
			return null;
		}


		
		#region INameAddressSupport Members
		
		public bool containsField(string nameAddress)
		{
			return false;
		}
		public bool isGetOnly
		{
			get
			{
				return true;
			}
		}
		
		public Container.XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.noSupport;
			}
		}

		/// <summary>
		/// put runs the request with val as its input and discards any result.
		/// </summary>
		public void put(string nameAddress, object val, object extraInfo)
		{
			 get(nameAddress, val);
		}
		
		public void put(string nameAddress, object val)
		{
			 get(nameAddress, val);
		}
		
		public string getXml(string options)
		{
			return null;
		}
		
		/// <summary>
		/// A null argument returns the request itself; name-address data is executed directly and a
		/// dictionary is first wrapped in a FlexiMap. Other argument types and non-query calls
		/// return null; otherwise the response's formatted results come back. nameAddress is not
		/// used.
		/// </summary>
		public object get(string nameAddress, object oneArg)
		{
			if(oneArg == null)
			{
				return this;
			}
			IDataResponse ret = null;
			if (oneArg is INameAddressSupport)
			{
				ret = execute((INameAddressSupport)oneArg);
			}
			else if (oneArg is IDictionary)
			{
				ret = execute(new FlexiMap((IDictionary)oneArg, true));
			}
			if (ret == null)
			{
				return null;
			}
			return ret.formatResults();
		}

		public object get(string nameAddress)
		{
			// With no input given, the request itself is returned.
			return get(nameAddress, null);
		}

		public virtual object get(string nameAddress, params object[] infoArgs)
		{
			// Only the first argument is used.
			if (infoArgs == null || infoArgs.Length == 0)
				return this;
			else
				return get(nameAddress, infoArgs[0]);
		}
		
		public string Xml
		{
			get
			{
				return null;
			}
		}
		#endregion


		#region IEnumerable Members
		
		public IEnumerator GetEnumerator()
		{
			return null;
		}
		
		#endregion

		#region ICatalogItem Members
		
		protected string m_catalogName;
		protected string m_catalogEntryName;
		protected string m_expiration;
		protected string m_key;
		protected string m_searchPath;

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
		
		/// <summary>
		/// Direction accepts "out", "in" and "inout" in any case; other text, such as
		/// "ReturnValue", goes to Enum.Parse, which throws for names that are not
		/// ParameterDirection values.
		/// </summary>
		public Param(string name, string dbName, string dir, string type, int scale, bool optional)
		{
			this.name = name;
			this.dbName = dbName;
			this.type = type;
			this.scale = scale;
			this.optional = optional;
			if (String.Compare(dir, "out", true) == 0)
			{
				direction = ParameterDirection.Output;
			}
			else if (String.Compare(dir, "in", true) == 0)
			{
				direction = ParameterDirection.Input;
			}
			else if (String.Compare(dir, "inout", true) == 0)
			{
				direction = ParameterDirection.InputOutput;
			}
			else
			{
				direction = (ParameterDirection) Enum.Parse(typeof(ParameterDirection), dir, true);
			}
		}
	}
}
