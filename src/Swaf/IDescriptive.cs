/*
 * Short, medium and full descriptive text for an object.
 */
namespace Swaf
{
    public interface IDescriptive
    {
        string ShortName { get; }
        string MediumName { get; }
        string Description { get; }
    }
}
