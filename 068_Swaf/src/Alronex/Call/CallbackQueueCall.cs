using System;
using Alronex.BizRule;

namespace Alronex.Call
{
	/// <summary>
	/// Places a wrapped call on a callback queue instead of executing it directly.
	/// </summary>
	public class CallbackQueueCall : ICall
	{
		protected ICallbackQueue m_q;
		protected ICall m_call;

		public CallbackQueueCall(ICallbackQueue q, ICall call)
		{
			m_q = q;
			m_call = call;
		}

		/// <summary>
		/// The parameters are always passed as given, and any assignment is ignored.
		/// </summary>
		public CallParamOption ParamHandling
		{
			get { return CallParamOption.PassArrayAsProvided; }
			set {}
		}
	
		public CallDistanceType CallDistance
		{
			get { return CallDistanceType.LocalThread; }
		}

		public string Id
		{
			get
			{
				if (m_call != null)
				{
					return m_call.Id;
				}
				else
				{
					return "CallbackQueueCall";
				}
			}
		}

		public bool WorksWithMultiCall
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Deferred: the wrapped call is queued with the parameters given, which it is called with
		/// later. The result is always null.
		/// </summary>
		public object call(params object[] p)
		{
			// pass the call the set of params specified
			m_q.enqueueCall(m_call, p);
            return null;
		}

		public object[] CallParams
		{
			get { return m_call.CallParams; }
			set { m_call.CallParams = value; }
		}

		public String Method
		{ get { return "<<CallBackQueue>>"; } }
	}
}
