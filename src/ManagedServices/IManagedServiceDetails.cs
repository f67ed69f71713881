namespace ManagedServices
{
    /// <summary>
    /// What a managed service type (the "ManagedServiceTypes" factory, by the service's type
    /// nickname) supplies: the names of its details, update and delete rules, and its display
    /// template.
    /// </summary>
    public interface IManagedServiceDetails
    {
        string GetDetailsBizRule { get; }
        string UpdateBizRule { get; }
        string DeleteBizRule { get; }
        string DetailsDisplayTemplate { get; }
    }
}
