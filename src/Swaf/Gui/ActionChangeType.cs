using System;

namespace Swaf.Gui
{
    /// <summary>
    /// Action state changes that would be interesting to listen for.
    /// </summary>
    public enum ActionChangeType
    {
        /// <summary>The action can be triggered.</summary>
        Enabled,

        /// <summary>The action's operation state has changed.</summary>
        OperationState,

        /// <summary>The action's option set has changed.</summary>
        ParameterOptions,

        /// <summary>The action is display toggle state has changed.</summary>
        Availability,
    }
}
