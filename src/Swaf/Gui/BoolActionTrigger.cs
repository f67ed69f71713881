namespace Swaf.Gui
{
    ///<summary>The action callback that takes no variables and reports a result.</summary>
    public delegate bool BoolActionTrigger();
}
