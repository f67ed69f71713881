/*
 * Keeps a widget's id, class name, parent process ids and a lazily created map of saved property
 * values. saveControlState copies readable and writable properties into that map by name, and
 * getControlState writes matching entries back onto a control. A property that throws during
 * either copy is skipped.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Swaf.Container;

namespace Swaf.Gui
{
    [Serializable]
    public class WidgetOfflineState
    {
        protected IMap m_state;
        public string Id;
        public string FullyQualifiedClassName;
        public BizProcWidgetType BizProcWidgetType;

        protected List<string> m_parentBizProcIds = new List<string>();
        public WidgetOfflineState(string widgetId, string widgetFullyQualifiedClassName)
        {
            Id = widgetId;
            FullyQualifiedClassName = widgetFullyQualifiedClassName;
        }

        public List<string> ParentBizProcIds
        {
            get { return m_parentBizProcIds; }
            
        }
        public void setParentBizProcIds(string parentBizProcIds)
        {
            // The list is always replaced. A null or empty string leaves it empty, and "a,b" gives
            // "a" and "b"; no trimming is done, so "a, b" gives " b".
            m_parentBizProcIds = new List<string>();
            if (!Cmn.IsEmpty(parentBizProcIds))
            {
                string[] ids = parentBizProcIds.Split(new char[] { ',' });
                ParentBizProcIds.AddRange(ids);
            }
        }

        public IMap State
        {
            get
            {
                // Created on first access, so State is never null.
                if (m_state == null) m_state = new FlexiMap();
                return m_state;
            }
        }
        public void saveControlState(object ctl)
        {
            PropertyInfo[] properties = ctl.GetType().GetProperties();
            foreach (PropertyInfo prop in properties)
            {
                try
                {
                    // Properties declared by types whose namespace begins with "System." are
                    // skipped, as are read-only or write-only ones, so only properties declared by
                    // other types are saved.
                    if (!(prop.DeclaringType.FullName.StartsWith("System.")) && (prop.CanRead && prop.CanWrite))
                        State[prop.Name] = prop.GetValue(ctl, null);
                }
                catch (Exception ex)
                {
                }
            }
        }
        /// <summary>
        /// Returns true when saved values were put back into the control.
        /// </summary>
        public bool getControlState(object ctl)
        {
            bool restored = false;
            PropertyInfo[] properties = ctl.GetType().GetProperties();
            foreach (PropertyInfo prop in properties)
            {
                try
                {
                    // Only names present in the map are restored; the result is true if at least
                    // one property was set.
                    if ((State.containsField(prop.Name)) && (prop.CanRead && prop.CanWrite))
                    {
                        prop.SetValue(ctl, ((INameAddressSupport)State).get(prop.Name), null);
                        restored = true;
                    }
                }
                catch (Exception ex)
                {
                }
            }
            return restored;
        }
    }
}
