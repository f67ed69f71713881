namespace Swaf.DataAccess.AdoNet
{
    ///<summary>Option passed to DataSet.Merge.</summary>
    public enum MergeOption
    {
        /// <summary>
        /// No merge.
        /// </summary>
        none, 
        /// <summary>
        /// Plain merge.
        /// </summary>
        merge,
        /// <summary>
        /// Merge that matches existing rows.
        /// </summary>
        matchMerge,
    }
}
