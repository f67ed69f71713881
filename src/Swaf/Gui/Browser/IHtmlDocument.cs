namespace Swaf.Gui.Browser
{
    /// <summary>
    /// Wrapper around an HTML document.
    /// </summary>
    public interface IHtmlDocument
    {
        ///<summary>Returns the element with the indicated id.</summary>
        IHtmlElement this[string id] { get;}

        ///<summary>Returns the element with the indicated index.</summary>
        IHtmlElement this[int index] { get; }

        /// <summary>
        /// The document's top-level nodes.
        /// </summary>
        IHtmlElementList ChildNodes { get; }
        /// <summary>
        /// The body element.
        /// </summary>
        IHtmlElement Body { get; }

        /// <summary>
        /// The document's ready state.
        /// </summary>
        string ReadyState { get; }
        /// <summary>
        /// Runs script written in the given language.
        /// </summary>
        object execScript( string script, string language );

        //events
        BrowserEvent ReadyStateChanged { get; set; }
    }
}
