namespace Swaf.Container
{
    ///<summary>Notification that a value in a map has been changed.</summary>
    public delegate void mapChanged(string key, object val);
}
