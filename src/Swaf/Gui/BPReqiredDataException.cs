namespace Swaf.Gui
{
    /// <summary>
    /// Defines the delegate to be used when a business processes has been handed an 
    /// business object that does not contain the appropriate data.
    /// </summary>
    /// <remarks>
    /// Triggered by the Bp_StartCheckRequiredData annotation.
    /// </remarks>
    public delegate void BPReqiredDataException(object bizProc, string[] missingData);
}
