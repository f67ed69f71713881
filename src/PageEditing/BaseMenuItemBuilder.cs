/*
 * Converts site menu items between XML elements and bizobjs in both directions.
 * getBizObjFromMenuItemXml fills a bizobj from an element's attributes and child elements, and
 * parks anything that matches no field under unknownAttributes or unknownElements.
 * getMenuItemFromBizObj writes the element back, parked values included. Attribute values pass
 * through a pair of overridable hooks that escape on write and unescape on read, and the target
 * attribute is carried as the reuseWindow flag. Subclasses choose the bizobj type, the details
 * editor template and the type label, and may extend the hooks.
 */
using System;
using Swaf;
using Swaf.BizObj;
using System.Xml;
using Swaf.Security;


namespace PageEditing
{
    /// <summary>
    /// The base builder makes "SiteMenuItem" bizobjs with an empty editor template and the label
    /// "General".
    /// </summary>
    public class BaseMenuItemBuilder : IMenuItemBuilder
    {
        /// <summary>
        /// Sets type, tagName and detailsEditor first, then reads the attributes, then the child
        /// elements. A value that putValidated rejects is skipped, so the field keeps its earlier
        /// value.
        /// </summary>
        public IBizObj getBizObjFromMenuItemXml(IApplication app, XmlElement menuItem) {
            IBizObj obj = createMenuItemBizObj(app);

            obj.put("type", menuItem.Name);
            obj.put("tagName", menuItem.Name);
            obj.put("detailsEditor", DisplayTemplateName);
            
            IBizObjDefinition type = obj.type;
            foreach(XmlAttribute attrib in menuItem.Attributes) {
                // The base hook consumes target here, in any letter case, and returns false, so
                // the attribute is not also stored as a field or as an unknown attribute.
                if(!checkProcessXmlValue(app, obj, attrib.Name, attrib.Value)) {continue;}
                IBizObjField fieldDef = type.getField(attrib.Name, false);
                if(fieldDef != null) {
                    try {
                        String valFromXml = attrib.Value;
                        // The subclass hook can rewrite the value before validation. The base
                        // version turns &lt;, &gt; and &quot; back into <, > and ".
                        processMenuItemValueForBizObj(attrib.Name, ref valFromXml);
                        obj.putValidated(fieldDef.Name, valFromXml);
                    } catch(System.Exception) {
                    }
                }
                else if(String.Compare(attrib.Name, "target", true) == 0) {obj.put("reuseWindow", false);}
                else {obj.put("unknownAttributes." + attrib.Name, unescapeAttribute(attrib.Value));}
            }
            // Only element children are read; text and comment nodes are passed over.
            foreach(XmlElement childElem in menuItem.SelectNodes("*")) {
                // Children pass through the same hook with their inner XML, so a child element
                // named target also sets reuseWindow.
                if(!checkProcessXmlValue(app, obj, childElem.Name, childElem.InnerXml)) {continue;}

                // Prefixed children go into neither the fields nor unknownElements, so
                // getMenuItemFromBizObj does not write them back.
                if(childElem.Name.IndexOf(':') == -1) { //Ignore children with a namespace...
                    IBizObjField fieldDef = type.getField(childElem.Name, false);
                    if(fieldDef != null) {
                        try {
                            // Child content is stored as raw inner XML. Unlike attribute values,
                            // it does not pass through the unescape hook.
                            obj.putValidated(fieldDef.Name, childElem.InnerXml);
                        } catch(System.Exception) {
                        }
                    }
                    else {
                        obj.put("unknownElements." + childElem.Name, childElem.InnerXml);
                    }
                }
            }

            return obj;
        }

        /// <summary>
        /// This reverses processMenuItemValueForMenuItem. Only &amp;lt;, &amp;gt; and &amp;quot; are
        /// handled, so "a &amp;lt;b&amp;gt;" becomes "a &lt;b&gt;".
        /// </summary>
        protected virtual void processMenuItemValueForBizObj(String attributeName, ref String val) {
            val = unescapeAttribute(val);
        }

        /// <summary>
        /// Also applied directly to unknown attributes, which skip the overridable hook.
        /// </summary>
        static String unescapeAttribute(String val) {
            return val.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"");
        }

        /// <summary>
        /// Copies every field of the old item whose name the new bizobj also has; other fields are
        /// dropped. The new bizobj comes from this builder's createMenuItemBizObj and gets this
        /// builder's template, while newTypeName only sets type and tagName.
        /// </summary>
        public virtual IBizObj changeTypeOfBizObj(IApplication app, IBizObj menuItem, string newTypeName) {
            IBizObj newObj = createMenuItemBizObj(app);
            foreach(IBizObjField fieldDef in menuItem.type.FieldList){ 
                if(newObj.containsField(fieldDef.Name)) {newObj.put(fieldDef.Name, menuItem.get(fieldDef.Name));}
            }
            newObj.put ("type", newTypeName);
            newObj.put("tagName", newTypeName);
            newObj.put("detailsEditor", DisplayTemplateName);
            return newObj;
        }

