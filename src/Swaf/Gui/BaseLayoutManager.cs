using System.Xml;

namespace Swaf.Gui
{
	/// <summary>
	/// With the caveat that this class must be kept up-to-date with the latest version of its parent interface
	/// Allows inheriting classes not to implement every single unwanted method of the interface, and instead
	/// implement only the methods of interest.
	/// 
	/// $Date: 2010-09-30 14:40:58 -0500 (Thu, 30 Sep 2010) $<br>
	/// $Rev: 5611 $
	/// </summary>
	public abstract class BaseLayoutManager : BaseGuiWidget, ILayoutManager
	{
		/// <summary>
		/// Base with empty defaults so a layout overrides only the members it uses.
		/// </summary>
		public BaseLayoutManager()
		{
		}

		public virtual void addChild(object child, string location)
		{
		}

		public virtual void addChild(object child, XmlElement layoutInfo)
		{
		}

		public virtual void removeChild(object child)
		{
		}

		public virtual void showChild(object child)
		{
		}

		public virtual void applyContent(object context)
		{
		}

		public virtual IGuiWidget getNamedItem(string name)
		{
			return null;
		}

		/// <summary>
		/// Returns null here; callers check for null before showing a widget at a location.
		/// </summary>
		protected virtual ILocation createLocation(string name, object parent)
		{
			return null;
		}
	}
}
