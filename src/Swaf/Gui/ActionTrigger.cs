namespace Swaf.Gui
{
    ///<summary>The action callback that takes no optional variables.</summary>
    public delegate void ActionTrigger();
}
