/*
 * Exercises the custom res: request handler: Main registers it, builds requests for an http, a
 * file and a res URI, prints each one's URI and method, then loads XML through the res URI and
 * writes it out.
 */
using System;
using System.Net;
using System.IO;
using System.Web;
using System.Xml;

namespace Ixmemex
{
	/// <summary>
	/// Summary description for TestRes.
	/// </summary>
	class App
	{	
		[STAThread]
		static void Main(string[] args)
		{
			// Must run before any res: URI is created, or WebRequest.Create finds no handler for
			// that prefix and throws.
			WebRequest.RegisterPrefix("res:", new RegCreator());
			WebRequest req = WebRequest.Create("http://cnn.com");
			Console.WriteLine("WebRequest.Method({0}) = {1}", req.RequestUri, req.Method);

			WebRequest reqfl = WebRequest.Create(@"file://c:\data\healthhandlerapp\config\baseconfig-nodlls.xml");
			Console.WriteLine("WebRequest.Method({0}) = {1}", reqfl.RequestUri, reqfl.Method);

			WebRequest req2 = WebRequest.Create(@"res://c:\healthhandlercd\cut2\bin\hhconfig.dll/SWAFRES/\""CLIENTAPPCONFIG.XML""");
			
			Console.WriteLine("WebRequest.Method({0}) = {1}", req2.RequestUri, req2.Method);
      
			XmlDocument doc = new XmlDocument();
      
			// Load resolves the string as a URI, so the registered res: handler supplies the XML
			// here too.
			doc.Load(@"res://c:\healthhandlercd\cut2\bin\hhconfig.dll/SWAFRES/\""CLIENTAPPCONFIG.XML""");
			Console.Write(doc.OuterXml);
			
		}
	}
}
