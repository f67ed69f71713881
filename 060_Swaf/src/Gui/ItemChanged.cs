/*
 * Delegate for item-change notifications, with a sender and plain EventArgs.
 */
using System;

namespace Swaf.Gui
{
  public delegate void ItemChanged(object sender,EventArgs e);
}
