/*
 * Invokes every enabled internal call in turn with the same arguments. Returns an ArrayList with
 * one entry per enabled call: the call's return value, or the failure exception it reported.
 */
using System;
using System.Collections;
using System.Xml;
using Swaf;
using Swaf.Configuration;

namespace Swaf.Call
{
	public class BroadcastCall : BaseCompositeCall
	{
		public BroadcastCall(string id, XmlElement initInfo)
			: base(id, initInfo)
		{
		}


		#region ICall Members

		public override object call(params object[] p)
		{
			bool firstTime = true;
			IList retVals = new ArrayList();

			loadInternalListIfEmpty();

         
         if (m_internalCalls.Count > 0)
			{
				try
				{
					Exception failedRtn = null;
					foreach (internalCallMember call in m_internalCalls)
					{
                        if (call.enabled)
                        {
                            bool completedTransaction = false;
                            object crtn = call.makeCall(ref completedTransaction, ref failedRtn, p);
                            if (failedRtn != null)
                            {
                                retVals.Add(failedRtn);
                            }
                            else
                            {
                                retVals.Add(crtn);
                            }

                            firstTime = firstTime ? completedTransaction : false;
                        }
					}
				}
				catch(Exception e)
				{
					// An exception thrown out of the loop is appended and stops the remaining
					// calls, so the list can be shorter than the number of enabled calls.
					retVals.Add(e);
				}
			}

			return retVals;
		}
		#endregion
	}
}
