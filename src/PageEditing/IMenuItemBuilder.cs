using Swaf;
using Swaf.BizObj;
using System.Xml;

namespace PageEditing
{
    /// <summary>
    /// Converts one kind of menu item between its XML element and its bizobj; builders are
    /// created by nickname from the "MenuItemBuilders" factory.
    /// </summary>
    public interface IMenuItemBuilder
    {
        IBizObj getBizObjFromMenuItemXml(IApplication app, XmlElement menuItem);
        string getMenuItemFromBizObj(IApplication app, IBizObj userChanges, bool hasChildMenuItems);
        IBizObj changeTypeOfBizObj(IApplication app, IBizObj menuItem, string newTypeName);
        string MenuItemType { get; }
    }
}
