/*
 * GenericAction holds a GUI action's identity, display names, enabled and availability state,
 * operation states and parameter options, and runs a delegate when triggered. Each constructor
 * sets only one of the three trigger fields, and trigger calls the first non-null one in a fixed
 * order. Setters for observable state raise ActionChanged with a change type so listeners can
 * refresh. The name and description setters raise nothing.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Swaf.Gui {
	public class GenericAction : IAction, IDescriptive {
		protected string m_id;
		protected IBusinessProcess m_parentProcess;
		protected string m_name = "";
		protected string m_mediumName = "";
		protected string m_description = "";
		protected ActionAvailability m_availability = ActionAvailability.notSet;
		protected bool m_enabled;
		protected IList m_states = null;
		protected string m_currentState = null;
		protected bool m_allowOpenParams = false;
		protected IList m_validParams = null;
		protected object m_currentParam = null;
		protected ActionTrigger m_basicTrigger = null;
		protected ActionParamTrigger m_paramTrigger = null;
		protected BoolActionTrigger m_boolTrigger = null;
        /// <summary>
        /// Backing delegate for ActionChanged; it is null until a handler is added, which is why
        /// every raising setter checks it first.
        /// </summary>
        private ActionChanged m_actionChanged;

        // constructors

		public GenericAction(string id, bool enabled, ActionTrigger basicTrigger, IBusinessProcess parentProcess) {
			m_id = id;
			m_parentProcess = parentProcess;
			m_enabled = enabled;
			m_states = new ArrayList();
			m_validParams = new ArrayList();
			m_basicTrigger = basicTrigger;
		}


        // different bool signature, so it won't confuse it with other constructors by having to place an
        // "as ActionTrigger" cast in the caller
		public GenericAction(string id, bool enabled, bool dummyToIndicateBoolActionTrigger, BoolActionTrigger basicTrigger,
			IBusinessProcess parentProcess) {
			m_id = id;
			m_parentProcess = parentProcess;
			m_enabled = enabled;
			m_states = new ArrayList();
			m_validParams = new ArrayList();
			m_boolTrigger = basicTrigger;
		}

		/// <summary>
		/// The params array itself becomes m_states, so States is a fixed-size IList here. No
		/// parent process is set, so ParentProcess returns null.
		/// </summary>
		public GenericAction(string id, bool enabled, string currentState,
			ActionTrigger basicTrigger, params string[] operationStates) {
			m_id = id;
			m_enabled = enabled;
			m_currentState = currentState;
			m_states = operationStates;
			m_validParams = new ArrayList();
			m_basicTrigger = basicTrigger;
		}

		/// <summary>
		/// The params array becomes m_validParams directly. ParentProcess stays null; the next
		/// overload is the same but also takes a parent process.
		/// </summary>
		public GenericAction(string id, bool enabled, bool allowOpenParams,
			ActionParamTrigger paramTrigger, params object[] validParams) {
				m_id = id;
				m_enabled = enabled;
				m_allowOpenParams = allowOpenParams;
				m_validParams = validParams;
				m_states = new ArrayList();
				m_paramTrigger = paramTrigger;
			}
		public GenericAction(string id, bool enabled, bool allowOpenParams, IBusinessProcess parentProcess,
			 ActionParamTrigger paramTrigger, params object[] validParams) {
				m_id = id;
				m_enabled = enabled;
				m_allowOpenParams = allowOpenParams;
				m_validParams = validParams;
				m_parentProcess = parentProcess;
				m_states = new ArrayList();
				m_paramTrigger = paramTrigger;
			}

        // properties
		public IList States {
			get {
				return m_states;
			}
			set {
				m_states = value;
				if (m_actionChanged != null)
					m_actionChanged(this, ActionChangeType.OperationState);
			}
		}

		/// <summary>
		/// The checks run in a fixed order: param trigger, then basic, then bool. Only the param
		/// trigger receives the parameter. The result is true unless a bool trigger returns false,
		/// and with no trigger set this does nothing and returns true.
		/// </summary>
		public bool trigger(object parameter) {
			bool ret = true;
			if (m_paramTrigger != null)
				m_paramTrigger(parameter);
			else if (m_basicTrigger != null)
				m_basicTrigger();
			else if (m_boolTrigger != null)
				ret = m_boolTrigger();
			return ret;
		}

		/// <summary>
		/// The param trigger is never consulted here. An action built only with one does nothing
		/// and returns true.
		/// </summary>
		public bool trigger() {
			bool ret = true;
			if (m_basicTrigger != null)
				m_basicTrigger();
			else if (m_boolTrigger != null)
				ret = m_boolTrigger();
			return ret;
		}

        // implement interfaces
		public event Gui.ActionChanged ActionChanged {
			// Synchronized locks the instance, so concurrent add and remove calls don't lose
			// handlers while combining.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				m_actionChanged = (ActionChanged)Delegate.Combine(m_actionChanged, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				m_actionChanged = (ActionChanged)Delegate.Remove(m_actionChanged, value);
			}
		}

		public bool AllowsOpenParameters {
			get {
				return m_allowOpenParams;
			}
			set {
				m_allowOpenParams = value;
				if (m_actionChanged != null)
					m_actionChanged(this, ActionChangeType.ParameterOptions);
			}
		}

		public string Id {
			get {
				return m_id;
			}
		}

		/// <summary>
		/// ShortName, Description and MediumName are virtual for subclasses and raise no change
		/// event.
		/// </summary>
		public virtual string ShortName {
			get {
				return m_name;
			}
			set {
				m_name = value;
			}
		}

		public virtual string Description {
			get {
				return m_description;
			}
			set {
				m_description = value;
			}
		}

		public virtual string MediumName {
			get {
				return m_mediumName;
			}
			set {
				m_mediumName = value;
			}
		}

		public bool Enabled {
			get {
				return m_enabled;
			}
			set {
				m_enabled = value;
				if (m_actionChanged != null)
					m_actionChanged(this, ActionChangeType.Enabled);
			}
		}

		public ActionAvailability Availability {
			get {
				// While availability was never set explicitly, it is derived from m_enabled; for
				// example, Enabled = false yields disabled.
				if (m_availability == ActionAvailability.notSet)
					return (m_enabled) ? ActionAvailability.enabled : ActionAvailability.disabled;
				return m_availability;
			}
			set {
				m_availability = value;
				// Any value other than enabled clears m_enabled, including notSet, after which the
				// getter reports disabled. The Enabled setter does not reset m_availability, so
				// once Availability is set, later Enabled changes no longer affect this getter.
				m_enabled = m_availability == ActionAvailability.enabled;
				if (m_actionChanged != null)
					m_actionChanged(this, ActionChangeType.Availability);
			}
		}

		public IList ValidParameterOptions {
			get {
				return m_validParams;
			}
			set {
				m_validParams = value;
				if (m_actionChanged != null)
					m_actionChanged(this, ActionChangeType.ParameterOptions);
			}
		}

		public string CurrentOperationState {
			get {
				return m_currentState;
			}
			set {
				// This raises the same OperationState change type as the States setter.
				m_currentState = value;
				if (m_actionChanged != null)
					m_actionChanged(this, ActionChangeType.OperationState);
			}
		}

		public object CurrentParameterOption {
			get {
				return m_currentParam;
			}
			set {
				// This shares the ParameterOptions change type with ValidParameterOptions and
				// AllowsOpenParameters, so listeners can't tell which of the three changed.
				m_currentParam = value;
				if (m_actionChanged != null)
					m_actionChanged(this, ActionChangeType.ParameterOptions);
			}
		}

		public IBusinessProcess ParentProcess {
			get {
				return m_parentProcess;
			}
		}
	}
}
