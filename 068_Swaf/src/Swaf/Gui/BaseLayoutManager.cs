/*
 * Gives layouts an abstract base whose child-management methods do nothing and whose lookup
 * returns null, so a subclass overrides only what it supports.
 */
using System.Xml;

namespace Swaf.Gui
{
	public abstract class BaseLayoutManager : BaseGuiWidget, ILayoutManager
	{
		public BaseLayoutManager()
		{}

        public virtual void addChild(object child, string location)
        {}
        public virtual void addChild(object child, XmlElement layoutInfo)
        {}
        public virtual void removeChild(object child)
        {}
        public virtual void showChild(object child)
        {}
        public virtual void applyContent(object context)
        {}
        public virtual IGuiWidget getNamedItem(string name)
        { return null; }
        #region Location Management
        /// <summary>
        /// Null here means no location; a caller that checks for it then skips showing the widget.
        /// </summary>
        protected virtual ILocation createLocation(string name, object parent)
        {
            return null;
        }
        #endregion
    }
}
