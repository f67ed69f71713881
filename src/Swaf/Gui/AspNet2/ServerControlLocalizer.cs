using System;
using System.Collections.Generic;
using System.Linq;
using Swaf.BizObj;
using Swaf.BizRule;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;
using System.Collections;
using Swaf;
using Swaf.Container;

namespace Swaf.Gui.AspNet2 {
    /// <summary>
    /// Used to localize server controls.
    /// </summary>
    public class ServerControlLocalizer {

        /// <summary>
        /// Helper class for LocalizationInfo.
        /// </summary>
        public class PropertyLocalizationInfo {
            /// <summary>
            /// Property to localize.
            /// </summary>
            public PropertyInfo Property;

            /// <summary>
            /// Indicates wether the property contains human readable text.  Properties that are
            /// not human readable are properties such as a validation group.
            /// </summary>
            public bool HumanReadable;

            /// <summary>
            /// Creates a new PropertyLocalizationInfo instance.
            /// </summary>
            /// <param name="prop">Property to localize</param>
            /// <param name="humanReadable">Wether property value is human readable or not.</param>
            public PropertyLocalizationInfo(PropertyInfo prop, bool humanReadable) {
                this.Property = prop;
                this.HumanReadable = humanReadable;
            }
        }

        /// <summary>
        /// Localization information for a specific control type.
        /// </summary>
        public class LocalizationInfo {
            /// <summary>
            /// List of PropertyLocalizationInfo instances that relate to the desired
            /// Control type.
            /// </summary>
            public List<PropertyLocalizationInfo> Properties;

            /// <summary>
            /// Creates a new LocalizationInfo instance.
            /// </summary>
            /// <param name="ctlType">Control type to relate information to.</param>
            /// <param name="childItemsProp">Prop to get child items from.</param>
            /// <param name="childItemsLocalName">Prop to get local name from of child items.</param>
            /// <param name="childKey">Prop used to get a unique key for the child item in question.</param>
            /// <param name="recurse">Prop used to get the child items children.</param>
            public LocalizationInfo(Type ctlType, PropertyInfo childItemsProp, PropertyInfo childItemsLocalName, PropertyInfo childKey, PropertyInfo recurse) :
                this(ctlType) {
                ChildItemsProperty = childItemsProp;
                ChildItemLocalName = childItemsLocalName;
                ChildItemKey = childKey;
                ChildItemRecurse = recurse;
            }

            /// <summary>
            /// Control type to relate information to.
            /// </summary>
            public Type CtlType = null;

            /// <summary>
            /// PropertyInfo used to get any child items specific to this information.
            /// </summary>
            public PropertyInfo ChildItemsProperty = null;

            /// <summary>
            /// PropertyInfo used to set the name of a child item	
            /// </summary>
            public PropertyInfo ChildItemLocalName = null;

            /// <summary>
            /// Creates a new LocalizationInfo instance.
            /// </summary>
            /// <param name="ctlType">Control type to relate information to.</param>
            public LocalizationInfo(Type ctlType) {
                this.CtlType = ctlType;
                this.Properties = new List<PropertyLocalizationInfo>();
            }

            /// <summary>
            /// Creates a new LocalizationInfo instance.
            /// </summary>
            /// <param name="ctlType">Control type to relate information to.</param>
            /// <param name="requiresUnderscoreId">Wether the ctl ID of the Control must start with an underscore(
            /// for localization.
            /// </param>
            public LocalizationInfo(Type ctlType, bool requiresUnderscoreId) :
                this(ctlType) {
                RequiresUnderscoreIdToLocalize = requiresUnderscoreId;
            }

            /// <summary>
            /// Wether the ID of the control must start with an underscore in order to be localizable.
            /// </summary>
            public bool RequiresUnderscoreIdToLocalize = true;

            /// <summary>
            /// Adds a Property to be localized for a specific Control type.
            /// </summary>
            /// <param name="prop">Property instance on the Control type to localize.</param>
            /// <param name="humanReadable">Wether the property holds human readable text.</param>
            public void addProperty(PropertyInfo prop, bool humanReadable) {
                this.Properties.Add(new PropertyLocalizationInfo(prop, humanReadable));
            }

