/*
 * Extends FlexiMap with value overrides that apply only while an application macro has a given
 * value. addOverrides turns an XML element carrying an on="macro=value" attribute into a
 * Condition, which holds its own FlexiMap built from that element. get checks the conditions in
 * the order they were added. It returns the value from the first condition that is currently true
 * and contains the name, and otherwise falls back to the base map. Conditions are evaluated on
 * every get, so a macro change takes effect without reloading the map.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using System.Xml;
using System.Collections.Generic;

namespace Swaf.Container
{

    [Serializable()]
    public class ConditionalFlexiMap : FlexiMap
    {
        protected List<Condition> m_overrides = null;
        

        public ConditionalFlexiMap()
            : base()
        {
        }


        public ConditionalFlexiMap(IDictionary map)
            : base(map)
        {
        }

        public ConditionalFlexiMap(IDictionary map, bool reuseMap)
            : base(map, reuseMap)
        {
        }

        public ConditionalFlexiMap(string xml)
            : base(xml)
        {
        }

        public ConditionalFlexiMap(XmlElement xml)
            : base(xml)
        {
        }


        public ConditionalFlexiMap(Uri xmlLocation)
            : base(xmlLocation)
        {
        }

        public ConditionalFlexiMap(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        public override object get(string nameAddress, params object[] infoArgs)
        {
            if (m_overrides != null)
            {
                // First match wins: if two true conditions define the same name, the one added
                // earlier supplies the value.
                foreach (Condition cond in m_overrides)
                    if (cond.IsTrue && cond.Values.containsField(nameAddress))
                        return cond.Values.get(nameAddress, infoArgs);
            }
            return base.get(nameAddress, infoArgs);
        }

        /// <summary>
        /// Add property value overrides.
        /// </summary>
        public void addOverrides(XmlElement el)
        {
            if (m_overrides == null)
                m_overrides = new List<Condition>();

            // E.g. on="env=prod" gives macro "env" and value "prod". An element whose attribute
            // splits into other than two parts, such as "a=b=c", is ignored, as is one with no
            // attribute.
            String on = el.GetAttribute("on");
            if (!Cmn.IsEmpty(on))
            {
                String[] args = on.Split('=');
                if (args.Length == 2)
                    m_overrides.Add(new Condition(args[0], args[1], el));
            }

        }

        protected class Condition
        {
            public string MacroName;
            public string Value = null;
            public FlexiMap Values;

            public Condition(String macName, String val, XmlElement el)
            {
                MacroName = macName;
                Value = val;
                Values = new FlexiMap(el);
            }

            public bool IsTrue
            {
                get
                {
                    // The macro is looked up through the current application's resource manager
                    // each time. An undefined macro matches only a null Value. Otherwise the
                    // comparison ignores case, so a macro value "PROD" matches "prod".
                    IApplication app = Application.currentApp;
                    string resValue = app.resMgr.getMacro(MacroName);
                    if (resValue == null)
                        return (Value == null);
                    else
                        return String.Compare(resValue, Value, true) == 0;
                }
            }
        }

    }
}
