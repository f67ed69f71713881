namespace Swaf.Config
{
    ///<summary>Handles a registered element of the xml config file.</summary>
    public interface IConfigHandler
    {
        /// <summary>
        /// Called when the element is entered, before its children are processed.
        /// </summary>
        void executeBefore( IConfigElement n );
        /// <summary>
        /// Called after the element's children have been processed.
        /// </summary>
        void executeAfter( IConfigElement n );
    }
}
