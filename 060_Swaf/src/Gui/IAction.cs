/*
 * A user action owned by a business process. It exposes enablement, availability, states, an
 * operation state and parameter options, and triggers with or without a parameter, returning bool.
 * The ActionChanged event carries change notices.
 */
using System.Collections;
using Swaf;
using Swaf.BizRule;

namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for IAction.
	/// </summary>
	public interface IAction : IDescriptive
	{
		IBusinessProcess ParentProcess { get;	}

		event ActionChanged ActionChanged;

		string Id { get;}

		bool Enabled {get;}
		ActionAvailability Availability {get;}
		IList States {get;}

		string CurrentOperationState { get;}

		bool AllowsOpenParameters {get;}
		IList ValidParameterOptions {get;}
		object CurrentParameterOption {get;}

		bool trigger();
		bool trigger(object parameter);
	}
}
