using System; 
using System.Reflection.Emit; 
using System.Data;
using System.Net;  
using System.IO; 
using System.Text; 
using System.Runtime.InteropServices;
using System.Xml;

namespace Ixmemex
{
  /**
   * A simple implementation of WebRequest for res:// only.
   * 
   * The URI names a native library, a resource type and a resource name;
   * the resource is read out of the library through the kernel32 resource API.
   */
  class ResWebRequest : WebRequest
  {

    private Uri m_uri;

    // kernel32.dll 
    [DllImport("kernel32.dll")] 
    public static extern int LoadLibrary(string name); 

    [DllImport("kernel32.dll")] 
    public static extern int FindResource(int module, string name, string type); 

    [DllImport("kernel32.dll")] 
    public static extern int LoadResource(int module, int resInfo); 

    [DllImport("kernel32.dll")] 
    public static extern IntPtr LockResource(int resInfo);

    [DllImport("kernel32.dll")] 
    public static extern int SizeofResource(int module, int resInfo); 

    [DllImport("kernel32.dll")] 
    public static extern bool FreeLibrary(int module); 
    private static string resURI = "res://"; 

    /**
     * Constructor
     * 
     * @param uri The URI for the page being requested
     */
    public ResWebRequest(Uri uri)
    {
      this.m_uri = uri;
    }
   
    /**
     * Returns the actual WebResponse.
     * 
     * @return The WebResponse for this request (in this case, a 
     * ResWebResponse).
     */
    public override WebResponse GetResponse() {     
       string testUri = m_uri.ToString(); 
       int dllIndex = 0; 
       // IndexOf returns -1 when ".dll" is absent, which still passes this test, so the slicing
       // below runs on URIs without ".dll" as well.
       if ( (dllIndex = testUri.IndexOf(".dll")) != 0 ) 
       { 

         int dllEnd = dllIndex + 5;
         string module = testUri.Substring(resURI.Length, dllEnd - resURI.Length - 1); 
         int stIndex = testUri.IndexOf("/", dllEnd) + 1; 
         string type = testUri.Substring(dllEnd, stIndex - dllEnd - 1); 
         string name = testUri.Substring(stIndex); 

         // An empty module or resource name skips loading and falls through to a response with
         // null content.
         if (module.Length != 0 && name.Length != 0) 
         { 
            int hModule = LoadLibrary(module); 
            if (hModule == 0) 
              throw new WebException("Unable to load library: " + module + " From URI: " + testUri); 
            // The library is freed on every path, whether a response is returned or any of the
            // lookups below throws.
            try 
            { 
              int hResource = FindResource(hModule, name, type); 
              if (hResource == 0) 
                throw new WebException("Unable to find resource '" + name + "' of type '" + type + "' in library: " + module); 

              int hGlobal = LoadResource(hModule, hResource); 
              if (hGlobal == 0) 
                throw new WebException("Unable to LoadResource " + name + " after finding it"); 

              // The resource text, of the size reported for the resource, is narrowed to ASCII, so
              // characters outside ASCII are replaced in the bytes that are returned.
              IntPtr pData = LockResource(hGlobal); 

              if (pData == IntPtr.Zero) 
                throw new WebException("Unable to LockResource and retrieve data from " + name); 

              string text = Marshal.PtrToStringAnsi(pData, SizeofResource(hModule, hResource)); 
              byte[] content = System.Text.Encoding.ASCII.GetBytes(text.ToCharArray()); 

              return new ResWebResponse(content, m_uri); 
            } 
            finally 
            { 
              FreeLibrary(hModule); 
            } 
         }        
       } 

       // A response with null content throws as soon as its stream or length is read.
       return new ResWebResponse(null, m_uri); 
    }

    /**
     * Obtains the URI of the page being requested (passed in the constructor).
     * 
     * @return The URI
     */
    public override Uri RequestUri
    {
      get
      {
        return this.m_uri;
      }
    }

    /**
     * Returns the request method, which is always GET in this case
     */
    public override String Method
    {
      get
      {
        return "GET";
      }
    }
  }

  class RegCreator : IWebRequestCreate
  {
    public RegCreator()
    {} 
    public WebRequest Create(Uri uri) 
    {      
      return new ResWebRequest(uri);
    }
  }

  class ResWebResponse : WebResponse
  {

    private byte[] m_content;
    private Uri m_uri;

    /**
     * Constructor.
     * 
     * @param The content associated with this response.
     * @param The URI of the reques
     */
    public ResWebResponse(byte[] content, Uri uri)
    {
      this.m_content = content;
      this.m_uri = uri;
    }
    
    /**
     * Obtains a stream which can be used to read the content associated with
     * this response.  In our case, this is a memory stream containing the
     * resource content.
     * 
     * @return A Stream containing the resource content
     */
    public override Stream GetResponseStream()
    {
      // MemoryStream throws when the buffer is null, which is the case for the fall-through
      // response built by GetResponse.
      return new MemoryStream(m_content);
    }

    /**
     * Returns the length, in bytes, of the response content.
     * 
     * @return The length of the entity
     */
    public override long ContentLength
    {
      get
      {
        return m_content.Length;
      }
    }

    /**
     * Obtains the mime type of the content in the response (document)
     * 
     * @return the content type
     */
    public override string ContentType
    {
      get
      {
        return "text/text";
      }
    }
    
    /**
     * The URI of the page which was requested.
     * 
     * @return the uri
     */
    public override Uri ResponseUri
    {
      get
      {
        return m_uri;        
      }
    }
 
  }
 
 class App 
 { 
 	
   [STAThread]
   static void Main(string[] args)
  {

    WebRequest.RegisterPrefix( "res:", new RegCreator() ); 
    WebRequest webRequest = WebRequest.Create( "http://cnn.com" );
    Console.WriteLine("WebRequest.Method({0}) = {1}", webRequest.RequestUri, webRequest.Method);

    WebRequest webRequest2 = WebRequest.Create( @"file://c:\data\healthhandlerapp\config\baseconfig-nodlls.xml" );
    Console.WriteLine("WebRequest.Method({0}) = {1}", webRequest2.RequestUri, webRequest2.Method);

    WebRequest webRequest3 = WebRequest.Create( "res://c:\\healthhandlercd\\cut2\\bin\\hhconfig.dll/SWAFRES/\\\"CLIENTAPPCONFIG.XML\"" );
    Console.WriteLine("WebRequest.Method({0}) = {1}", webRequest3.RequestUri, webRequest3.Method);

    XmlDocument doc = new XmlDocument();
    // XmlDocument.Load resolves this URI through WebRequest, so it reaches the res: handler
    // registered above.
    doc.Load(@"res://c:\healthhandlercd\cut2\bin\hhconfig.dll/SWAFRES/\""CLIENTAPPCONFIG.XML""");
    Console.Write(doc.OuterXml);

  }
 }
}
