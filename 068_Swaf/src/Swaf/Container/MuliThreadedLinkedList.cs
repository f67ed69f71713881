/*
 * Derives from LinkedList without adding any members; its constructor does nothing.
 */
namespace Swaf.Container
{
    public class MuliThreadedLinkedList: LinkedList
    {
        public MuliThreadedLinkedList()
        {
        }
    }
}
