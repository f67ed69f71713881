using System;
using System.Net;
using Swaf;

namespace Swaf.Resource
{
	/// <summary>
	/// This is implements the IwebRequestCreate interface and generates
	/// the proper request type.  This should be registered with the runtime.
	/// </summary>
	public class WebRequestCreator : IWebRequestCreate
	{
		private static IClassFactory s_reqHandlrFactory = null;
		protected string m_requestHandlerClassName;

		public WebRequestCreator(string requestHandlerClassName)
		{
			m_requestHandlerClassName = requestHandlerClassName;
		}

		public WebRequest Create(System.Uri uri)
		{
		  // The named class needs a constructor that accepts the URI's runtime type.
		  return (WebRequest)Cmn.callCtor(m_requestHandlerClassName, new Type[] { uri.GetType() }, new object[] {uri});
		}

		public static IClassFactory RequestHandlerFactory
		{
			get
			{
				// The factory is fetched once and cached; resetClassFactoryReferences clears it so
				// the next read fetches it from the current application again.
				if (s_reqHandlrFactory == null)
					s_reqHandlrFactory = Application.currentApp.factories["WebRequestHandlers"];

				return s_reqHandlrFactory;
			}
		}

		public static void resetClassFactoryReferences()
		{
			s_reqHandlrFactory = null;
		}
	}
}
