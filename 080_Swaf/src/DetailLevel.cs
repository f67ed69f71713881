namespace Swaf
{
    /// <summary>
    /// Members are ordered from least to most detail.
    /// </summary>
    public enum DetailLevel
    {
        idOnly,
        idAndTitle,
        idAndTitlePlus,
        basicDetails,
        fullDetails
    }
}
