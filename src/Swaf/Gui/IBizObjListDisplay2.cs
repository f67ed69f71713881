namespace Swaf.Gui
{
    ///<summary>A list display that gets its data from rules.</summary>
    public interface IBizObjListDisplay2 : IBizObjListDisplay
    {
        /// <summary>
        /// Rule that fetches an item's details.
        /// </summary>
        string DataDetailBizRule { get; set; }

        /// <summary>
        /// Rule that fetches the list.
        /// </summary>
        string DataSourceBizRule { get; set; }

        /// <summary>
        /// Parameter passed to the list rule.
        /// </summary>
        string DataSourceBizRuleParam { get; set; }
    }
}
