namespace Swaf.Gui
{
    ///<summary>The action callback that requires a variable.</summary>
    public delegate void ActionParamTrigger(object param);
}
