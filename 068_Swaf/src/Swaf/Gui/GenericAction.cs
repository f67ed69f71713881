/*
 * Holds an action's runtime state (enabled flag, availability, operation states and parameter
 * options) and raises ActionChanged with the kind of change whenever a setter alters it. Each
 * constructor wires exactly one of three callbacks: a plain trigger, a trigger taking a parameter,
 * or a trigger returning a bool. The trigger overloads dispatch to whichever callback is set.
 * Availability and Enabled share the enabled flag, so setting one can change what the other
 * reports.
 */
using System.Collections;
using System.Runtime.CompilerServices;

namespace Swaf.Gui {
    public class GenericAction : IAction, IDescriptive {
        #region Constructors

        protected string m_id;
        protected IBusinessProcess m_parentProcess;
        protected bool m_enabled;
        protected ActionAvailability m_availability;
        protected IList m_states;
        protected string m_currentState;
        protected bool m_allowOpenParams;
        protected IList m_validParams;
        protected object m_currentParam;

        protected ActionTrigger m_basicTrigger;
        protected ActionParamTrigger m_paramTrigger;
        protected BoolActionTrigger m_boolTrigger;

        /// <summary>
        /// Listeners are called synchronously from each setter below; the add and remove accessors
        /// are synchronized on this instance.
        /// </summary>
        private ActionChanged m_actionChanged;

        public GenericAction(string id, bool enabled, ActionTrigger basicTrigger,
            IBusinessProcess parentProcess) {
            m_id = id;
            m_parentProcess = parentProcess;
            m_enabled = enabled;
            m_states = new ArrayList();
            m_validParams = new ArrayList();
            m_basicTrigger = basicTrigger;
        }

        /// <summary>
        /// The dummy bool's value is never read; it only separates this overload from the first
        /// one.
        /// </summary>
        public GenericAction(string id, bool enabled,
            bool dummyToIndicateBoolActionTrigger, BoolActionTrigger basicTrigger,
            IBusinessProcess parentProcess) {
            m_id = id;
            m_parentProcess = parentProcess;
            m_enabled = enabled;
            m_states = new ArrayList();
            m_validParams = new ArrayList();
            m_boolTrigger = basicTrigger;
        }

        /// <summary>
        /// This overload and the next leave ParentProcess null; here the operationStates array
        /// itself becomes States, so that list has fixed size until replaced through the setter.
        /// </summary>
        public GenericAction(string id, bool enabled,
            string currentState, ActionTrigger basicTrigger, params string[] operationStates) {
            m_id = id;
            m_enabled = enabled;
            m_currentState = currentState;
            m_states = operationStates;
            m_validParams = new ArrayList();
            m_basicTrigger = basicTrigger;
        }

        public GenericAction(string id, bool enabled, bool allowOpenParams,
            ActionParamTrigger paramTrigger, params object[] validParams) {
            m_id = id;
            m_enabled = enabled;
            m_allowOpenParams = allowOpenParams;
            // The params array is stored as is, so ValidParameterOptions has fixed size until
            // replaced through its setter.
            m_validParams = validParams;
            m_states = new ArrayList();
            m_paramTrigger = paramTrigger;
        }

        public GenericAction(string id, bool enabled, bool allowOpenParams,
            IBusinessProcess parentProcess, ActionParamTrigger paramTrigger,
            params object[] validParams) {
            m_id = id;
            m_enabled = enabled;
            m_allowOpenParams = allowOpenParams;
            m_validParams = validParams;
            m_parentProcess = parentProcess;
            m_states = new ArrayList();
            m_paramTrigger = paramTrigger;
        }

        #endregion

        #region IAction Members

        public IList States {
            get { return m_states; }
            set {
                m_states = value;
                if(m_actionChanged != null) {
                    m_actionChanged(this, ActionChangeType.State);
                }
            }
        }

