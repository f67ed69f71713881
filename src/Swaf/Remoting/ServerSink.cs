/*
 * A server channel sink that turns a SOAP request into a MethodCall and writes the SOAP reply.
 * ProcessMessage builds the call's URI and type headers from the transport headers, lets a
 * SoapFormatter fill in the rest from the request stream, and passes the call to the next sink
 * without a stream. When that sink completes with a message but no stream, the reply message is
 * serialized as SOAP into a response stream. Its user-set properties travel as SOAP headers
 * gathered by GetMessagePropertiesAsSoapHeader. AsyncProcessResponse and GetResponseStream throw
 * NotSupportedException.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Metadata;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Services;
using System.Security.Principal;
using System.Security.Permissions;
using System.IO;

namespace Swaf.Remoting
{
    public class ServerSink :  IServerChannelSink
    {
        protected SoapServerFormatterSink m_sink;
        protected IServerChannelSink m_next=null;

        public ServerSink(IServerChannelSink next, IChannelReceiver chan)
        {
            m_next = next;
            // The wrapped formatter sink is built around the same next sink and channel.
            // NextChannelSink reads from it.
            m_sink = new SoapServerFormatterSink(SoapServerFormatterSink.Protocol.Http, next, chan);
        }

        #region IServerChannelSink Members
        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, System.Runtime.Remoting.Messaging.IMessage msg, System.Runtime.Remoting.Channels.ITransportHeaders headers, Stream stream)
        {
            throw new NotSupportedException();
        }

        public System.IO.Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, System.Runtime.Remoting.Messaging.IMessage msg, System.Runtime.Remoting.Channels.ITransportHeaders headers)
        {
            throw new NotSupportedException();
        }

        public IServerChannelSink NextChannelSink
        {
            get
            {
                // Returns the wrapped formatter sink's next sink and stores it in m_next.
                // ProcessMessage dispatches to the sink this getter returns.
                return m_next = m_sink.NextChannelSink;
            }
        }

        // we need to do some lame stuff here like convert the transport headers
        // into a method call and then serialize the returned message
        // into the response stream
        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack,
            System.Runtime.Remoting.Messaging.IMessage requestMsg, ITransportHeaders requestHeaders,
            System.IO.Stream requestStream, out System.Runtime.Remoting.Messaging.IMessage responseMsg,
            out ITransportHeaders responseHeaders, out System.IO.Stream responseStream)
        {
            // The out parameters start as null. They stay null unless the next sink fills them or
            // a reply is serialized below.
            responseMsg = null;
            responseHeaders = null;
            responseStream = null;

            RemotingSurrogateSelector selector = new RemotingSurrogateSelector();
            // One formatter both reads the request and writes the reply. It uses simple assembly
            // names, the Low type filter level, type information only when needed, and a
            // FlexiSerializationBinder to resolve types.
            SoapFormatter formatter = new SoapFormatter();
            formatter.Binder = new FlexiSerializationBinder();
            formatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
            formatter.FilterLevel = TypeFilterLevel.Low ;
            formatter.TypeFormat = FormatterTypeStyle.TypesWhenNeeded;
            // No surrogate selector is used while reading the request. One is attached only before
            // the reply is written.
            formatter.SurrogateSelector = (ISurrogateSelector)null;
            formatter.Context = new StreamingContext(StreamingContextStates.Other);

            string soapAction;
            // The __Uri and __TypeName headers seed the MethodCall, and deserializing the request
            // stream through its HeaderHandler fills in the rest. This sink is then pushed on the
            // sink stack around the dispatch. The next sink gets a null stream because the request
            // has already been read.
            MethodCall reqMsg = new MethodCall(getChannelHeaders(requestHeaders, out soapAction));
            
            // now get all the headers passed in the soap content
            formatter.Deserialize(requestStream, new HeaderHandler(reqMsg.HeaderHandler));

            // Add ourselves to the sink stack
            sinkStack.Push(this, null);

            // Dispatch to our underlying sink
            ServerProcessing processing = NextChannelSink.ProcessMessage(sinkStack, reqMsg,
                requestHeaders, null, out responseMsg, out responseHeaders, out responseStream);

            // Pop ourselves from the sink stack
            sinkStack.Pop(this);

            // Only a completed call is handled here. For any other ServerProcessing value, the
            // outputs from the next sink are returned unchanged.
            if (processing == ServerProcessing.Complete)
            {
                // A reply is serialized only when a message came back and no sink has already
                // produced a stream.
                if (responseMsg != null && responseStream == null)
                {
                    // Copies any headers from the next sink into a new BaseTransportHeaders. The
                    // content type is then set to UTF-8 SOAP XML.
                    BaseTransportHeaders h = new BaseTransportHeaders();
                    if (responseHeaders != null)
                    {
                        foreach (DictionaryEntry entry in responseHeaders)
                            h[entry.Key] = entry.Value;
                    }

                    responseHeaders = h;
                    h.ContentType = "text/xml; charset=\"utf-8\"";

                    bool createdStream = false;
                    // Asks the sink stack for a stream to write into. If none is given, a
                    // MemoryStream is created and rewound after writing so the caller reads the
                    // reply from the start.
                    responseStream = sinkStack.GetResponseStream(responseMsg, responseHeaders);
                    if (responseStream == null)
                    {
                        responseStream = new MemoryStream();
                        createdStream = true;
                    }

                    // The reply is written through a surrogate selector in SOAP format, with the
                    // reply message as the root object.
                    selector = new RemotingSurrogateSelector();
                    formatter.SurrogateSelector = selector;
                    selector.UseSoapFormat();
                    ((RemotingSurrogateSelector)(formatter.SurrogateSelector)).SetRootObject(responseMsg);
                    // User-set message properties go out as SOAP headers. When there are none, the
                    // header argument is null.
                    formatter.Serialize(responseStream, responseMsg, GetMessagePropertiesAsSoapHeader(responseMsg));
                    if (createdStream)
                        responseStream.Position = 0;
                }
            }

            return processing;
        }

        public IDictionary Properties
        {
            get
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Throws BaseException when the SOAPAction header is missing. It also throws when
        /// SOAPAction does not yield a type and method and no server type is registered for the
        /// request URI.
        /// </summary>
        private Header[] getChannelHeaders(ITransportHeaders requestHeaders, out string soapActionToVerify)
        {
            soapActionToVerify = null;
            // Get the URI and MethodName from the transport headers.
            string uri = (string)requestHeaders["__RequestUri"];

            // Verify that the SOAPAction header is there and save it out.
            string soapAction = (string)requestHeaders["SOAPAction"];
            if (soapAction == null)
            {
                throw new BaseException("Remoting_SoapActionMissing");
            }
            soapActionToVerify = soapAction;

            string assemblyName = null, methodName = null;

            if (!SoapServices.GetTypeAndMethodNameFromSoapAction(soapAction, out assemblyName, out methodName))
            {
                // In this case the soapAction is really the type name, not the method name
                Type t = RemotingServices.GetServerTypeForUri(uri);
                if (t == null)
                {
                    throw new BaseException("Remoting_TypeNotFoundFromUri");
                }
                // Example: if the URI maps to type Shop.Cart in assembly Shop, the type header
                // becomes "clr:Shop.Cart, Shop". When SOAPAction parses, its type part just gets
                // the "clr:" prefix.
                assemblyName = "clr:" + t.FullName + ", " + t.Assembly.GetName().Name;
            }
            else
            {
                assemblyName = "clr:" + assemblyName;
            }

            int numHeaders = 2;

            Header[] requestCallArray = new Header[numHeaders];
            requestCallArray[0] = new Header("__Uri", uri);
            requestCallArray[1] = new Header("__TypeName", assemblyName);

            return requestCallArray;
        }

        /// <summary>
        /// Makes two passes over the message properties. The first marks which entries to send, and
        /// the second builds one Header for each marked entry in the same order. Returns null when
        /// there are no properties, the dictionary is empty, or every entry is a skipped remoting
        /// key.
        /// </summary>
        internal static Header[] GetMessagePropertiesAsSoapHeader(IMessage reqMsg)
        {
            IDictionary properties = reqMsg.Properties;

            if (properties == null)
                return null;

            int count = properties.Count;

            if (count == 0)
                return null;

            IDictionaryEnumerator de = properties.GetEnumerator(); ;

            // An entry marked true in this array is one that will be sent as a header.
            bool[] isInternalProperty = new bool[count];
            int numUserActivatedProperties = 0;
            int i = 0;
            while (de.MoveNext())
            {
                string key = (string)de.Key;
                bool foundSpecialProperty = false;

                // Only keys beginning with two underscores can be skipped. __MethodSignature is
                // skipped only when the method is neither overloaded nor variadic. __CallContext
                // is skipped only when it is null or carries no information.
                if ((key.Length >= 2) && (String.CompareOrdinal(key, 0, "__", 0, 2) == 0))
                {
                    if (key.Equals("__Args") ||
                        key.Equals("__OutArgs") ||
                        key.Equals("__Return") ||
                        key.Equals("__Uri") ||
                        key.Equals("__MethodName") ||
                        (key.Equals("__MethodSignature") &&
                            !RemotingServices.IsMethodOverloaded((IMethodMessage)reqMsg) &&
                            !((IMethodMessage)reqMsg).HasVarArgs) ||
                        key.Equals("__TypeName") ||
                        key.Equals("__Fault") ||
                        (key.Equals("__CallContext") && (de.Value == null || !((LogicalCallContext)de.Value).HasInfo)))
                    {
                        foundSpecialProperty = true;
                    }
                }

                if (foundSpecialProperty)
                {
                    i++;
                    continue;
                }

                isInternalProperty[i] = true;
                i++;
                numUserActivatedProperties++;
            }

            // Example: for {__Uri, __Args, Tag}, the flags come out false, false, true. That is
            // one user property, so the result is a single header for Tag.
            if (numUserActivatedProperties == 0)
                return null;

            Header[] headers = new Header[numUserActivatedProperties];

            // Resetting the same enumerator replays the entries in the same order, so j lines up
            // with the flags from the first pass.
            de.Reset();

            int j = 0;
            i = 0;
            while (de.MoveNext())
            {
                object objKey = de.Key;

                // skip internal properties
                if (!isInternalProperty[j])
                {
                    j++;
                    continue;
                }

                // A value that is already a Header is sent as it is. Any other value is wrapped in
                // a Header named by its key, with mustUnderstand false and the CLR
                // message-properties namespace.
                Header h = de.Value as Header;
                if (h == null)
                {
                    h = new Header((string)objKey, de.Value, false, "http://schemas.microsoft.com/clr/soap/messageProperties");
                }

                if (i == headers.Length)
                {
                    Header[] newHeaders = new Header[i + 1];
                    Array.Copy(headers, newHeaders, i);
                    headers = newHeaders;
                }
                headers[i] = h;
                i++;
                j++;
            }

            return headers;
        }
    }
}
