namespace Swaf.Gui.Browser
{
	using System;

	/// <summary>
	/// A base class for argument contents for browser events
	/// </summary>
	public abstract class BrowserEventArgs : System.EventArgs
	{		
		/// <summary>
		/// The target of the event
		/// </summary>
		public abstract IHtmlElement Target { get; }

		/// <summary>
		/// Whether or not to continue event bubbling
		/// </summary>
		public abstract bool ContinueEventBubbling { get; set;}
	}
}
