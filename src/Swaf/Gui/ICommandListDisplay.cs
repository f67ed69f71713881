using Swaf.Config;
using Swaf.Container;
using Swaf.Gui;

namespace Swaf.Gui
{
    /// <summary>
    /// Command display controls assume that they can access the entire command set
    /// provided by the commandmManager.
    /// 
    /// Each item in the display takes a serializable element.
    /// </summary>
    public interface ICommandListDisplay : IGuiWidget
    {
        /// <summary>Top level moethod that performs all formatting work.</summary>
        /// <param name="cmd">The current command to that will be entered into the display.</param>
        void addCommand(ICommand cmd);
    }
}
