using System.Web.Services;
using System.Web.Services.Protocols;

namespace Swaf.Call
{
  /// <summary>
  /// Extended Web Method 
  /// 
  /// This class is derived from SoapHttpClientProtocol and adds the 
  /// SoapRequest and SoapResponse properties, which record the SOAP 
  /// request and response messages.
  /// 
  /// </summary>
  public class SoapHttpClientProtocolEx : SoapHttpClientProtocol
  {
    // records the SOAP request message
    private byte[] m_SoapRequestMsg = null;
    
    // records the SOAP response message
    private byte[] m_SoapResponseMsg = null;

    /// <summary>
    /// Nothing in this class fills SoapRequest or SoapResponse. They stay null until set from
    /// outside and are never cleared between calls.
    /// </summary>
    public SoapHttpClientProtocolEx()
    {
    }
    
    /// <summary>
    /// records the SOAP request message
    /// </summary>
    public  byte[]  SoapRequest
    {
      get { return m_SoapRequestMsg; }
      set { m_SoapRequestMsg = value; }
    }  
    /// <summary>
    /// records the SOAP response message
    /// </summary>
    public  byte[]  SoapResponse
    {
      get { return m_SoapResponseMsg; }
      set { m_SoapResponseMsg = value; }
    }
  }
}
