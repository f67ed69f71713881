namespace Swaf.Gui
{
    ///<summary>When any of the internal action states change, we notify the views so they can change their gui.</summary>
    public delegate void ActionChanged(object sender, ActionChangeType type);
}
