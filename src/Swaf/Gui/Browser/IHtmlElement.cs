namespace Swaf.Gui.Browser
{
    /// <summary>
    /// Wrapper around an HTML element.
    /// </summary>
    public interface IHtmlElement
    {
        /// <summary>
        /// The element's id attribute.
        /// </summary>
        string Id { get; }
        /// <summary>
        /// The element's CSS class.
        /// </summary>
        string ClassName { get; set; }
        /// <summary>
        /// Markup inside the element.
        /// </summary>
        string InnerHtml { get; set; }
        /// <summary>
        /// Text inside the element.
        /// </summary>
        string InnerText { get; set; }

        /// <summary>
        /// True when the element can be edited.
        /// </summary>
        bool ContentEditable { get; set; }

        /// <summary>
        /// The element's inline style.
        /// </summary>
        IHtmlStyle Style { get; }

        ///<summary>Returns the element with the indicated id.</summary>
        IHtmlElement this[string id] { get;}

        ///<summary>Returns the element with the indicated index.</summary>
        IHtmlElement this[int index] { get; }

        /// <summary>
        /// The element's child nodes.
        /// </summary>
        IHtmlElementList ChildNodes { get; }
        
		/// <summary>
		/// Appends a child element.
		/// </summary>
		void appendChild( IHtmlElement child);
		/// <summary>
		/// Removes a child element.
		/// </summary>
		void removeChild(IHtmlElement child);

        ///<summary>Gets an arbitrary dynamic property.</summary>
        object get( string name );

        ///<summary>Sets an arbitrary dynamic property.</summary>
        void put( string name, object val );

        ///<summary>Calls an arbitrary dynamic method.</summary>
        object invoke( string name, params object[] p );

        //Events
        BrowserEvent OnClick { get; set; }
    }
}
