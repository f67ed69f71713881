/*
 * Queue that accepts ICall objects, optionally with extra info arguments.
 */
namespace Swaf.Call
{
    public interface ICallbackQueue
    {
        void enqueueCall(ICall call);
        void enqueueCall(ICall call, params object[] info);
    }
}