        protected virtual bool checkProcessXmlValue(IApplication app, IBizObj itemObj, String name, String value) {
            if(String.Compare("target", name, true) == 0) {
                // An empty target means the window is reused. Any other value, such as "_blank",
                // sets reuseWindow to false.
                itemObj.put("reuseWindow", Swaf.Cmn.IsEmpty(value));
                return false; //Return false because we have already handled this attribute...
            }
            return true;
        }

        /// <summary>
        /// Writes one element, indented with padBuffer by depth + 1, with its children indented by
        /// depth + 2. The order is: unknown attributes, field attributes, target, then unknown
        /// elements and element fields. The bizobj must hold an int under depth and FlexiMaps under
        /// unknownAttributes and unknownElements.
        /// </summary>
        public string getMenuItemFromBizObj(Swaf.IApplication app, Swaf.BizObj.IBizObj userChanges, bool hasChildMenuItems) {
            bool hasElements = false;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Swaf.Cmn.padBuffer(sb, "   ", ((int)userChanges.get("depth")) + 1);

            // The tag name read in is kept unless the type was changed or no tag name is set, in
            // which case the type name becomes the tag.
            if(userChanges.isDirty("type") || Swaf.Cmn.IsEmpty(userChanges.get("tagName"))) {userChanges.put("tagName", userChanges.get("type"));}
            
            sb.Append("<").Append(userChanges.get("tagName")).Append(" ");

            Swaf.Container.FlexiMap map = (Swaf.Container.FlexiMap)userChanges.get("unknownAttributes");
            foreach(System.Collections.DictionaryEntry attribute in map) {
                // Unknown attributes are written first, escaped as fields are. Empty ones are
                // omitted.
                if(!Swaf.Cmn.IsEmpty(attribute.Value)) {sb.Append(attribute.Key).Append("=\"").Append(escapeAttribute(attribute.Value.ToString())).Append("\" ");}
            }

            // Only set fields with an XmlOut decorator are written. "attrib" ones go through the
            // hook now and are omitted when empty; "element" ones are only noted here and written
            // after the opening tag closes.
            foreach(IBizObjField field in userChanges.type.FieldList) {
                if(userChanges.isFieldSet(field.Name)) {
                    Swaf.IDecorator decorator = (Swaf.IDecorator)field.Decorators["XmlOut"];
                    if(decorator != null) {
                        if(String.Compare(decorator.Value, "attrib", true) == 0) {
                            String val = userChanges.get(field.Name).ToString();
                            processMenuItemValueForMenuItem(field.Name, ref val);
                            if(!Swaf.Cmn.IsEmpty(val)){sb.Append(field.Name).Append("=\"").Append(val).Append("\" ");}
                        }
                        else if(String.Compare(decorator.Value, "element", true) == 0) {hasElements = true;}
                    }
                }
            }
            
            // Reading turns any non-empty target into reuseWindow false, so any such target is
            // written back as _blank.
            if(Swaf.Cmn.IsFalse(userChanges.get("reuseWindow"))) {sb.Append("target=\"_blank\" ");}

            map = (Swaf.Container.FlexiMap)userChanges.get("unknownElements");
            // Without element fields, unknown elements or child menu items, the element is
            // self-closed.
            if(hasElements || hasChildMenuItems || map.Count > 0) {
                sb.AppendLine(">");
                foreach(System.Collections.DictionaryEntry element in map) {
                    Swaf.Cmn.padBuffer(sb, "   ", ((int)userChanges.get("depth")) + 2);
                    // Unknown elements are written back, without escaping, from the raw inner XML
                    // captured on read.
                    sb.AppendFormat("<{0}>{1}</{0}>\n", element.Key, element.Value);
                }

                if(hasElements) {
                    foreach(IBizObjField field in userChanges.type.FieldList) {
                        if(userChanges.isFieldSet(field.Name)) {
                            Swaf.IDecorator decorator = (Swaf.IDecorator)field.Decorators["XmlOut"];
                            if(decorator != null && String.Compare(decorator.Value, "element", true) == 0) {
                                Swaf.Cmn.padBuffer(sb, "   ", ((int)userChanges.get("depth")) + 2);
                                // Element field values are written in their string form, without
                                // escaping.
                                sb.AppendFormat("<{0}>{1}</{0}>\n", field.Name, userChanges.get(field.Name));
                            }
                        }
                    }
                }

                // With child menu items the element is left open, and this method writes no
                // closing tag for it.
                if(!hasChildMenuItems) {
                    Swaf.Cmn.padBuffer(sb, "   ", ((int)userChanges.get("depth")) + 1);
                    sb.Append("</").Append(userChanges.get("tagName")).AppendLine(">");
                }
            } else {sb.AppendLine("/>");}

            return sb.ToString();
        }

