using System;
using System.IO;
using System.Web.Services.Protocols;

namespace Swaf.Call
{
  /// <summary>
  /// Client side SOAP extension that keeps the raw request and response of a call in the
  /// SoapRequest and SoapResponse properties of the SoapHttpClientProtocolEx proxy that made it.
  /// </summary>
  public class SoapMessageAccessClientExtension : SoapExtension
  {
    private Stream m_wireStream;
    private MemoryStream m_appStream;

    public override Stream ChainStream(Stream stream)
    {
      m_wireStream = stream;
      m_appStream = new MemoryStream();
      return m_appStream;
    }

    public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
    {
      return null;
    }

    public override object GetInitializer(Type serviceType)
    {
      return null;
    }

    public override void Initialize(object initializer)
    {
    }

    public override void ProcessMessage(SoapMessage message)
    {
      SoapHttpClientProtocolEx proxy = message is SoapClientMessage ? ((SoapClientMessage)message).Client as SoapHttpClientProtocolEx : null;
      switch (message.Stage)
      {
        case SoapMessageStage.AfterSerialize:
          // The request was written to our stream: keep it and pass it on to the wire.
          byte[] request = m_appStream.ToArray();
          if (proxy != null)
            proxy.SoapRequest = request;
          m_wireStream.Write(request, 0, request.Length);
          break;
        case SoapMessageStage.BeforeDeserialize:
          // The response is read from the wire: keep it and hand it to the deserializer.
          MemoryStream response = new MemoryStream();
          m_wireStream.CopyTo(response);
          if (proxy != null)
            proxy.SoapResponse = response.ToArray();
          m_appStream.SetLength(0);
          response.WriteTo(m_appStream);
          m_appStream.Position = 0;
          break;
      }
    }
  }
}
