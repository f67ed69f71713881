namespace Swaf.Gui
{
    ///<summary>How strongly a business process should show its data.</summary>
    public enum ForceLevel
    {
        /// <summary>
        /// Ordered from weakest to strongest demand.
        /// </summary>
        showIfHasData,
        mustShowGetDetailsDataIfNeeded,
        mustShowGetAllDataIfNeeded,
        /// <summary>
        /// Always fetches the data again.
        /// </summary>
        mustShowForceDataRetrieval,
    }
}