        /// <summary>
        /// Base escaping for field attribute values. SecureMenuItemBuilder runs it before adding
        /// its prefix.
        /// </summary>
        protected virtual void processMenuItemValueForMenuItem(String attributeName, ref String val) {
            val = escapeAttribute(val);
        }

        static String escapeAttribute(String val) {
            // Only <, > and " are escaped. Other characters pass through unchanged.
            return val.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Empty in the base, so base items get an empty detailsEditor.
        /// </summary>
        public virtual  string DisplayTemplateName {get {return "";}}

        /// <summary>
        /// Used both when reading and by changeTypeOfBizObj, so an override decides the bizobj type
        /// of every item this builder makes.
        /// </summary>
        public virtual IBizObj createMenuItemBizObj(Swaf.IApplication app) {
            return app.bizObjMgr.create("SiteMenuItem");
        }

        public virtual string MenuItemType {get {return "General";}}
    }

    /// <summary>
    /// This builder and the ones below change only the label, the editor template and the bizobj
    /// type. SecureMenuItemBuilder also extends the two value hooks.
    /// </summary>
    public class MenuItemTableBuilder : BaseMenuItemBuilder
    {
        public override string MenuItemType {get {return "Item Table";}}
        public override string DisplayTemplateName {get {return "PageEditing.Gui.AspNet.MenuItemTableItemDetailsEditor";}}
        public override IBizObj createMenuItemBizObj(Swaf.IApplication app) {
            return app.bizObjMgr.create("MenuItemTableItem");
        }
    }

    public class ArticleMenuItemBuilder : BaseMenuItemBuilder
    {
        public override string MenuItemType {get {return "Articles";}}
        public override string DisplayTemplateName {get {return "PageEditing.Gui.AspNet.ArticleMenuItemDetailsEditor";}}
        public override IBizObj createMenuItemBizObj(Swaf.IApplication app) {
            return app.bizObjMgr.create("ArticleMenuItem");
        }
    }

    public class CalendarMenuItemBuilder : BaseMenuItemBuilder
    {
        public override string MenuItemType {get {return "Calendar Events";}}
        public override string DisplayTemplateName {get {return "PageEditing.Gui.AspNet.CalEventsMenuItemDetailsEditor";}}
        public override IBizObj createMenuItemBizObj(Swaf.IApplication app) {
            return app.bizObjMgr.create("CalEventMenuItem");
        }
    }

    public class SecureMenuItemBuilder : BaseMenuItemBuilder
    {
        public override string MenuItemType {get {return "Secure";}}
        public override string DisplayTemplateName {get {return "PageEditing.Gui.AspNet.SecureMenuItemDetailsEditor";}}
        public override IBizObj createMenuItemBizObj(Swaf.IApplication app) {
            return app.bizObjMgr.create("SecureMenuItem");
        }
        /// <summary>
        /// This adds to the base escaping. A non-empty appFunction gets the "AppFunctions."
        /// prefix, so "Admin" is written as "AppFunctions.Admin".
        /// </summary>
        protected override void processMenuItemValueForMenuItem(String attributeName, ref String val) {
            // Escaping runs first, so the added prefix is never escaped.
            base.processMenuItemValueForMenuItem(attributeName, ref val);
            if(!Swaf.Cmn.IsEmpty(val)) {
                if(String.Compare(attributeName, "appFunction", true) == 0) {val = "AppFunctions." + val;}
            }
        }
        /// <summary>
        /// The appFunction prefix added on write is taken off on read, so "AppFunctions.Admin" is
        /// read back as "Admin".
        /// </summary>
        protected override void processMenuItemValueForBizObj(String attributeName, ref String val) {
            base.processMenuItemValueForBizObj(attributeName, ref val);
            // The name test ignores case but the prefix test does not. A value without the exact
            // prefix is kept as read.
            if(String.Compare(attributeName, "appFunction", true) == 0 && val.StartsWith("AppFunctions.")) {val = val.Substring("AppFunctions.".Length);}
        }
    }

    public class BizProcMenuItemBuilder : BaseMenuItemBuilder
    {
        public override string MenuItemType {get {return "BizProc";}}
        public override string DisplayTemplateName {get {return "PageEditing.Gui.AspNet.BizProcMenuItemDetailsEditor";}}
        public override IBizObj createMenuItemBizObj(Swaf.IApplication app) {
            return app.bizObjMgr.create("BizProcMenuItem");
        }
    }

    public class ActionMenuItemBuilder : BaseMenuItemBuilder
    {
        public override string MenuItemType {get {return "Page Action";}}
        public override string DisplayTemplateName {get {return "PageEditing.Gui.AspNet.ActionMenuItemDetailsEditor";}}
        public override IBizObj createMenuItemBizObj(Swaf.IApplication app) {
            return app.bizObjMgr.create("ActionMenuItem");
        }
    }
}
