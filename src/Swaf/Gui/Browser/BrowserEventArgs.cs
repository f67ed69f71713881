/*
 * Abstract event data for browser events, exposing the target element and whether bubbling
 * continues.
 */
using System;

namespace Swaf.Gui.Browser
{
  public abstract class BrowserEventArgs : EventArgs
  {
    public abstract IHtmlElement Target { get; }
    public abstract bool ContinueEventBubbling { get; set; }

    public BrowserEventArgs()
    {
    }
  }
}
