/*
 * Runs a small HTTP listener over TcpListener, and subclasses decide the replies by implementing
 * OnResponse. Start opens the listener on m_listenIp and m_portNum and posts one asynchronous
 * accept. These are loopback and 9876 unless a constructor changes them. Each completed accept
 * posts the next accept, then hands the client to an HttpRequest bound to this server. Stop clears
 * m_isListening before stopping the listener, and the accept callback reads that flag through
 * IsAlive. The two structs carry the method, URL, headers and body, and they are the ref
 * parameters of OnResponse.
 */
using System.Net;
using System.Net.Sockets;

using System.IO;


using Cmn = Swaf.Cmn;

using System;

using System.Diagnostics;

using System.Collections.Generic;


namespace Swaf.Net
{
    public abstract class HttpServer
    {
        

        protected TcpListener m_listener;
        protected int m_portNum = 9876;
        protected IPAddress m_listenIp = IPAddress.Loopback;
        protected bool m_isListening = false;

        /// <summary>
        /// Shared by all instances and filled once by the static constructor. Keys are numeric
        /// codes and values are the full status text, e.g. 404 maps to "404 Not Found". Only the
        /// fifteen codes added there are present.
        /// </summary>
        public static Dictionary<Int32, String> ResponseStatusCodes;
        public String Name = "SwafHttpServer/1.5";

        /// <summary>
        /// Response
        /// </summary>
        /// <param name="rq"></param>
        public abstract void OnResponse(ref HttpRequestStruct rq, ref HttpResponseStruct rp);
        
        public bool IsAlive
        {
            get { return m_isListening; }
        }

        public int PortNumber
        {
            get { return m_portNum; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
		public HttpServer()
		{
            
		}

        public HttpServer(IPAddress ip, string port)
        {
            m_listenIp = ip;
            // Int32.TryParse writes 0 into m_portNum when the text does not parse, so a malformed
            // port replaces the 9876 default with 0. An empty string keeps the default.
            if (!Cmn.IsEmpty(port))
                Int32.TryParse(port, out m_portNum);
        }

        public HttpServer(IPAddress ip, int port)
        {
            m_listenIp = ip;
            m_portNum = port;
        }

        public HttpServer(string port)
        {
            if (!Cmn.IsEmpty(port))
                Int32.TryParse(port, out m_portNum);
        }

        public HttpServer(int thePort)
        {
            m_portNum = thePort;
        }

        /// <summary>
        /// Static Constructor
        /// </summary>
        static HttpServer()
        {
            ResponseStatusCodes = new Dictionary<Int32, string>();

            ResponseStatusCodes.Add(200, "200 Ok");
            ResponseStatusCodes.Add(201, "201 Created");
            ResponseStatusCodes.Add(202, "202 Accepted");
            ResponseStatusCodes.Add(204, "204 No Content");
            ResponseStatusCodes.Add(301, "301 Moved Permanently");
            ResponseStatusCodes.Add(302, "302 Redirection");
            ResponseStatusCodes.Add(304, "304 Not Modified");
            ResponseStatusCodes.Add(400, "400 Bad Request");
            ResponseStatusCodes.Add(401, "401 Unauthorized");
            ResponseStatusCodes.Add(403, "403 Forbidden");
            ResponseStatusCodes.Add(404, "404 Not Found");
            ResponseStatusCodes.Add(500, "500 Internal Server Error");
            ResponseStatusCodes.Add(501, "501 Not Implemented");
            ResponseStatusCodes.Add(502, "502 Bad Gateway");
            ResponseStatusCodes.Add(503, "503 Service Unavailable");
        }

        public void WriteLog(String EventMessage)
        {
            Console.WriteLine(EventMessage);
        }

        public void Start()
        {
            m_listener = new TcpListener(m_listenIp, m_portNum);
            m_listener.Start();
            m_isListening = true;

            // The listener itself is passed as the async state so the callback can post the next
            // accept on it.
            m_listener.BeginAcceptTcpClient(new AsyncCallback(processHttpRequest), m_listener);
        }



        protected void processHttpRequest (IAsyncResult result)
        {
            // After Stop has cleared m_isListening, the callback completed by the stopping
            // listener returns here without using the listener.
            if (IsAlive)
            {
                TcpListener listener = (TcpListener)result.AsyncState;
                // The next accept is posted before EndAcceptTcpClient and before this request is
                // handled, so a new connection can be accepted while rq.Process runs on this
                // callback.
                listener.BeginAcceptTcpClient(new AsyncCallback(processHttpRequest), listener);

                TcpClient client = listener.EndAcceptTcpClient(result);

                HttpRequest rq = new HttpRequest(client, this);
                rq.Process();

            }
        }


        



        public void Stop()
        {
            // The flag is cleared before m_listener.Stop so the pending accept callback, which
            // stopping completes, sees IsAlive false. Calling Stop before Start throws because
            // m_listener is still null.
            m_isListening = false;
            m_listener.Stop();
        }

	}

    



    public struct HttpRequestStruct
    {
        public string Method;
        public string Url;
        public string Version;
        public Dictionary<string,string> Args;
        public bool Execute;
        public Dictionary<string, string> Headers;
        public int BodySize;
        public byte[] BodyData;

        public Dictionary<string, string> FormData
        {
            get
            {
                return new Dictionary<string, string>();
            }
        }
    }

    public struct HttpResponseStruct
    {
            
        public string ContentType
        {
            get
            {
                string typeStr = "";
                // When the header is absent, TryGetValue sets typeStr to null, so the getter
                // returns null rather than an empty string. Headers must be assigned before either
                // accessor is used, because a default struct leaves it null.
                Headers.TryGetValue("Content-Type",out typeStr);
                return typeStr;
            }
            set
            {
                Headers["Content-Type"] = value;
            }
        }

        public int StatusCode;
        public string version;
        public Dictionary<string, string> Headers;
        public int BodySize;
        public byte[] BodyData;
        public FileStream fs;
    }

}
