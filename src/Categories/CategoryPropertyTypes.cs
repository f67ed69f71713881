/*
 * Defines seven stateless descriptors, one per kind of category property. Each answers four fixed
 * questions with literal strings or flags: its factory name, the widget that edits a value, the
 * widget that shows it, and whether that widget draws the label itself. Nothing is shared between
 * them and no call order matters.
 */
using System;
using Swaf;
using Swaf.Gui;
using Swaf.Container;
using Swaf.Security;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.BizRule;

namespace Categories
{
    /// <summary>
    /// Each property type pairs a factory name with the widget names used to edit and to show a
    /// value; the widget names must match registered widgets.
    /// </summary>
    public class IntCategoryPropertyType : ICategoryPropertyType
    {
        public string FactoryName { get { return "Integer"; } }
        public string EditWidgetName { get { return "TextField"; } }
        public string ReadOnlyWidgetName { get { return "Label"; } }
        public bool LabelIsUsedInWidget { get { return false; } }
    }
    public class BoolCategoryPropertyType : ICategoryPropertyType
    {
        public string FactoryName { get { return "Boolean"; } }
        /// <summary>
        /// A checkbox edits the value, but read-only display falls back to a plain Label, as with
        /// the other simple types.
        /// </summary>
        public string EditWidgetName { get { return "Checkbox"; } }
        public string ReadOnlyWidgetName { get { return "Label"; } }
        public bool LabelIsUsedInWidget { get { return false; } }
    }
    public class StringCategoryPropertyType : ICategoryPropertyType
    {
        /// <summary>
        /// Integer and Text have the same widget settings, so only the factory name tells them
        /// apart.
        /// </summary>
        public string FactoryName { get { return "Text"; } }
        public string EditWidgetName { get { return "TextField"; } }
        public string ReadOnlyWidgetName { get { return "Label"; } }
        public bool LabelIsUsedInWidget { get { return false; } }
    }
    public class SingleOptionCategoryPropertyType : ICategoryPropertyType
    {
        /// <summary>
        /// This factory name contains spaces and parentheses, so any comparison against it must use
        /// the exact string.
        /// </summary>
        public string FactoryName { get { return "Options (Single Select)"; } }
        public string EditWidgetName { get { return "SingleSelectDropDown"; } }
        public string ReadOnlyWidgetName { get { return "Label"; } }
        public bool LabelIsUsedInWidget { get { return false; } }
    }
    /// <summary>
    /// The only type whose widget shows the label itself, so no separate label is drawn.
    /// </summary>
    public class ArticleCategoryPropertyType : ICategoryPropertyType
    {
        public string FactoryName { get { return "Article"; } }
        public string EditWidgetName { get { return "Hyperlink"; } }
        /// <summary>
        /// Editing and read-only use the same Hyperlink widget, so the value looks the same in both
        /// modes.
        /// </summary>
        public string ReadOnlyWidgetName { get { return "Hyperlink"; } }
        public bool LabelIsUsedInWidget { get { return true; } }
    }
    public class ImageCategoryPropertyType : ICategoryPropertyType
    {
        public string FactoryName { get { return "Image"; } }
        public string EditWidgetName { get { return "EditableImage"; } }
        /// <summary>
        /// Read-only display uses its own image widget instead of the Label used by the text-based
        /// types.
        /// </summary>
        public string ReadOnlyWidgetName { get { return "ReadonlyImage"; } }
        public bool LabelIsUsedInWidget { get { return false; } }
    }
    public class RatingCategoryPropertyType : ICategoryPropertyType
    {
        public string FactoryName { get { return "Rating"; } }
        public string EditWidgetName { get { return "RatingControl"; } }
        /// <summary>
        /// Rating reuses RatingControl for read-only display, as Article reuses Hyperlink.
        /// </summary>
        public string ReadOnlyWidgetName { get { return "RatingControl"; } }
        public bool LabelIsUsedInWidget { get { return false; } }
    }
}
