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
        fullDetails,
        // Full details plus the object's property values (loaded one object at a time, so only
        // lists that ask for it by name pay for it).
        withProperties,
    }
}
