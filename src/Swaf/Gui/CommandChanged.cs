namespace Swaf.Gui
{
    ///<summary>Notifies guis that a command has changed.</summary>
    public delegate void CommandChanged(object sender, CommandChangeType type);
}