            /// <summary>
            /// Indicates wether the control should be localized with this instance.
            /// </summary>
            /// <param name="ctl">Control instance.</param>
            /// <returns>True if ctl should be localized with this instance.</returns>
            public bool IsLocalizable(Control ctl) {
                // When an underscore ID is required, ctl.ID must not be null. The caller only
                // passes controls whose ID is not empty.
                return this.CtlType.IsAssignableFrom(ctl.GetType()) && (!RequiresUnderscoreIdToLocalize || ctl.ID.StartsWith("_"));
            }

            /// <summary>
            /// Prop used to get a unique key for the child item in question.
            /// </summary>
            public PropertyInfo ChildItemKey = null;

            /// <summary>
            /// Prop used to get the child items children.
            /// </summary>
            public PropertyInfo ChildItemRecurse = null;
        }

        /// <summary>
        /// Static dictionary of localized values.  Key used is the name of UiView.
        /// </summary>
        protected static Dictionary<string, List<LocalizeAttemptInfo>> s_localizedValues;

        public static bool TrackLocalizedProperties {
            get {
                // Once the setter has run, s_setupTracking stays true, so shouldTrack is false
                // from then on and the value set earlier is kept.
                bool shouldTrack = !s_setupTracking && Cmn.IsTrue(Application.globalApp.resMgr.getMacro("TrackControlLocalization"));
                if (shouldTrack && !s_trackLocalizedProperties) TrackLocalizedProperties = true;
                else if (!s_setupTracking && !shouldTrack && s_trackLocalizedProperties) TrackLocalizedProperties = false;
                return s_trackLocalizedProperties;
            }
            set {
                s_setupTracking = true;
                // Turning tracking on creates the stores only once. Turning it off drops both, and
                // any attempts recorded so far are lost.
                if (value && s_localizedValues == null) {
                    s_localizedValues = new Dictionary<string, List<LocalizeAttemptInfo>>();
                    // s_localizationAttempts is a "UiView" list indexed by "name", and
                    // trackLocalizationAttempt looks pages up in it by page name.
                    s_localizationAttempts = Application.globalApp.bizObjMgr.createList("UiView").getIndex("name");
                }
                if (!value) {
                    s_localizedValues = null;
                    s_localizationAttempts = null;
                }
                s_trackLocalizedProperties = value;
            }
        }


        public static Dictionary<string, List<LocalizeAttemptInfo>> LocalizationAttempts {
            get { return s_localizedValues; }
        }

        public class LocalizeAttemptInfo {
            public LocalizeAttemptInfo(string key, string controlId, string propName, string defVal, String cultureName, bool localizeSuccessful) {
                Key = key;
                ControlId = controlId;
                ControlPropertyName = propName;
                DefaultValue = defVal;
                CultureName = cultureName;
                LocalizeSuccessful = localizeSuccessful;
            }
            public string Key;
            public string ControlId;
            public string ControlPropertyName;
            public string DefaultValue;
            public String CultureName;
            public bool LocalizeSuccessful;
        }

        protected static Dictionary<string, IBizObjList> s_pages;
        protected static IKeyedBizObjList s_localizationAttempts;
        protected static bool s_setupTracking = false;
        protected static bool s_trackLocalizedProperties = false;
        protected static bool s_trackDefaultCultureOnly = true;
        protected static bool s_trackOnlyNonLocalizedProperties = true;
        public IKeyedBizObjList UiViewLocalizationInfo {
            get { return s_localizationAttempts; }
        }
        protected static string s_defaultCultureName = "en-us";
        protected static string s_pageCalcNameProperty = null;
        public static string PageCalcNameProperty {
            get { return s_pageCalcNameProperty; }
            set { s_pageCalcNameProperty = value; }
        }
        protected static bool s_showCultureOnNoLocalizationHit = false;


        protected string m_pageName = null;

        public ServerControlLocalizer() {
        }

