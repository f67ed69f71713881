/*
 * Marks a property or method with a localization key, empty by default, and with KeyIsPropName,
 * which stays false unless the two-argument constructor sets it.
 */
using System;


namespace Swaf.Gui
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class LocalizationAttribute : Attribute
    {
        public LocalizationAttribute() { }
        public LocalizationAttribute(String key)
        {
            Key = key;
        }

        public LocalizationAttribute(String key, bool isPropName)
        {
            Key = key;
            KeyIsPropName = isPropName;
        }

        public String Key = "";
        public bool KeyIsPropName = false;
    }
}
