/*
 * Delegate for item-selection notifications; it has the same signature as ItemChanged.
 */
using System;

namespace Swaf.Gui
{
  public delegate void ItemSelected(object sender,EventArgs e);
}
