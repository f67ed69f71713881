using System.Collections;

namespace Swaf.Gui
{
    ///<summary>An operation of a business process that can be triggered from the display.</summary>
    public interface IAction : IDescriptive
    {
        /// <summary>
        /// The process that owns the action.
        /// </summary>
        IBusinessProcess ParentProcess { get; }

        /// <summary>
        /// Raised when a state of the action changes, so views can refresh.
        /// </summary>
        event ActionChanged ActionChanged;

        /// <summary>
        /// Identifies the action.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// True when the action can be triggered.
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// How the action is shown.
        /// </summary>
        ActionAvailability Availability { get; }

        /// <summary>
        /// The operation states the action can have.
        /// </summary>
        IList States { get; }

        /// <summary>
        /// The action's current operation state.
        /// </summary>
        string CurrentOperationState { get; }

        /// <summary>
        /// True when parameters outside ValidParameterOptions are accepted.
        /// </summary>
        bool AllowsOpenParameters { get; }

        /// <summary>
        /// The allowed parameter values.
        /// </summary>
        IList ValidParameterOptions { get; }

        /// <summary>
        /// The parameter value currently selected.
        /// </summary>
        object CurrentParameterOption { get; }

        /// <summary>
        /// Triggers the action; the return value reports the result.
        /// </summary>
        bool trigger();

        /// <summary>
        /// Triggers the action with a parameter.
        /// </summary>
        bool trigger( object parameter );
    }
}
