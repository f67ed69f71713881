/*
 * Defines the BrowserEvent delegate, which takes a sender plus BrowserEventArgs and returns
 * nothing.
 */
using System;

namespace Swaf.Gui.Browser
{
  public delegate void BrowserEvent(Object sender,BrowserEventArgs e);

}
