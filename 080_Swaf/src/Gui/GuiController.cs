using Swaf.BizRule;
using Swaf.BizObj;

namespace Swaf.Gui
{
    public interface IActionParameter
    {
        string DisplayName { get; }
        object Value { get; }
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
        /// <summary>
        /// Explicit values keep stored or configured numbers stable if members are reordered.
        /// </summary>
        none = 0,
        forParent = 1,
        fullData = 2,
        // The parent bizproc is created when it is missing; none of the above says that.
        Create = 3
    }
}
