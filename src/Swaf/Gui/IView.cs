using System.Xml;
using Swaf.CodeGen;
using Swaf.Container;

namespace Swaf.Gui
{
	/// <summary>
	/// Where a view gets its master data from.
	/// </summary>
	public enum MasterDataOption
	{
		/// <summary>
		/// Not yet determined.
		/// </summary>
		unknown,
		/// <summary>
		/// No master data.
		/// </summary>
		none,
		/// <summary>
		/// The list comes from the parent business process.
		/// </summary>
		listFromParentBizProc,
		/// <summary>
		/// The list comes from a rule.
		/// </summary>
		listFromRule,
	}

    /// <summary>
    /// The basic contract for displaying a Swaf View.  In addition a mechanism exist to extract
    /// layout templates.  Layout templates are presentational aspects of an SwafView segement.
    /// </summary>
    public interface IView : IGuiElement, ILayoutTemplateHandler
    {
		/// <summary>
		/// The view's data document.
		/// </summary>
		IMap Document { get; }

		/// <summary>
		/// Adds a child at a named location.
		/// </summary>
		void addChild( object child, string location);

        /// <summary>Top level method for updating the current view with the bizProc information.</summary>
        void applyContent( object context );

        /// <summary>
        /// Registers an element under a name.
        /// </summary>
        void defineNamedItem( string name, IGuiElement item);
        /// <summary>
        /// Looks up a named element.
        /// </summary>
        IGuiElement namedElement( string name);
        /// <summary>
        /// Looks up a named object.
        /// </summary>
        object namedObject( string name );

        /// <summary>Searches the document for a <see cref="Swaf.Gui.SwafView"/> element named <paramref name="templateName"/>.  
        /// This element corresponds to a Inner Display Template.</summary>
        XmlElement getLayoutTemplate(string templateName);

        /// <summary>
        /// Closes the view.
        /// </summary>
        void close();

        /// <summary>
        /// Moves to the named view.
        /// </summary>
        void gotoView( string viewName );
    }
}
