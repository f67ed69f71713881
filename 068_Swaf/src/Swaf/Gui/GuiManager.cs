/*
 * Base for GUI managers that build widgets and business processes by nickname through two
 * application class factories, GuiWidgets and GuiBusinessProcesses. Both factories are looked up
 * lazily and cached in static fields shared by all managers. registerForConfig clears that cache,
 * so the next access reads them again from the current application. When creating from an
 * XmlElement, the element name serves as the nickname and the element is handed along: as a layout
 * template for widgets that accept one, or as a creation argument for business processes.
 * Subclasses supply views and locations.
 */
using System.Xml;
using Swaf;
using Swaf.Container;
using Swaf.Call;
using Swaf.DataAccess;

namespace Swaf.Gui
{
	public abstract class GuiManager : IGuiManager, Swaf.Config.IConfigPartner
	{
		public GuiManager(IApplication app)
		{
			m_app = app;
		}

		protected IApplication m_app
		{
			get
			{
				return Application.currentApp;
			}
			set
			{
				
			}
		}

		protected static IClassFactory s_widgetFactory = null,
			s_bpFactory  = null;

		public static IClassFactory WidgetFactory
		{
			get
			{
				if (s_widgetFactory == null)
				{
					s_widgetFactory = Application.currentApp.factories["GuiWidgets"];
				}

				return s_widgetFactory;
			}
		}

		public static IClassFactory BusinessProcessFactory
		{
			get
			{
				if (s_bpFactory == null)
				{
					s_bpFactory = Application.currentApp.factories["GuiBusinessProcesses"];
				}

				return s_bpFactory;
			}
		}

		public virtual IGuiWidget createWidget(string name)
		{
			return (IGuiWidget)WidgetFactory.createFromNickName(name);
		}

		public virtual IGuiWidget createWidget(XmlElement createInfo)
		{
			IGuiWidget ret = (IGuiWidget)WidgetFactory.createFromNickName(createInfo.Name);

			if (ret is ILayoutTemplateHandler)
			{
				((ILayoutTemplateHandler)ret).LayoutTemplate = createInfo;
			}

			return ret;
		}

		public abstract IView createView(string viewName, object viewHome, IViewHandler handler, params IGuiElement[] namedItems);

		public virtual IBusinessProcess createBusinessProcess(string name, IView view)
		{
			return (IBusinessProcess)BusinessProcessFactory.createFromNickName(name, m_app, view, null);
		}
 
		public virtual IBusinessProcess createBusinessProcess(System.Xml.XmlElement createInfo, IView view)
		{
			IBusinessProcess ret = null;

			ret = (IBusinessProcess)BusinessProcessFactory.createFromNickName(createInfo.Name, m_app, view, createInfo);

			return ret;
		}

		public abstract ILocation createLocationForGuiType(IGuiWidget widget, string name, object guiLocation, object helper);

		#region IConfigurable Members

		public void registerForConfig(Config.IConfigManager config)
		{
			s_bpFactory = null;
			s_widgetFactory = null;
		}

		#endregion

		#region ICheckpointable Members

		public void checkConfigStatus()
		{
		}
		#endregion

		public virtual IView simpleCreateView(string viewName, object viewHome)
		{
			// Passes no handler and an empty item array to the subclass createView.
			return this.createView(viewName, viewHome, null, new IGuiElement[0]);
		}
	}
}
