/*
 * Runs one base ADO.NET data request together with extension data requests that other features
 * register for the same feature and entry. The constructor gets the extending feature names from a
 * shared extensions partner, looks up each matching extension request in the "Data" catalog and
 * keeps the ones it finds. Executing runs the base request and hands the extension list to its
 * multi-response. The extensions run directly only when the base request yields no response.
 * Through INameAddressSupport the object acts as a get-only catalog item, and a get with an
 * argument executes it and formats the results.
 */
using System;
using System.Collections;
using System.Xml;
using System.Text;
using Swaf.Container;
using Swaf.Messaging;
using Swaf.ExceptionSupport;

namespace Swaf.DataAccess
{
	public class MultiAdoNetDataRequest : IDataRequest
	{
    protected XmlElement m_requestConfig;
    protected string m_myFeature;
    protected string m_myDarName;
    private IList m_extendedDars;
    private AdoNetDataRequest m_baseDar;

    #region EXTENSIONS

    /// <summary>
    /// Shared by all instances. It is read from application data under "sysObjs-DarExtensions" on
    /// first use and looked up again for as long as it stays null.
    /// </summary>
    protected static DarExtensionsConfigPartner s_extensionsMgr;
        
    protected DarExtensionsConfigPartner ExtensionsMgr
    {
      get
      {
        if( s_extensionsMgr == null)
        {
          lock(this)
          {
            if(s_extensionsMgr == null)
            {              
              s_extensionsMgr = Application.globalApp.appData.get("sysObjs-DarExtensions") as DarExtensionsConfigPartner;              
            }
          }
        }
        return s_extensionsMgr;
      }
    }

    #endregion
    
    public MultiAdoNetDataRequest(XmlElement req, XmlCatalogContainerNode.NameInfo catalogNameInfo)
    {

      m_requestConfig = req;
      m_myDarName = catalogNameInfo.CatalogEntryName;
      m_myFeature = catalogNameInfo.EntryFeatureName;      
      IList darCatalogNames = ExtensionsMgr.getExtensionFeatures(m_myFeature);      
      XmlCatalogContainerNode dataContainer = Application.globalApp.appData.get("Data") as XmlCatalogContainerNode;
      // The base request reads the same XML and entry name; the extensions only add to it.
      m_baseDar = new AdoNetDataRequest(req, catalogNameInfo.CatalogEntryName);

      // Makes the base request build MultiAdoNetDataResponse objects, so execute can attach the
      // extension list to its result.
      m_baseDar.setDataResponseType(typeof(MultiAdoNetDataResponse));

			foreach( string featName in darCatalogNames)
      {
        
        StringBuilder sb = new StringBuilder(255);
        string catName;
        // For example, with the extending feature "Sales", feature "Orders" and entry "GetOrder",
        // the name is "Sales.Extensions.Orders.GetOrder".
        sb.Append(featName).Append(".Extensions.").Append(m_myFeature).Append(".").Append(m_myDarName);        
        catName = sb.ToString();
        object[] DarInfo = dataContainer.find(catName, false);
        // A missing entry is skipped. A found entry that is not an IDataRequest stops construction
        // with a DataAccessException.
        if (DarInfo[0] != null)
        {
          IDataRequest darInfo = DarInfo[0] as IDataRequest;          
          if (darInfo != null)
          {
            // The list is created lazily, so it stays null when no extension is found; execute
            // checks for that case.
            if (m_extendedDars == null)
            {
              m_extendedDars = new ArrayList();
            }            
            m_extendedDars.Add(darInfo);
          }
          else
          {
            string msgWithFmt = "Any Extension DAR used by the MultiAdoNetDataRequest most be a member of the AdoNetDataRequest family. Type {0} is not supported";
            throw new DataAccessException(string.Format(msgWithFmt, DarInfo[0].GetType().Name));
          }
        }
      }
    }
    
    public IDataResponse execute(IDictionary info)
    {
      return this.execute(new FlexiMap(info, true));
    }
  
    public IDataResponse execute(INameAddressSupport info)
    {
      // The same input is passed unchanged to the base request and, when they run here, to each
      // extension.
      IDataResponse results = m_baseDar.execute(info);
      MultiAdoNetDataResponse masterResult = results as MultiAdoNetDataResponse;
      if (masterResult != null)
      {
        masterResult.ExtendedDars = this.m_extendedDars;
      }
      // Extensions run here only when the base request returned nothing. Their responses are
      // dropped, and null is still returned.
      if (results == null && m_extendedDars != null)
      {
        foreach (IDataRequest dar in m_extendedDars)
        {
          dar.execute(info);
        }
      }
      return results;
    } 


    #region INameAddressSupport Members

    public object get(string name)
    {
      return get(name, (object[])null);
    }

    public object get(string name, object oneArg)
    {
      // With no argument the object returns itself, so a plain catalog lookup yields the request
      // rather than its results.
      if (oneArg == null) 
      {
        return this;
      }

      IDataResponse dataResponse = null;
      if (oneArg is INameAddressSupport) 
      {
        dataResponse = execute((INameAddressSupport)oneArg);
      }
      else if (oneArg is IDictionary) 
      {
        dataResponse = execute((IDictionary)oneArg);
      }
      // This also covers an argument that is neither INameAddressSupport nor IDictionary, which
      // runs nothing and gives null.
      if (dataResponse == null) 
      {
        return null;
      }
      return dataResponse.formatResults();      
    }

    public object get(string name, params object[] infoArgs)
    {
      if (infoArgs == null || infoArgs.Length == 0) 
      {
        return this;
      }

      // Only the first argument is used as the request input; any further arguments are ignored.
      return get(name, infoArgs[0]);
    }

    /// <summary>
    /// Runs the request with the value as its input and drops the result.
    /// </summary>
    public void put(string name, object newValue)
    {
      get(name, newValue);
    }

    public void put(string nameAddress, object val, object extraInfo)
    {
      get(nameAddress, val);
    }

    public bool isGetOnly
    {
      get { return true; }
    }

    public XmlSerializationSupport SerializationSupport
    {
      get { return XmlSerializationSupport.NodeSupport; }
    }

    public string Xml
    {
      get 
      { 
        return (m_requestConfig == null) ? "" : m_requestConfig.OuterXml;
      }
    }

    public string getXml(string options)
    {
      return Xml;
    }

    public bool containsField(string nameAddress)
    {
      return false;
    }

    #endregion
    #region IEnumerable Members

    public IEnumerator GetEnumerator()
    {
      return null;
    }

    #endregion
  }
}
