/*
 * Creates GUI widgets and business processes by nickname through two class factories, which are
 * looked up from the current application's "GuiWidgets" and "GuiBusinessProcesses" entries on
 * first use and cached in static fields shared by every instance. registerForConfig clears both
 * caches so the next access looks them up again. Views and locations are left to subclasses.
 */
using System.Xml;
using System.Diagnostics;
using Swaf.Config;

namespace Swaf.Gui
{
	/// <summary>
	/// Base class that creates gui widgets, views and business processes.
	/// </summary>
	public abstract class GuiManager : IGuiManager, IConfigPartner
	{
        public abstract ILocation createLocationForGuiType (IGuiWidget widget,
            string name, object guiLocation, object helper);
        public abstract IView createView (string viewName, object viewHome,
            IViewHandler handler, params IGuiElement[] namedItems);

        /// <summary>
        /// The getter always reads Application.currentApp and the setter ignores its value, so the
        /// app passed to the constructor is not stored.
        /// </summary>
        protected IApplication m_app {get {return Application.currentApp;} set {}}
        public GuiManager (IApplication app) {m_app = app;}
        protected static IClassFactory s_widgetFactory = null;
        /// <summary>
        /// Debug.Assert checks only in debug builds; otherwise a missing factory stays null and is
        /// looked up again on the next access.
        /// </summary>
        public static IClassFactory WidgetFactory {get
            {if (s_widgetFactory == null) {s_widgetFactory = Application.currentApp.factories ["GuiWidgets"]; Debug.Assert (s_widgetFactory != null);}
            return s_widgetFactory;}}

        protected static IClassFactory s_bpFactory = null;
        public static IClassFactory BusinessProcessFactory {get
            {if (s_bpFactory == null) {s_bpFactory = Application.currentApp.factories ["GuiBusinessProcesses"]; Debug.Assert (s_bpFactory != null);}
            return s_bpFactory;}}

        public virtual IGuiWidget createWidget (string name)
			{return (IGuiWidget) WidgetFactory.createFromNickName (name);}

		public virtual IGuiWidget createWidget (XmlElement createInfo)
			{
			IGuiWidget widget = (IGuiWidget) WidgetFactory.createFromNickName (createInfo.Name);
			// The element's tag name picks the widget type, and layout-template handlers also
			// receive the whole element.
			if (widget is ILayoutTemplateHandler) ((ILayoutTemplateHandler) widget).LayoutTemplate = createInfo;
			return widget;
			}

		public virtual IBusinessProcess createBusinessProcess (string name, IView view)
            {return (IBusinessProcess) BusinessProcessFactory.createFromNickName (name, m_app, view, null);}

        public virtual IBusinessProcess createBusinessProcess (XmlElement createInfo, IView view)
            {IBusinessProcess process = null;
            // If this throws an exception, then we let it go to the caller.
            process = (IBusinessProcess) BusinessProcessFactory.createFromNickName (createInfo.Name, m_app, view, createInfo);
            return process;}

        public void registerForConfig (IConfigManager config) {s_bpFactory  = s_widgetFactory = null;}
        public void checkConfigStatus() {}
        /// <summary>
        /// Builds the view with no handler and no named items.
        /// </summary>
        public virtual IView simpleCreateView (string viewName, object viewHome) {return createView (viewName, viewHome, null);}
        }
    } // End of namespace Swaf.Gui.
