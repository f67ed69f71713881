namespace Swaf.Gui
{
    /// <summary>
    /// How an action is made available on the display.
    /// </summary>
    public enum ActionAvailability
    {
        /// <summary>
        /// Not yet set.
        /// </summary>
        notSet,
        /// <summary>
        /// The action is not shown.
        /// </summary>
        none,
        /// <summary>
        /// Shown but cannot be triggered.
        /// </summary>
        disabled,
        /// <summary>
        /// Shown and can be triggered.
        /// </summary>
        enabled,
        Unknown = notSet,
        None = none,
        Hidden = none,
        Hide = none,
        forceHide = none,
        Invisible = none,
        INVISIBLE = none,
        HiddenButDisabled = none,
        Never = none,
        Blank = none,
        NotApplicable = none,
        notApplicable = none,
        NoEffect = none,
        Disabled = disabled,
        DISABLED = disabled,
        Disable = disabled,
        forceDisable = disabled,
        Unavailable = disabled,
        temporarilyUnavailable = disabled,
        AvailableDisabled = disabled,
        Inactive = disabled,
        Visible = disabled,
        Enabled = enabled,
        ENABLED = enabled,
        Available = enabled,
        AvailableEnabled = enabled,
        Allowed = enabled,
        Always = enabled,
        UserEnabled = enabled,
        EnabledInList = enabled,
        Execute = enabled,
        Normal = enabled,
    }
}
