using System;
using System.CodeDom;
using System.Xml;
using System.Xml.Serialization;

namespace Swaf.Call
{
	/// <summary>
	/// RoundRobining Call
	/// </summary>
	public class RoundRobinCall : BaseCompositeCall
	{
		protected int m_nextCallIndex = 0;
		protected object syncObject = new object();

		public int GetStartCallIndex() 
		{
			int nextCallIndex = 0;

			lock (syncObject) 
			{
				//
				// the nextIndex property is used here to guarantee that different
				//   threads do not collaborate to round robin on the same call
				//   ... multiple threads starting with the same call
				//
				nextCallIndex = m_nextCallIndex;
				// Advancing under the lock gives concurrent callers different starting members,
				// wrapping with the modulo: with 3 members the starts go 0, 1, 2, 0. An empty list
				// would divide by zero, so callers must check Count first.
				m_nextCallIndex = (m_nextCallIndex + 1) % m_internalCalls.Count;
			}

			return (nextCallIndex);
		}

		// declarative
		public RoundRobinCall(string id, XmlElement initInfo) : base(id, initInfo)
		{
		}


		/// <summary>
		/// Tries members from the rotated start. A CallException from a member moves on to the next
		/// one; any other exception ends the call as a RoundRobinCallException. A disabled member is
		/// skipped. The loop exits only on success, on a member setting bWorkDone, or after every
		/// member has been tried once.
		/// </summary>
		public override object call(params object[] p)
		{
			Exception exc = null;
			this.loadInternalListIfEmpty();

			if (m_internalCalls.Count > 0)
			{
				internalCallMember lastCall = null;
				bool bWorkDone = false;
				bool bInterateCalls = true;
				int startCallIndex = this.GetStartCallIndex();
				int i = startCallIndex;

				//
				// skip over any disabled call members.  Make sure any one thread does not
				//   call itself twice ... thus loop until we are back at the first call
				//
				while (bInterateCalls && !bWorkDone)
				{
					try 
					{
						lastCall = (internalCallMember)m_internalCalls[i];
						if (lastCall.enabled)
						{
							object retVal = lastCall.makeCall(ref bWorkDone, ref exc, p);
							if (exc == null) 
							{
								return (retVal);
							}
							else if (!(exc is CallException))
							{
								throw new RoundRobinCallException(
									string.Format("RoundRobin call failed for '{0}'.", m_methodName), 
									exc);
							}
						}
						else
						{
							// hit a disabled call member; go on to the next one.
							continue;
						}
					}
					catch (RoundRobinCallException) 
					{
						// Rethrown as is so the general handler below does not wrap it again in a
						// CallException.
						throw;
					}
					catch (Exception ee) 
					{
						throw new CallException(
							string.Format("Unabled to make RoundRobin call for '{0}'.", m_methodName),
							ee);
					}
					finally
					{
						// try again, but rr next in list
						i = (i + 1) % m_internalCalls.Count;
						if (i == startCallIndex)
							bInterateCalls = false;
					}
				}
			}

			// could not find a call that would execute from our list of child calls
			throw new RoundRobinCallException(string.Format(
				"No enabled registered child calls to round robin call.  Check configuration.  Last call exception was {0}", 
				(exc != null ? exc.ToString() : string.Empty)),
				exc);
		}
	}

	/// <summary>
	/// The serialization constructor lets the exception be rebuilt when deserialized.
	/// </summary>
	[Serializable]
	public class RoundRobinCallException : Swaf.BaseException
	{
		public RoundRobinCallException() : base() {}
		public RoundRobinCallException(string message) : base(message) {}
		public RoundRobinCallException(string message, Exception innerException) : base(message, innerException) {}
		public RoundRobinCallException(
			System.Runtime.Serialization.SerializationInfo info, 
			System.Runtime.Serialization.StreamingContext context) :
			base(info, context)
		{}
	}
}
