using System;
using System.Net;

using Swaf;

namespace Swaf.Resource
{
	/// <summary>
	/// Since the IRequest object requires the words that are recognizable by the request handler, it 
	/// sucks for configuration and reflection.  We shall provide an IWebRequestCreate object to take the
	/// place of the request handler, and pull in the request based off the uri's scheme if the uri is a
	/// new:// uri.  But if a file or other non-capturable uri handler is used, it uses the CLR handlers.
	/// </summary>
	public class WebRequestCreator : IWebRequestCreate
	{
		protected string m_requestHandlerClassName;
        private static IClassFactory s_reqHandlrFactory = null;

		public WebRequestCreator(string requestHandlerClassName)
		{
			m_requestHandlerClassName = requestHandlerClassName;
		}

		public System.Net.WebRequest Create(System.Uri uri)
		{
			// The handler class must have a public constructor taking a Uri.
			return (System.Net.WebRequest) Cmn.callCtor(
                    m_requestHandlerClassName,
                    new Type[]{uri.GetType()},
                    new object[]{uri});
		}

        static public IClassFactory RequestHandlerFactory
        {
            get
            {
                if(s_reqHandlrFactory == null)
                {
                    // Cached after first use; resetClassFactoryReferences must be called when the
                    // application's factories change.
                    s_reqHandlrFactory = Application.currentApp.factories["WebRequestHandlers"];
                }
                return s_reqHandlrFactory;

            }
        }

        static public void resetClassFactoryReferences()
        {
            s_reqHandlrFactory = null;
        }
    }
}
