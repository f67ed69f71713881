/*
 * WebServiceRequest only holds catalog settings: its request and name-address members return null
 * or false, or do nothing. AdoNetDataResponse wraps the request info of an executed command.
 * formatResults() resolves a formatter from the default pattern, runs it and times it. Then, in
 * every path, it closes the reader, copies output parameters into the passed items and releases
 * the connection. MultiAdoNetDataResponse formats first and then runs each extended request with
 * the formatted result, stored under a merge-list name and stacked with the request's passed info.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using Swaf.Container;
using Swaf;

namespace Swaf.DataAccess
{
  #region Web Service Requests
  
  public class WebServiceRequest : IDataRequest, INameAddressSupport, IEnumerable, ICatalogItem
  {
    protected string m_url;
    protected string m_body;
    protected string m_catalogName = null;
    protected string m_expiration = null;
    protected string m_key = null;
    protected string m_searchPath = null;
    
    public WebServiceRequest(XmlElement req, string catalogName) {}
    
    #region implements IDataRequest
    public IDataResponse execute(INameAddressSupport info) { return null; }
    IDataResponse IDataRequest.execute(IDictionary info) { return null; }
    #endregion 
    
    #region implements INameAddressSupport
    public bool containsField(string nameAddress) { return false; }
    public bool isGetOnly { get { return true; } }
    public XmlSerializationSupport SerializationSupport { get { return XmlSerializationSupport.None; } }
    public void put(string nameAddress, Object val, Object extraInfo) {}

    void INameAddressSupport.put(string nameAddress, object val)
    {
    }

    public string getXml(string options) { return null; }

    public Object get(string nameAddress, Object oneArg) { return get(nameAddress, new Object[] {oneArg}); }
    public Object get(string nameAddress) { return get(nameAddress, new object[]{}); }
    
    public Object get(string nameAddress, params Object[] infoArgs) 
    {
      return null;
    }

    #endregion
    
    public string Xml { get { return null;}  }
    
    #region implements ICatalogItem
    public string catalogName { get { return m_catalogName;} set {m_catalogName = value;}}
    public string expiration { get {return m_expiration;} set {m_expiration = value;} }
    public string key { get {return m_key;} set{m_key = value;} }
    public string searchPath {get {return m_searchPath;} set{ m_searchPath = value;} }
    public bool isCacheable { get {return true;} }
    #endregion

    public System.Collections.IEnumerator GetEnumerator()
    {
      return null;
    }
    
  }

  #endregion
  
  #region AdoNetDataResponse
  
  public class AdoNetDataResponse : IDataResponse
  {
    protected AdoNetDataRequestInfo m_req;
    protected string m_defaultFormatter;
    protected object formattedResults;
    protected string m_mergeListName;

    #region constructors
    
    public AdoNetDataResponse(AdoNetDataRequestInfo req,  string defaultFormatter)
    {
      m_req = req;
      m_defaultFormatter = defaultFormatter;
    }
    #endregion
    
    #region Properties
    
   internal AdoNetDataRequestInfo RequestInfo { get { return m_req; } }
    
    /// <summary>
    /// Gets the underlying database reader by reference.  Note that this reader should not
    /// be directly manipulated but is instead exposed to provide a view of the underlying
    /// body of the response.
    /// </summary>
    public virtual IDataReader Reader { get { return m_req.DataReader; } }
    #endregion
    
    #region PassedInfo
    
    ///<summary>Gets a 'pass through' item that may be passed in from the DataAccess request</summary>
    public object getPassedItem(string key) { return m_req.getPassedItem(key); }
    /// <summary>
    /// Passed items live on the request info, which is also where populateOutParams stores output
    /// parameter values.
    /// </summary>
    public void putPassedItem(string key, object val) { m_req.putPassedItem(key, val);}
    #endregion
    

    #region Merge List Name (deprecated)
   /// <summary>
   /// Set only when the default formatter is an AdoNetBizObjFormatter; otherwise it stays null and
   /// MultiAdoNetDataResponse falls back to "groupList".
   /// </summary>
   internal string MergeListName { get { return m_mergeListName; } }
    #endregion
    
    #region Format Results
    /// <summary>
    /// Lets the calling object specify the output format of the result set.  Returns
    /// the result as an object in the format specified.
    /// </summary>
    public virtual object formatResults(IDataFormatter format) 
    { 
      // Releases the connection and returns null without using the given formatter; the reader is
      // not closed here.
      m_req.DbConnection.release();
      return null;
    }
    
    /// <summary>
    /// If a defaultFormatter format pattern has been supplied by the Dar, this 
    /// function will return a formatted result set of the response.
    /// </summary>
    public virtual object formatResults()
    {
      object formattedResults=null;
      bool formatted = false;
      DateTime start = DateTime.Now;
      try{
        // With no pattern nothing is formatted and null is returned, but the finally block still
        // closes the reader, reads output parameters and releases the connection.
        if(m_defaultFormatter != null && m_defaultFormatter.Length > 0)
        {
          IDataFormatter format = getFormatter(m_defaultFormatter);
          // An unresolvable pattern raises DataResponseFormatException, which the catch below
          // wraps in a DataAccessException.
          if(format == null)
          {
            m_req.DbConnection.release();
            throw new DataResponseFormatException(m_defaultFormatter);
          }
          
          //we check the exec time so we can monitor long-running queries.
          int execTime = System.Environment.TickCount;
          formattedResults = format.format();
          if(format is AdoNetBizObjFormatter)  m_mergeListName = ((AdoNetBizObjFormatter)format).MergeListName;
          int formatTime = System.Environment.TickCount - execTime;
          // The threshold comes from app data and must be stored as an int for this cast. Example:
          // a threshold of 500 and a formatting time of 620 ms writes a log line.
          long logThreshold = (int)((INameAddressSupport)Application.currentApp.appData).get("LongRunningQueryThreshold-Log");
          if(formatTime >= logThreshold)
          {
            // The command text is cut to at most 64 characters before "..." is appended: a
            // 100-character statement shows its first 64, and a 40-character one shows all of it.
            int length = this.m_req.DbCommand.CommandText.Length;
            Application.currentApp.Log.println("Formatting for Data Access Request {0} on thread {1} took {2} milliseconds to execute.", this.m_req.DbCommand.CommandText.Substring(0, length<64?length:64) + "...", AppDomain.GetCurrentThreadId(), formatTime);
        }
        }
        // Marks success, so errors in the cleanup below are rethrown only after a successful
        // format; after a formatting failure they are swallowed so the wrapped formatting
        // exception propagates.
        formatted = true;
      }
      catch(Exception ex)
      {
        // Every exception in the try, including the threshold lookup and
        // DataResponseFormatException, is counted and rethrown wrapped.
        Cmn.PerfMon.incrementCounter("DataAccessFormatExceptions");
        throw new DataAccessException(string.Format("Exception formatting results for the {0} formatter.", m_defaultFormatter), ex);
      }
      finally 
      {
        //We must close the reader after we are done formatting our
        //results.
        try
        {
          // The reader is closed before output parameters are read; ADO.NET providers commonly
          // fill output parameters only once the reader is closed.
          m_req.DataReader.Close();
          populateOutParams(); 
        }
        catch(Exception)
        {
          if(formatted)
            throw;
        }
        finally
        {
          // Runs in every path, so the connection is released even when closing or reading
          // parameters fails.
          m_req.DbConnection.release();
        }
      }
      // The elapsed time is in 100-nanosecond ticks and includes cleanup; it is not recorded when
      // an exception leaves the method.
      Cmn.PerfMon.incrementCounter("AverageTimeToFormatData", DateTime.Now.Ticks - start.Ticks);
      return formattedResults;
    }
    
    /// <summary>Helper function for formatResults, determines the specific formatter to use based on the format pattern</summary>
    protected IDataFormatter getFormatter(string formatter) 
    { 
      IClassFactory formatFactory = (IClassFactory) Application.currentApp.factories["AdoNetFormatters"];
      
      // The factory gets the pattern and this response. Because of the "as" cast, a result that is
      // not an IDataFormatter becomes null, which formatResults turns into
      // DataResponseFormatException.
      return formatFactory.createFromPattern(m_defaultFormatter, this) as IDataFormatter; 
    }
    
    #endregion
    
    #region populateOutParams
    private void populateOutParams()
        {
            IDbCommand cmd = m_req.DbCommand;
            foreach (Param param in m_req.SqlParams)
            {
                // Only Output and InputOutput parameters are copied. Each value is read by its
                // database name and stored under the parameter's own name, and only when the
                // helper allows mapping it.
                if (param.direction == ParameterDirection.Output ||
                    param.direction == ParameterDirection.InputOutput)
                {
                    try
                    {
                        if (m_req.ADONetHelper.allowParamOutputMapping(cmd.Parameters, param.dbName))
                        {
                            m_req.putPassedItem(param.name, m_req.ADONetHelper.getParamValue(cmd.Parameters, param.dbName));
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed read is traced, then raised as a DataAccessException that
                        // carries the command text.
                        Application.currentApp.Trace.write(BaseException.ExceptionTraceLevel,
                            "Unable to Add Out Param {0}.   was {1}.",
                            param.name, e.ToString());
                        throw new DataAccessException(string.Format("Unable to get output param {0} to sql statement{1}", 
                            param.name, m_req.DbCommand.CommandText), e);
                    }
                }
            }
        }
    #endregion

  } //class AdoNetDataResponse
  #endregion
  
  #region MultiAdoNetDataResponse

  public class MultiAdoNetDataResponse : AdoNetDataResponse
  {
    protected IList m_extendedDars = null;
    
    public MultiAdoNetDataResponse(AdoNetDataRequestInfo req, string defaultFormatter) : base(req, defaultFormatter) {}

    //<improperUseHint>This method is for internal AdoNetComponent use only</improperUseHint>
    internal IList ExtendedDars { set { m_extendedDars = value; } }
    
    public override object formatResults()
    {
      // Base formatting has already closed the reader and released the connection before any
      // extended request runs.
      object result = base.formatResults();
      
      //now execute each additional dar passing the groupList as part of the request
      if(m_extendedDars != null)
      {
        // Example: with no merge-list name the result is stored as "groupList", the request's
        // passed info is pushed onto the stack, and each extended request gets that stack through
        // get(""), with its return value discarded.
        string mergeListName = (MergeListName == null) ? "groupList" : MergeListName;
        FlexiMap mergeList = new FlexiMap();
        mergeList[mergeListName] = result;
        NameAddressStack ndparam = new NameAddressStack(mergeList);
        ndparam.push(m_req.PassedInfo);
        foreach(INameAddressSupport ext_dar in m_extendedDars)
          ext_dar.get("", ndparam);
      }
      return result;
    }
    public override IDataReader Reader { get {return base.Reader;} }
      
  }
  #endregion
}
