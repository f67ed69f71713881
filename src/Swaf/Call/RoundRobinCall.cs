using System;
using System.Xml;
using System.Runtime.Serialization;

using Swaf.BizObj;
using Swaf.BizObj.basic;

namespace Swaf.Call
{
	/// <summary>
	/// Call type that will make sure that the next call to this method
	/// goes to the next registered call underneath it.  Round robin
	/// load balancing.
	/// </summary>
	public class RoundRobinCall : BaseCompositeCall
	{
        /// <summary>
        /// Common object used on for all thread safe synchronization
        /// </summary>
        protected object syncObject = new object();

		protected int m_nextCallIndex = 0;
		/// <summary>
		/// Every call starts one slot further on. Example: with 3 children, successive starts are
		/// 0,1,2,0. The count must not be zero, or the modulo throws.
		/// </summary>
		public int GetStartCallIndex()
		{
			// Guarantees it will increment for different threads.
			lock (syncObject)
			{
				int ret = m_nextCallIndex;
				m_nextCallIndex = (m_nextCallIndex + 1) % (m_internalCalls.Count);
				return ret;
			}
		}

		/// <summary>
		/// Constructor for round robin call.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="initInfo"></param>
		public RoundRobinCall(string id, XmlElement initInfo) : base(id, initInfo)
		{
		}



		public override object call(params object[] p)
		{
			Exception lastCaughtException = null;

			loadInternalListIfEmpty();

			if (m_internalCalls.Count != 0)
			{
				internalCallMember icm = null;
				bool success = false;
				bool retry = true;
                int startIndex = GetStartCallIndex();
                int index = startIndex;


				// The loop walks forward from the start index. A CallException moves on to the
				// next child. Any other failure ends the call at once. When all children are
				// disabled, the loop stops and the final exception is thrown.
				while (retry && !success)
				{
					try
					{
						icm = (internalCallMember)m_internalCalls[index];
						if (icm.enabled)
						{
                            object ret = icm.makeCall(ref success, ref lastCaughtException, p);
                            if (lastCaughtException != null)
                            {
                                // if we got an unreachable type error, then retry until all are disabled.
                                if (!(lastCaughtException is CallException))
                                    throw new RoundRobinCallException(String.Format("RoundRobin call failed for '{0}'.", this.m_methodName), 
                                                                      lastCaughtException);
                            }
                            else
                                return ret; // return the result if we succeeded.
						}
						else // if the call is disabled, try the next one if there is another one
						{
							// Scans every child, which may re-enable children whose wait has
							// passed. Retrying stops only when none are enabled.
							int count = 0;
							bool anyEnabled = false;
							while (count < m_internalCalls.Count)
							{
								if (!((internalCallMember) m_internalCalls[count]).enabled)
									Application.currentApp.Log.println("RoundRobinCall Call disabled for " +
										Id + " child " + icm.id + ".  Will retry later.");
								else
									anyEnabled = true;
								count++;
							}
							retry = anyEnabled;
						}
					}
					catch (RoundRobinCallException)
					{
						throw;
					}
					catch (Exception e)
					{
						throw new CallException(String.Format("Unabled to make RoundRobin call for '{0}'.", this.m_methodName), e);
					}
					finally
					{
						// Runs even after a throw or a return, but it matters only for the next
						// pass of the loop.
						index = (++index) % (m_internalCalls.Count);
					}
				}
			}
			// Also reached when the child list is empty after the dynamic load. It carries the
			// last CallException, if any.
			throw new RoundRobinCallException(String.Format("No enabled registered child calls to round robin call.  Check configuration.  Last call exception was {0}",
											(lastCaughtException != null)?lastCaughtException.ToString():String.Empty), 
											lastCaughtException);
		}
	}

	/// <summary>
	/// Exception for errors in RoundRobinCall
	/// </summary>
	[Serializable]
    public class RoundRobinCallException : BaseException
    {
		/// <summary>
		///     Creates a new <see cref="RoundRobinCallException" /> instance.
		/// </summary>
		public RoundRobinCallException() {}

		/// <summary>
		///     Creates a new <see cref="RoundRobinCallException" /> instance.
		/// </summary>
		/// <param name="message"></param>
		public RoundRobinCallException(string message) : base(message) {}

		/// <summary>
		///     Creates a new <see cref="RoundRobinCallException" /> instance.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="innerException"></param>
		public RoundRobinCallException(string message, Exception innerException)
			: base(message, innerException) {}

		/// <summary>
		///     Creates a new <see cref="RoundRobinCallException" /> instance.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public RoundRobinCallException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}
	}
}
