using System.Xml;
using System.Collections;

using Swaf;
using Swaf.Call;
using Swaf.Config;
using Swaf.Container;

namespace Swaf.Container
{
	public class CatalogEvents : IConfigPartner, IConfigHandler
	{
		//The names of the parameters. These are the element names!
		protected static string[] s_validAttributes = new string[0];
		/// <summary>
		/// The name of the message to be registered as the "CachingCatalogItem" event.
		/// </summary>
		public static readonly string CachingCatalogItemEvent = "CachingCatalogItem";

		/// <summary>
		/// Maps a config element name to an IList of the ICall objects built from its children.
		/// </summary>
		private IDictionary m_eventHandlers = new Hashtable();

		public CatalogEvents()
		{
		}
		public CatalogEvents(IApplication app)
		{
		}
		public IDictionary EventHandlers
		{
			get
			{
				return m_eventHandlers;
			}
		}

        /// <summary>
        /// Dummy method implemented for the sake of IConfigPartner.
        /// </summary>
        public void checkConfigStatus()
        {
        }

        /// <summary>
        /// For IConfigPartner registration.
        /// </summary>
        /// <param name="config"></param>
		public void registerForConfig(IConfigManager config)
		{
			// Runs for each CachingCatalogItem element nested in a CatalogEvents element.
			config.registerHandler("...<CatalogEvents> <CachingCatalogItem>",this);
		}

        /// <summary>
        /// For IConfigHandler registration.
        /// </summary>
        /// <param name="configInfo"></param>
		public void executeBefore(IConfigElement configInfo)
		{
			IApplication currentApp = Application.currentApp;

			IClassFactory factoryCallTypes = currentApp.factories["CallTypes"];

			// No attribute is listed as valid, so every attribute on the element counts as
			// illegal.
			configInfo.checkIllegalAttributes(s_validAttributes);
		
			XmlElement handlerElement = configInfo.Element;
			foreach (XmlNode node in handlerElement.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
					// This should be an ICall.
					IList calls = m_eventHandlers[configInfo.Element.Name] as IList;
					// The list is created on first use, so repeated elements with the same name
					// append to one list.
					if (calls==null)
					{
						calls = new ArrayList();
						m_eventHandlers[configInfo.Element.Name]=calls;
					}
					// Create a new call, passing in the element.
					calls.Add((ICall)factoryCallTypes.createFromNickName(node.Name, "", node));
					// Only the first child element becomes a call; later children are ignored.
					break;
				}
			}
		}

        /// <summary>
        /// For IConfigHandler registration.
        /// </summary>
        /// <param name="n"></param>
		public void executeAfter(IConfigElement n)
		{
		}
	}
}
