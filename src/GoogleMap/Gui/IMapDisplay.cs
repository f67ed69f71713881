using Swaf.BizObj;

namespace GoogleMap.Gui
{
    /// <summary>
    /// A list display that shows a map; it is given the lists of the map's pin parents
    /// ("mapPin") to draw their icons.
    /// </summary>
    public interface IMapDisplay
    {
        void setupMapIcons(IBizObjList[] ico);
    }
}
