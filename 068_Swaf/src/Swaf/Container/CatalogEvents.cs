/*
 * Collects call objects that configuration registers as handlers for catalog events, taken from
 * CachingCatalogItem elements under CatalogEvents. For each such element, the first child element
 * is built into an ICall by the CallTypes factory, using the child's element name as the nickname.
 * The call is appended to a list in EventHandlers, keyed by the configuration element's name.
 */
using System.Collections;
using System.Xml;
using Swaf.Config;
using Swaf.Call;

namespace Swaf.Container
{
  public class CatalogEvents : IConfigPartner, IConfigHandler 
	{
    /// <summary>
    /// Empty, so every attribute on a handled element counts as illegal.
    /// </summary>
    protected static string[] s_validAttributes = {};

    public static readonly string CachingCatalogItemEvent = "CachingCatalogItem";

    private IDictionary m_eventHandlers = new Hashtable();

    public CatalogEvents()
    {}

    //our standard initialization
    public CatalogEvents(IApplication app)
    {}

    public IDictionary EventHandlers
    {
      get
      {
        return m_eventHandlers;
      }
    }

    #region IConfigPartner Members

    public void checkConfigStatus()
    {}

    #endregion

    #region IConfigHandler Members

    public void registerForConfig(IConfigManager config)
    {      
      config.registerHandler("...<CatalogEvents> <CachingCatalogItem>", this);
    }

    public void executeBefore(IConfigElement configInfo)
    {
      IApplication app = Application.currentApp;
      IClassFactory factCallTypes = app.factories["CallTypes"];
      configInfo.checkIllegalAttributes(s_validAttributes);
      XmlElement subConfig = configInfo.Element;
      foreach (XmlNode node in subConfig.ChildNodes) {
        if (node.NodeType != XmlNodeType.Element) {
          continue;
        }

        //aquire the handler list, creating a new one if necessary
        IList cachingHandlers = m_eventHandlers[configInfo.Element.Name] as IList;
        // The list is created on first use, so several CachingCatalogItem elements add to one
        // shared list.
        if (cachingHandlers == null) 
        {
          cachingHandlers = new ArrayList();
          m_eventHandlers[configInfo.Element.Name] = cachingHandlers;
        }

        // The call gets an empty name and the child element as its definition.
        cachingHandlers.Add((ICall)factCallTypes.createFromNickName(node.Name, new object[]{"", node}));
        // Only the first element child is used; text, comments and any later element children are
        // ignored.
        break;      
      }
    }

    public void executeAfter(IConfigElement n)
    {
    }

    #endregion
	}
}
