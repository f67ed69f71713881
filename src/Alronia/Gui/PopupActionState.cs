using System;
using Swaf;
using Swaf.Gui;
using System.Web;

namespace Alronia.Gui
{
    /// <summary>Supports the passing of state to hide popup windows containing HTML.</summary>
    public class PopupActionState{
        /// <summary>The action that originated the popup.</summary>
        public IAction SourceAction;
        /// <summary>Parameter to pass in URL when popup closed.</summary>
        public Object ActionParameter;
        /// <summary>
        /// ActionParameter stays null until a caller sets it.
        /// </summary>
        public PopupActionState(IAction source) {SourceAction = source;}
    }
}
