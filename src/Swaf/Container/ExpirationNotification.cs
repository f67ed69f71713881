namespace Swaf.Container
{
    /// <summary>Notification interval for when a cached element becomes older than the specified age.</summary>
    public delegate void ExpirationNotification(object contents, ref bool cancel);
}
