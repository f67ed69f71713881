/*
 * Declares GUI contracts: action parameters pairing a display name with a value, a widget factory
 * building objects from a type name, option text and business object, a localizer giving a widget
 * its page name, and levels of dependency on a parent bizproc.
 */
using Swaf.BizRule;
using Swaf.BizObj;

namespace Swaf.Gui
{
    public interface IActionParameter
    {
        string DisplayName { get; }
        object Value { get; }
    }

    public class GenericActionParam : IActionParameter
    {
        private string m_displayName;
        private object m_value;

        /// <summary>
        /// With only a display name given, that same string also serves as the value.
        /// </summary>
        public GenericActionParam(string displayName) : this(displayName, displayName) { }
        public GenericActionParam(string displayName, object value)
        {
            m_displayName = displayName;
            m_value = value;
        }
        public string DisplayName { get { return m_displayName; } }
        public object Value { get { return m_value; } }
    }

    public interface IWidgetFactory
    {
        object createWidget(string typeName, string optionInfo, IBizObj context);
    }

	public interface IGuiWidgetLocalizer
	{
		string calcPageName(IGuiWidget widget);
	}

    public enum ParentBizProcDependency
    {
        none = 0,
        forParent = 1,
        fullData = 2,
        // The parent bizproc is created when it is missing; none of the above says that.
        Create = 3
    }
}
