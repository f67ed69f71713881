using System;
using System.Xml;

namespace Swaf.Call
{
	/// <summary>
	/// FailoverCall calls a series of child calls until one is successful; a child call is 
	/// determined better than the next if it is:
	///		1) Enabled
	///		2) Higher in the list. (files are loaded after internal config).  
	/// If a child call returns with no error we should end.  If there is an error that is NOT
	/// an invocation error we are to immediately throw that error so it can be handled accordingly.
	/// </summary>
	public class FailoverCall : BaseCompositeCall
	{
		public FailoverCall(string id, XmlElement initInfo) : base(id, initInfo)
		{
		}

		public override object call(params object[] p)
		{
			bool success = false;
			object rsltObj = null;
			Exception lastException = null;
			
			// Called on every invocation; the list is loaded only while it is empty.
			loadInternalListIfEmpty();	//will only load if list is empty

			if (m_internalCalls.Count > 0)
			{
				foreach (internalCallMember callPair in m_internalCalls)
				{
					if (!callPair.enabled)
						continue;
					
					//Try a call here.  The first time the call is successful, we end the method.
					rsltObj = callPair.makeCall(ref success, ref 
						lastException, p);
					if (success)
						break;
					else if (lastException != null && !(lastException is CallException))
						throw new CallException(String.Format("Call to FailOver call has failed, method is '{0}'.", m_methodName), lastException);
				}

				// An empty list skips this and returns null instead of throwing.
				if (!success)
					throw new CallException(String.Format("No enabled registered child calls to failover call.  Check configuration, last Exception: {0}", (lastException == null) ? "none" : lastException.ToString()), lastException);
			}

			return rsltObj;
		}
	}
}
