namespace Swaf.Gui
{
    /// <summary>Different types of widgets within an executing biz processed.</summary>
    public enum BizProcWidgetType
	{
        ///<summary>This flags the widget as a list gui.</summary>
		list,

        ///<summary>This flags the widget as a display gui.</summary>
        disp,

        ///<summary>This flags the widget as a criteria editor gui.</summary>
        criteria,

        ///<summary>This flags the widget as a pager gui.</summary>
        pager,

        ///<summary>General purpose button gui that will just trigger actions.</summary>
        button,

        ///<summary>An alternate list gui that triggers buttons for each item as opposed
        /// to select an item.</summary>
        altList,

        ///<summary>A gui that performs a slightly different behavior upon getting selected biz 
        /// objects.</summary>
        altDisp,

        ///<summary>This flags the widget as a non-standard gui.</summary>
        other,
        ///<summary>Layer widgets that are shown for every child type.</summary>
        All = 8,
	} 
}
