/*
 * Gives GUI widgets a base class with do-nothing or default members for the widget, element,
 * descriptive and layout-template interfaces, so a subclass overrides only what it needs. Its
 * state is the XML template element, stored through LayoutTemplate, and the parent layout. The
 * naming and description properties read attributes of that template.
 */
using System;
using System.Xml;

namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for BaseGuiWidget.
	/// </summary>
	public class BaseGuiWidget : IGuiWidget, IGuiElement, IDescriptive, ILayoutTemplateHandler
	{
		/// <summary>
		/// Set only through LayoutTemplate and null until then; while it is null, every
		/// attribute-backed property returns an empty string.
		/// </summary>
		protected XmlElement m_origionalTemplate = null;
		protected ILayoutManager m_parentLayout = null;


		public BaseGuiWidget()
		{

		}

		public virtual GuiType WidgetType
		{
			get
			{
				return GuiType.Unknown;
			}
		}

		public virtual void disableUpdate()
		{
		}

		public virtual void addObserver(string eventName, Delegate observer)
		{
		}

		public virtual void enableUpdate()
		{
		}

		public virtual ILayoutManager ParentLayout
		{
			get
			{
				return m_parentLayout;
			}
			set
			{
				m_parentLayout = value;
			}
		}

		public virtual void removeObserver(string eventName, Delegate observer)
		{
		}
		public virtual void show(ILocation location)
		{
		}
		public virtual void hide()
		{
		}

		public string Id
		{
			get
			{
				// XmlElement.GetAttribute returns an empty string for a missing attribute, so a
				// missing template and a missing id both yield "".
				return (m_origionalTemplate == null) ? "" : m_origionalTemplate.GetAttribute("id");
			}
		}

		public virtual string ShortName
		{
			get
			{
				return (m_origionalTemplate == null) ? "" : m_origionalTemplate.GetAttribute("name");
			}
		}

		public virtual string Description
		{
			get
			{
				return (m_origionalTemplate == null) ? "" : m_origionalTemplate.GetAttribute("description");
			}
		}

		public virtual string MediumName
		{
			get
			{
				return (m_origionalTemplate == null) ? "" : m_origionalTemplate.GetAttribute("mediumName");
			}
		}

		public virtual string ValueProperty
		{
			get
			{
				return null;
			}
		}

		public virtual object Ctl
		{
			get
			{
				return null;
			}
		}

		public virtual NumericPair MinimumSize(object parentContext)
		{
			return new NumericPair();
		}

		public virtual void sizePositionTo(Rect r)
		{
		}

		public virtual XmlElement LayoutTemplate
		{
			get
			{
				return m_origionalTemplate;
			}
			set
			{
				// Stored as given, with no checks; BaseSpreadsheetLayout overrides this setter to
				// also parse the element.
				m_origionalTemplate = value;
			}
		}
	}
}
