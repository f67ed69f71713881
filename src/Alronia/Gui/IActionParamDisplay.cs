using Swaf.Gui;
using Swaf.BGuid;

namespace Alronia.Gui
{
    /// <summary>
    /// A display interface for a widget whose job is to collect input
    /// for an action.  
    /// </summary>
    public interface IActionParamDisplay
    {
        /// <summary>
        /// Must be called before getActionParam so the widget knows which action the input is for.
        /// </summary>
        void setupForAction(IAction action);
        object getActionParam();
    }        
}
