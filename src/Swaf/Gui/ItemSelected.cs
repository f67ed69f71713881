using System;


namespace Swaf.Gui
{
    ///<summary>A (child) display item has been selected.</summary>
    public delegate void ItemSelected(object sender, EventArgs e);
}
