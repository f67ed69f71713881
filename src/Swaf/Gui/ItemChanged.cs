using System;


namespace Swaf.Gui
{
    ///<summary>Called when an itemed on the display has been upatde, removed, or added.</summary>
    public delegate void ItemChanged(object sender, EventArgs e);
}
