using System;
using System.Collections;
using System.Text;
using System.Reflection;
using System.Web;
using System.Web.UI;
using Swaf.Security;

namespace Swaf.Gui.AspNet2
{
    /// <summary>
    /// Calls a method or property on the host control through reflection, using a localized string
    /// in its place when one is found.
    /// </summary>
    public abstract class BaseCallerPageContent : ServerControlLocalizer
    {
        private string m_name;
        private MethodInfo m_method = null;
        private PropertyInfo m_prop = null;
        protected string m_localizationKey = null;
        protected PropertyInfo m_nameProperty = null;
        protected IList m_methodParams;
        public static bool DevMode 
        { 
            get { return s_devMode; }
            set { s_devMode = value; } 
        }
        protected static bool s_devMode = true;
        
        protected void setupMethodInfo(Type objType, string methodName, string paramInfo)
        {
            m_name = methodName;
            // Only the first member with this name is used; for an overloaded method that is
            // whichever one reflection lists first.
            MemberInfo[] objs = objType.GetMember(methodName);
            MemberInfo obj = null;
            if (objs != null && objs.Length > 0)
            { 
                obj = objs[0];
                if (obj.MemberType == MemberTypes.Method)
                {    
                    m_method = obj as MethodInfo;
                    m_methodParams = processCallParams(paramInfo);
                }
                else if (obj.MemberType == MemberTypes.Property)
                {
                    m_prop = obj as PropertyInfo;
                }

                // Check for a localization attribute
                object[] attrs = obj.GetCustomAttributes(typeof(LocalizationAttribute), true);
                if (attrs != null && attrs.Length > 0 && attrs[0] is LocalizationAttribute && Application.globalApp != null)
                {
                    LocalizationAttribute la = (LocalizationAttribute)attrs[0];
                    m_localizationKey = la.Key;
                    
                    // Check for localization key to be a property name, if so save the property info for later lookups
                    if (la.KeyIsPropName)
                    {
                        m_nameProperty = objType.GetProperty(la.Key);
                        m_localizationKey = "";
                    }
                }
            }
        }
        
        protected bool ValidCall { get { return m_method != null || m_prop != null; } }

        protected bool shouldLocalize(object parent)
        {
            return (m_localizationKey != null);
        }

        /// <summary>
        /// The parent is always a user control.
        /// </summary>
        /// <param name="parent">A user control</param>
        /// <param name="p1"></param>
        /// <param name="p1Type"></param>
        /// <returns></returns>
        protected object call(IHtmlControlHost parent, object p1, Type p1Type)
        {
            UserControl userControl = (UserControl)parent;
            object result = null;
            bool localized = true;
            IApplication app = Swaf.Application.currentApp;
            string pageName = "";

            // Get ready to try to make into a local method
            string visibleName = m_name;
            string locKey = m_localizationKey;
            // If not blank or null, then we can try localizing
            if (shouldLocalize(parent))
            {
                pageName = calcPageName(userControl.Page);

                // We auto generate the local name to be 'unique' across the app
                if (locKey == "")
                {
                    if (m_nameProperty != null)
                    {
                        // use a property to get the correct localization key
                        visibleName = m_nameProperty.GetValue(parent, null).ToString();
                    }
                    // Generated key: page.parentId.widgetId.name, e.g. "home.main.w1.Title".
                    locKey = string.Format("{0}.{1}.{2}.{3}", pageName, userControl.Parent.ID, parent.WidgetId, visibleName);
                    
                }
                result = app.resMgr.getMessage(locKey, null, new object[0]);
                if (result == null)
                {
                    app.Log.println("Localization: Unable to find key: {0}", locKey);
                    localized = false;
                };
            }

            // If we are not localizing or the localization is not found, call the method or property.
            // We need to know if the method returns a string or not.
            if (result == null)
            {
                if (m_method != null)
                {
                    ParameterInfo[] paramInfo = m_method.GetParameters();
                    object[] parameters = new object[paramInfo.Length];
                    int i = 0;
                    foreach (ParameterInfo p in paramInfo)
                    {
                        // Check to see if the first parameter is one of a param type (ie name of base page or referenced control type)
                        Type paramType = p.ParameterType;
                        
                        // A parameter that can take p1 gets p1; every other parameter is built
                        // from the text value at the same position in m_methodParams.
                        if (paramType.IsAssignableFrom(p1Type))    // p1Type won't always be pageType, i.e., if it is null
                        {
                            if (p1 == null) return null;	// We are using closed curry methods so don't call with null object on the left
                            parameters[i] = p1;
                        }
                        else parameters[i] = Cmn.createType(paramType, (string)m_methodParams[i]);
                        i++;
                    }
                    result = m_method.Invoke(parent, parameters);
                }
                else if (m_prop != null)
                {                      
                    result = m_prop.GetValue(parent, null);
                }
            }
            if (shouldLocalize(parent) && ServerControlLocalizer.TrackLocalizedProperties)
            {
                trackLocalizationAttempt(app, userControl.Page, pageName, userControl.Parent.ID + "." + parent.WidgetId, locKey, (result == null) ? "" : result.ToString(), localized);
            }
            // If no localization was found, string results get the culture code in front, e.g.
            // "[fr] Save".
            if (!localized && s_showCultureOnNoLocalizationHit)
            {
                string resStr = result as string;
                if (resStr != null && resStr != "") result = string.Format("[{0}] {1}", app.resMgr.CurrentCulture.get("browserCode"), resStr);
            }
            return result;
        }

        /// <summary>
        /// Splits on commas that are not inside double quotes and drops the quote characters, e.g.
        /// a,"b,c" gives "a" and "b,c"; an empty final item is not added.
        /// </summary>
        protected IList processCallParams(string paramInfo)
        {
            IList resultParams = new ArrayList();
            if (paramInfo != null)
            {

                bool inEscape = false;
                StringBuilder sb = new StringBuilder(50);
                foreach (char c in paramInfo)
                {

                    // Comma delimits args. 
                    if (c == ',' && !inEscape)
                    {
                        resultParams.Add(sb.ToString());
                        sb.Length = 0;
                    }

                    // Note that these are NOT escape sequences, but question mark/quote markers.
                    else if (c == '\"')
                    {
                        inEscape = !inEscape;
                    }
                    else sb.Append(c);
                }
                if (sb.Length > 0) resultParams.Add(sb.ToString());
            }
            return resultParams;
        }
    }
}