        public ServerControlLocalizer(string pageName) {
            m_pageName = pageName;
        }

        /// <summary>
        /// Static dictionary of control field locations.  Key used is Control Type.
        /// </summary>
        protected static Dictionary<Type, LocalizationInfo> s_controlFieldLocations;

        /// <summary>
        /// Accessor for s_controlFieldLocations.  Will create instance if not yet created.
        /// </summary>
        protected static Dictionary<Type, LocalizationInfo> ControlMap {
            get {
                if (s_controlFieldLocations == null) s_controlFieldLocations = new Dictionary<Type, LocalizationInfo>();
                return s_controlFieldLocations;
            }
        }

        /// <summary>
        /// Static cctor.  Adds supported control types for localization.
        /// </summary>
        static ServerControlLocalizer() {
            Type t = null;

            // s_pages caches each page's field list for the life of the process, including a null
            // result, so changes to stored fields are not seen until a restart.
            s_pages = new Dictionary<string, IBizObjList>();

            // label
            t = typeof(Label);
            ControlMap[t] = new LocalizationInfo(t);
            ControlMap[t].addProperty(t.GetProperty("Text"), true);

            // hyperlink
            t = typeof(HyperLink);
            ControlMap[t] = new LocalizationInfo(t);
            ControlMap[t].addProperty(t.GetProperty("Text"), true);

            // button
            t = typeof(IButtonControl);
            ControlMap[t] = new LocalizationInfo(t);
            ControlMap[t].addProperty(t.GetProperty("Text"), true);

            // checkbox
            t = typeof(CheckBox);
            // Check boxes are localized whatever their ID. The other control types need an ID that
            // starts with "_".
            ControlMap[t] = new LocalizationInfo(t, false);
            ControlMap[t].addProperty(t.GetProperty("Text"), true);

            // menu
            Type it = typeof(MenuItem);
            t = typeof(Menu);
            // Menus have no direct properties. Their items are localized through Items, with Value
            // as the key, Text as the value and ChildItems for recursion.
            ControlMap[t] = new LocalizationInfo(t, t.GetProperty("Items"), it.GetProperty("Text"), it.GetProperty("Value"), it.GetProperty("ChildItems"));

        }

        public void localizeControl(Control control, Page page, string parentName) {
            localizeControl(control, calculateLocalizedProperties(control), page, parentName);
        }

        public void localizeControl(Control control, LocalizationInfo info, Page page, string parentName) {

            // The empty info returned by calculateLocalizedProperties has no properties and no
            // child property, so nothing is done for it.
            if (info.Properties.Count > 0 || info.ChildItemsProperty != null) {
                IApplication app = Application.currentApp;
                string pageName = calcPageName(page);
                foreach (PropertyLocalizationInfo prop in info.Properties) {
                    // Example: parent "Main", control "_title" and property "Text" give the key
                    // "Main|_title|Text", which is looked up as the field's "fieldName".
                    string key = string.Format("{0}|{1}|{2}", parentName, control.ID, prop.Property.Name); 

                    // first get page's fields from a cache.
                    IBizObjList fieldList = null;
                    lock (s_pages) { if (!s_pages.TryGetValue(pageName, out fieldList)) s_pages[pageName] = fieldList = app.ruleMgr.execute("getUiViewControlFields", pageName).CallResults as IBizObjList; }

                    // if we found the fields, then use this key to attempt a localized value.
                    string locValue = null;
                    if (fieldList != null) {
                        IBizObj foundField = fieldList.search("fieldName", key);
                        if (foundField != null) locValue = app.resMgr.getMessage(((INameAddressSupport)foundField).get("native.textId"), null);
                    }

                    // track the localization attmept
                    if (TrackLocalizedProperties) trackLocalizationAttempt(app, page, pageName, string.Format("{0}|{1}", parentName, control.ID), key, prop.Property.GetValue(control, null) as string, locValue != null);

                    // if the miss is on culture, then hook the value
                    if (locValue == null && s_showCultureOnNoLocalizationHit && prop.HumanReadable) locValue = hookValueWithCulture(app, prop.Property.GetValue(control, null) as string);

                    // If the resolved value isn't null, then set it as the control's property value.
                    if (locValue != null) prop.Property.SetValue(control, locValue, null);

                }

                if (info.ChildItemsProperty != null) {
                    IEnumerable children = info.ChildItemsProperty.GetValue(control, null) as IEnumerable;
                    processChildItems(app, control, info, page, pageName, parentName, children);
                }
            }
        }

