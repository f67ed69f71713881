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
        useExistingOfflineState = showIfHasData,
        noForce = showIfHasData,
        None = showIfHasData,
        topLevel = mustShowGetDetailsDataIfNeeded,
        bottomLevel = mustShowGetAllDataIfNeeded,
        all = mustShowGetAllDataIfNeeded,
        Full = mustShowGetAllDataIfNeeded,
        PageLoad = mustShowGetAllDataIfNeeded,
        OnlyIfNeeded = mustShowGetAllDataIfNeeded,
        ultraLevel = mustShowForceDataRetrieval,
        Always = mustShowForceDataRetrieval,
        ForceAll = mustShowForceDataRetrieval,
        Refresh = mustShowForceDataRetrieval,
        ForceUpdateFromDisplay = mustShowForceDataRetrieval,
    }
}
