using System;
using Swaf.BizObj;

namespace MediaCache.Gui
{
    /// <summary>
    /// A list display of media items: it is told the media library ("cache") shown and the
    /// adjustment (image size) to show the items at.
    /// </summary>
    public interface IMediaItemListDisplay
    {
        IBizObj ActiveMediaLibrary { set; }
        Object ImageSize { set; }
    }
}