        public string calcPageName(Page page) {
            if (m_pageName != null) return m_pageName;
            string pageName = null;
            if (s_pageCalcNameProperty == null) {
                pageName = page.GetType().Name;
                // This drops the last 5 characters of the type name, for example "default_aspx"
                // becomes "default". A type name shorter than 5 characters throws.
                pageName = pageName.Substring(0, pageName.Length - 5);
            }
            else pageName = Cmn.callPropertyGet(page, s_pageCalcNameProperty) as string;
            return pageName;
        }

        protected string hookValueWithCulture(IApplication app, string strVal) {
            return hookValueWithCulture(app, strVal, true);
        }

        protected string hookValueWithCulture(IApplication app, string strVal, bool reallyHookValue) {
            string hookVal = null;
            if (strVal != null && strVal != "") {
                // remove culture reference, if it's there, we only use the default.
                System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex(@"^\[\w{2}-\w{2}\](.*)");
                System.Text.RegularExpressions.Match mat = rex.Match(strVal);
                if (mat.Success) strVal = mat.Groups[1].Value;
                // Example: "[en-us]Save" in a "fr-fr" culture becomes "[fr-fr] Save". With
                // reallyHookValue false it becomes just "Save".
                hookVal = reallyHookValue ? string.Format("[{0}] {1}", ((INameAddressSupport)app.resMgr.CurrentCulture).get("browserCode"), strVal) : strVal;
            }
            return hookVal;
        }

        protected void processChildItems(IApplication app, Control control, LocalizationInfo info, Page page, string pageName, string parentName, IEnumerable children) {
            if (children != null) {
                foreach (object obj in children) {

                    string key = null;

                    // An item whose key cannot be read is skipped, and so are its children,
                    // because the recursion below is never reached.
                    try {
                        // Child keys use the item's key property in place of a property name, for
                        // example "Main|menu1|home".
                        key = string.Format("{0}|{1}|{2}", parentName, control.ID, info.ChildItemKey.GetValue(obj, null));
                    }
                    catch (Exception) {
                        // error getting key, skip this item
                        continue;
                    }

                    IBizObjList fieldList = null;
                    lock (s_pages) { if (!s_pages.TryGetValue(pageName, out fieldList)) s_pages[pageName] = fieldList = app.ruleMgr.execute("getUiViewControlFields", pageName).CallResults as IBizObjList; }

                    // if we found the fields, then use this key to attempt a localized value.
                    string locValue = null;
                    if (fieldList != null) {
                        IBizObj foundField = fieldList.search("fieldName", key);
                        if (foundField != null) locValue = app.resMgr.getMessage(((INameAddressSupport)foundField).get("native.textId"), null);
                    }

                    // track the localization attmept
                    if (TrackLocalizedProperties) trackLocalizationAttempt(app, page, pageName, string.Format("{0}|{1}", parentName, control.ID), key, info.ChildItemLocalName.GetValue(obj, null) as string, locValue != null);

                    // if the miss is on culture, then hook the value
                    if (locValue == null && s_showCultureOnNoLocalizationHit) locValue = hookValueWithCulture(app, info.ChildItemLocalName.GetValue(obj, null) as string);

                    // if the value to set is not null, then set it in the child item.
                    if (locValue != null) info.ChildItemLocalName.SetValue(obj, locValue, null);

                    // process the item's children, if any.
                    if (info.ChildItemRecurse != null)
                        processChildItems(app, control, info, page, pageName, parentName, (IEnumerable)info.ChildItemRecurse.GetValue(obj, null));
                }
            }
        }

