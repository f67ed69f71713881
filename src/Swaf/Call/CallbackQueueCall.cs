/*
 * Wraps another call so that invoking it only queues the wrapped call and its arguments on a
 * callback queue rather than running it. The reported Id and parameters come from the wrapped
 * call.
 */
using System.Diagnostics;

namespace Swaf.Call
{
  public class CallbackQueueCall : ICall
  {
    protected ICallbackQueue m_q;
    protected ICall m_call;

    public CallbackQueueCall(ICallbackQueue q, ICall call)
    {
      Debug.Assert(q != null);
      Debug.Assert(call != null);

      m_q = q;
      m_call = call;
    }

    public CallParamOption ParamHandling
    { set {} get {return CallParamOption.specifiedOnly;} }

    public CallDistanceType CallDistance
    { get { return CallDistanceType.inDomain; } }

    public string Id
    {get { return m_call==null?"CallbackQueueCall":m_call.Id;}}
    
    public bool WorksWithMultiCall
    {get { return false;}}
 
    /// <summary>
    /// Returns null as soon as the call is queued, so no result of the wrapped call can reach the
    /// caller.
    /// </summary>
    public object call(params object[] p)
    {
      m_q.enqueueCall(m_call, p);

      return null;
    }

    public object[] CallParams
    {
      get{return m_call.CallParams;}
      set{m_call.CallParams = value;}
    }

    public string Method
    {
      get{return "<<CallBackQueue>>";}
    }
  }
}
