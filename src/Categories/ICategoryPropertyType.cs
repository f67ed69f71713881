namespace Categories
{
    /// <summary>
    /// A category property type, created by nickname from the "CategoryPropertyTypes" factory:
    /// its factory name and the widgets used to edit and to show a value.
    /// </summary>
    public interface ICategoryPropertyType
    {
        string FactoryName { get; }
        string EditWidgetName { get; }
        string ReadOnlyWidgetName { get; }
        bool LabelIsUsedInWidget { get; }
    }
}