        public bool ShouldTrackPageFields {
            // By default attempts are tracked only in the built-in culture, and only when the
            // "TrackControlLocalization" macro is true.
            get { return ((!s_trackDefaultCultureOnly) || (s_trackDefaultCultureOnly && Application.currentApp.resMgr.UsingBuiltInCulture)) && Cmn.IsTrue(Application.globalApp.resMgr.getMacro("TrackControlLocalization")); }
        }

        protected void trackLocalizationAttempt(IApplication app, Page page, string pageName, string controlId, string key, string defValue, bool successful) {
            // By default only misses are recorded.
            if ((!s_trackOnlyNonLocalizedProperties || (s_trackOnlyNonLocalizedProperties && !successful)) && ShouldTrackPageFields) {
                // The shared static s_empty is used as the lock object, so all requests that
                // record attempts are serialized.
                lock (s_empty) {
                    string fieldName = "";
                    int dotAt = key.LastIndexOf('|');
                    // The field name is the text after the last "|". For "Main|_title|Text" that
                    // is "Text".
                    if (dotAt != -1) fieldName = key.Substring(dotAt + 1);
                    // track the attempt:
                    LocalizeAttemptInfo bizObjInfo = new LocalizeAttemptInfo(key, controlId, fieldName, hookValueWithCulture(app, defValue, false), ((INameAddressSupport)app.resMgr.CurrentCulture).get("browserCode").ToString(), successful);
                    List<LocalizeAttemptInfo> locList = null;
                    // add to a list, externalizing this would be mucho stupendous.
                    if (!s_localizedValues.ContainsKey(pageName)) {
                        locList = new List<LocalizeAttemptInfo>();
                        s_localizedValues[pageName] = locList;
                    }
                    else locList = s_localizedValues[pageName];
                    locList.Add(bizObjInfo);

                    // addup the attempt counter on a biz instance. 
                    IBizObj bo = s_localizationAttempts.find(pageName, false);
                    if (bo == null) {
                        bo = Application.globalApp.bizObjMgr.create("UiView");
                        ((INameAddressSupport)bo).put("name", pageName);
                        ((INameAddressSupport)bo).put("title", page.Title);
                        ((IList)s_localizationAttempts).Add(bo);
                    }
                    // add the field if it isn't already here.
                    if (bo != null) {
                        // Example: controlId "Main|_title" and field "Text" give the key
                        // "Main|_title|Text". Each such field is added only once per view.
                        string fKey = controlId + "|" + fieldName;
                        IKeyedBizObjList fl = ((IBizObjList)((INameAddressSupport)bo).get("fields")).getIndex("fieldName");
                        IBizObj f = fl.find(fKey, false);
                        if (f == null) {
                            f = Application.globalApp.bizObjMgr.create("UiControlField");
                            ((INameAddressSupport)f).put("viewName", pageName);
                            ((INameAddressSupport)f).put("fieldName", fKey);
                            ((INameAddressSupport)f).put("native.text", defValue);
                            ((IList)fl).Add(f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is the shared result for controls that cannot be localized. It must keep an empty
        /// property list and a null child property.
        /// </summary>
        protected static LocalizationInfo s_empty = new LocalizationInfo(null);
        public LocalizationInfo calculateLocalizedProperties(Control control) {
            IApplication app = Application.currentApp;
            LocalizationInfo li = null;
            // Lookup runs only for controls with an ID, and only in a non-built-in culture or
            // while tracking is on.
            if (app != null && !Cmn.IsEmpty(control.ID) && (!app.resMgr.UsingBuiltInCulture || (app.resMgr.UsingBuiltInCulture && TrackLocalizedProperties))) {
                Type ctlType = control.GetType();
                // The first matching entry wins, so which one is used when several match depends
                // on the dictionary's enumeration order.
                foreach (var pair in s_controlFieldLocations) {
                    if (pair.Value.IsLocalizable(control)) {
                        li = pair.Value;
                        break;
                    }
                }
            }
            return li == null ? s_empty : li;
        }
    }
}
