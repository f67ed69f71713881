namespace Swaf.Call
{
    ///<summary>Indicates how far something is from the caller twoards each value.</summary>
    public enum CallDistanceType
    {
        /// <summary>
        /// Ordered from nearest to farthest.
        /// </summary>
        unknown,
        inDomain,
        inProcess,
        localMachine,
        lan,
        /// <summary>
        /// The farthest distance.
        /// </summary>
        wan,
    };
}
