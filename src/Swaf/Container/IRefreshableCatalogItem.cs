namespace Swaf.Container
{
    /// <summary>
    /// A cache aware item defines its own refresh attributes.
    /// </summary>
    public interface IRefreshableCatalogItem : ICatalogItem
    {
        ///<summary>
        ///Updates the contents of an element.  If access to the element has
        ///not been explicitly secured, then Boundary will assume that
        ///the current user/thread/process cannot access the item, and will
        ///thus require that the elemnet with the appropriate security access
        ///be passed in.
        ///</summary>
        void refresh();
    }
}
