/*
 * A named value with a serialization flag; callSet receives the target object.
 */
namespace Swaf
{
    public interface IProperty
    {
        bool isSerialized { get; set; }
        string name { get; set; }
        object val { get; set; }

        void callSet(object onThis);
    }
}