        /// <summary>
        /// The parameter trigger wins over the other two; the result is true unless the bool
        /// trigger ran, and also true when no trigger is set.
        /// </summary>
        public bool trigger(object parameter) {
            bool ret = true;
            if(m_paramTrigger != null) {
                m_paramTrigger(parameter);
            } else if(m_basicTrigger != null) {
                m_basicTrigger();
            } else if (m_boolTrigger != null) {
                ret = m_boolTrigger();
            }

            return ret;
        }

        /// <summary>
        /// Ignores the parameter trigger, so an action built with only an ActionParamTrigger does
        /// nothing here and still returns true.
        /// </summary>
        public bool trigger() {
            bool ret = true;
            if(m_basicTrigger != null) {
                m_basicTrigger();
            } else if(m_boolTrigger != null) {
                ret = m_boolTrigger();
            }

            return ret;
        }

        public event ActionChanged ActionChanged {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_actionChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_actionChanged -= value; }
        }

        public bool AllowsOpenParameters {
            get { return m_allowOpenParams; }
            set {
                m_allowOpenParams = value;
                if(m_actionChanged != null) {
                    m_actionChanged(this, ActionChangeType.Parameter);
                }
            }
        }

        #endregion

        #region IDescriptiveBase Members

        /// <summary>
        /// Name fields default to empty strings, so their getters return empty rather than null
        /// until set.
        /// </summary>
        protected string m_name = "";
        public string Id {
            get { return m_id; }
        }

        public virtual string ShortName {
            get { return m_name; }
            set { m_name = value; }
        }

        protected string m_description = "";
        public virtual string Description {
            get { return m_description; }
            set { m_description = value; }
        }

        protected string m_mediumName = "";
        public virtual string MediumName {
            get { return m_mediumName; }
            set { m_mediumName = value; }
        }

        #endregion

        #region IAction Members

        public bool Enabled {
            get { return m_enabled; }
            set {
                m_enabled = value;
                if(m_actionChanged != null) {
                    m_actionChanged(this, ActionChangeType.Enable);
                }
            }
        }

        /// <summary>
        /// With no explicit availability (Unknown) the value follows Enabled; once set, it no
        /// longer tracks later Enabled changes. E.g. after Availability is set to Enabled, setting
        /// Enabled to false still reports Enabled here.
        /// </summary>
        public ActionAvailability Availability {
            get {
                if(m_availability == ActionAvailability.Unknown) {
                    if(!m_enabled) {
                        return ActionAvailability.Disabled;
                    } else {
                        return ActionAvailability.Enabled;
                    }
                }
                return m_availability;
            }
            set {
                m_availability = value;
                // Any value other than Enabled turns the enabled flag off, so setting Unknown
                // makes the getter report Disabled.
                m_enabled = (m_availability == ActionAvailability.Enabled);
                if(m_actionChanged != null) {
                    m_actionChanged(this, ActionChangeType.Availability);
                }
            }
        }

        public IList ValidParameterOptions {
            get { return m_validParams; }
            set {
                m_validParams = value;
                if(m_actionChanged != null) {
                    m_actionChanged(this, ActionChangeType.Parameter);
                }
            }
        }

        /// <summary>
        /// Raises the same State change kind as the States setter.
        /// </summary>
        public string CurrentOperationState {
            get { return m_currentState; }
            set {
                m_currentState = value;

                if(m_actionChanged != null) {
                    m_actionChanged(this, ActionChangeType.State);
                }
            }
        }

        /// <summary>
        /// Raises a Parameter change, the same kind raised by ValidParameterOptions and
        /// AllowsOpenParameters.
        /// </summary>
        public object CurrentParameterOption {
            get { return m_currentParam; }
            set {
                m_currentParam = value;
                if(m_actionChanged != null) {
                    m_actionChanged(this, ActionChangeType.Parameter);
                }
            }
        }

        public IBusinessProcess ParentProcess {
            get { return m_parentProcess; }
        }

        #endregion
    }
}
