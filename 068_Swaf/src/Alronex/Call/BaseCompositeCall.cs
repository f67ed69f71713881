/*
 * Groups several child calls behind one call id, wrapping each in an internalCallMember that
 * counts failures and switches itself off for a while. Members come from the child elements of the
 * XML definition, from the rule named by dynamicLoadRule when the list is found empty, or from
 * addCall at run time. removeCall drops a member by its Guid. addCall records in
 * m_internalCallKeys the index of the new member in m_internalCalls, and removeCall shifts the
 * later indexes down so that map stays in step. getWorkerList describes the current members as
 * business objects.
 */
using System;
using System.Xml;
using System.Collections;
using Alronex.BizRule;
using Alronex.BizObj;
using System.Threading;
using Alronex.BGuid;

namespace Alronex.Call
{
	public abstract class BaseCompositeCall : BaseCall
	{
		/// <summary>
		/// Wraps one child call with its own Guid and a failure counter: after the configured
		/// number of consecutive CallExceptions it disables itself until nextEnableTime, and
		/// reading enabled after that time turns it back on.
		/// </summary>
		protected class internalCallMember
		{
			private ICall m_call;
			private int m_callAttempts = 0;
			private int m_failedCallsBeforeDisable;
			private int m_minutesBeforeReEnable;
			private Alronex.BGuid.Guid m_id = new Alronex.BGuid.Guid();
			private bool m_enabled = true;
			private string m_parentId = "";
			private System.DateTime m_nextEnableTime = System.DateTime.Now;

			public internalCallMember(ICall callInstance, string parentId, int failedCallsBeforeDisable, int minutesBeforeReEnable)
			{
				call = callInstance;
				callAttempts = 0;
				m_enabled = true;
				m_parentId = parentId;
				m_failedCallsBeforeDisable = failedCallsBeforeDisable;
				m_minutesBeforeReEnable = minutesBeforeReEnable;
			}

			public Alronex.BGuid.Guid id
			{
				get
				{
					return m_id;
				}
				set
				{
					m_id = value;
				}
			}
			public int callAttempts
			{
				get
				{
					return m_callAttempts;
				}
				set
				{
					// Interlocked.Exchange makes the write atomic.
					System.Threading.Interlocked.Exchange(ref m_callAttempts, value);
				}
			}
			public ICall call
			{
				get
				{
					return m_call;
				}
				set
				{
					m_call = value;
				}
			}
			/// <summary>
			/// Reading this can change state: once the clock reaches nextEnableTime a disabled
			/// member re-enables itself, and the check and the change happen under one lock.
			/// </summary>
			public bool enabled
			{ 
				get
				{
					lock(this)
					{
						if (m_enabled == false)
						{
							if (System.DateTime.Now >= this.nextEnableTime)
								m_enabled = true;
						}
					}
					return m_enabled;
				}
				set
				{
					lock(this)
					{
						m_enabled = value;
					}
				}
			}

			public System.DateTime nextEnableTime
			{ 
				get
				{
					System.DateTime val;

					lock(this)
					{
						val = m_nextEnableTime;
					}						
					return val;
				}
				set
				{
					lock(this)
					{
						m_nextEnableTime = value;
					}
				}
			}



			/// <summary>
			/// A success clears the attempt count, while a CallException is logged and adds one to
			/// it; any other exception is only handed back through failException and leaves success
			/// and the count unchanged. On failure the result is null. Example with the defaults of
			/// 3 and 5: a third CallException in a row sets enabled to false and nextEnableTime to
			/// now plus 5 minutes.
			/// </summary>
			public object makeCall(ref bool success, ref System.Exception failException, params object[] p)
			{
				object ret = null;
				try
				{
					ret = call.call(p);
					success = true;
					this.callAttempts = 0;
					failException = null;
				}
				catch (Alronex.Call.CallException e)
				{
					Alronex.Application.currentApp. 
						Log.println("Error calling Composite call instance for Call {0} instance {1}.  \nError was {2}", m_parentId, this.id, e);
					success = false;
					this.callAttempts++;
					failException = e;
				}
				catch (Exception e)
				{
					failException = e;
				}
				
				// With a limit of 0 this holds even after a success, because the count is then 0.
				if (this.callAttempts >= m_failedCallsBeforeDisable)
				{
					this.enabled = false;
					this.nextEnableTime = System.DateTime.Now.AddMinutes((double)m_minutesBeforeReEnable);
				}
				return ret;
			}
		
		}

        /// <summary>
        /// These are used when the XML gives no value, and for every member added through addCall.
        /// </summary>
        private static readonly int FAILED_CALLS_BEFORE_DISABLE = 3;
        private static readonly int MINUTES_BEFORE_RE_ENABLE = 5;
		protected IList m_internalCalls = new System.Collections.ArrayList();
		protected IDictionary m_internalCallKeys = new System.Collections.Hashtable();
		protected string m_dynamicLoadRule = null;

		public BaseCompositeCall(string id, XmlElement initInfo) : 
			base(id, initInfo)
		{
			string ruleName = initInfo.GetAttribute("dynamicLoadRule");
			if (!ruleName.Equals(string.Empty))
				m_dynamicLoadRule = ruleName;

			int failCnt = GetAttrValue(initInfo, "numFailBeforeDisable", "$NumFailCallsBeforeDisable$", FAILED_CALLS_BEFORE_DISABLE);
			int minutes = GetAttrValue(initInfo, "numMinBeforeReEnable", "$NumMinBeforeReEnable$", MINUTES_BEFORE_RE_ENABLE);

			Alronex.IClassFactory callTypes = Alronex.Application.currentApp.factories["CallTypes"];
			foreach (XmlNode call in initInfo.ChildNodes)
			{
				if (call is XmlElement)
				{
					// Each child element name is a nickname in the CallTypes factory, and the call
					// is created from the composite's id and the element.
					this.m_internalCalls.Add(new internalCallMember((ICall)callTypes.createFromNickName(call.Name, id, (XmlElement)call), this.Id, failCnt, minutes));
				}
			}
        }

        /// <summary>
        /// Precedence is the element's attribute, then the resolved macro, then the default. A
        /// value that is not an integer falls through to the next source, e.g.
        /// numFailBeforeDisable="x" with the macro resolving to "7" gives 7. A macro result that
        /// still starts with '$' is treated as unset.
        /// </summary>
        protected int GetAttrValue(XmlElement initInfo, string attrName, string macroName, int defaultValue)
        {
            int failCnt = defaultValue;
            //resolve InitDefaults macros
            string attrValue = initInfo.GetAttribute(attrName);
            if (attrValue != null && attrValue != string.Empty)
            {
                try
                {
                    failCnt = Convert.ToInt32(attrValue);
                    return failCnt;
                }
                catch
                {
                }
            }

            //macros only fill actual values (not $VARNAME$)
            attrValue = Alronex.Application.currentApp.resMgr.resolve(macroName);
            if (attrValue != null && attrValue != string.Empty && attrValue[0] != '$')
            {
                try
                {
                    failCnt = Convert.ToInt32(attrValue);
                    return failCnt;
                }
                catch
                {
                }
            }
            return failCnt;
        }

		protected void loadInternalListIfEmpty()
		{
			// The count is tested outside the lock to skip locking when members already exist, and
			// again inside so two threads cannot both load the list.
			if (m_internalCalls.Count == 0 && m_dynamicLoadRule != null)
			{//need to load from a dynamic rule set
				lock(this)
				{
					if (m_internalCalls.Count == 0)//recheck witin lock statement
					{
						Alronex.IClassFactory callTypes = Alronex.Application.currentApp.factories["CallTypes"];
						// The rule runs with no parameters and must return a business object list;
						// each object's callType names a factory nickname, the object itself is
						// passed to that call's constructor, and the call is added with the
						// default limits.
						IBizObjList ruleParam = (IBizObjList)((Alronex.BizRule.ISimpleRuleExecutor)Alronex.Application.currentApp.ruleMgr).execute(
							m_dynamicLoadRule, null);

						foreach (IBizObj o in ruleParam)
						{
							string subcallId = (string)o["callType"];
							ICall tmpCall = (ICall)callTypes.createFromNickName(subcallId, new object[]{o});
							this.addCall(tmpCall);
						}
					}
				}
			}
		}

		public void addCall(ICall newCall)
		{
			try
			{
            	internalCallMember callInfo;
				lock(m_internalCalls)
				{
                	callInfo = new internalCallMember(newCall, this.Id, FAILED_CALLS_BEFORE_DISABLE, MINUTES_BEFORE_RE_ENABLE);
					m_internalCalls.Add(callInfo);
					// The index is read right after Add, so it is the last position in the list.
					m_internalCallKeys.Add(callInfo.id, m_internalCalls.IndexOf(callInfo));
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// An unknown id makes the Hashtable indexer return null, and the cast to int then throws.
		/// Example: removing the member at index 1 when the keys map to 0, 1 and 2 leaves the
		/// others at 0 and 1.
		/// </summary>
		public void removeCall(Alronex.BGuid.Guid id)
		{
			lock(m_internalCalls)
			{
				int pos = (int)m_internalCallKeys[id];
				m_internalCalls.RemoveAt(pos);
				m_internalCallKeys.Remove(id);
				// The keys are copied first because values are changed during the loop.
				foreach (object key in new ArrayList(m_internalCallKeys.Keys))
					if ((int)m_internalCallKeys[key] > pos)
						m_internalCallKeys[key] = (int)m_internalCallKeys[key] - 1;
			}
		}

		public IBizObjList getWorkerList()
		{
			IBizObjList retVal = null;
			try
			{
				lock(m_internalCalls)
				{
                    retVal = new Alronex.BizObj.basic.FullBizObjList("Workers", Alronex.Application.currentApp.bizObjMgr.getDefinition("CompositeCallWorker"));
					//loop through internal calls
					foreach (internalCallMember cm in this.m_internalCalls)
					{
						IBizObj o = retVal.insertNew();
						o["id"] = cm.id;
						o["callType"] = cm.call.Id;
						o["callDistance"] = cm.call.CallDistance.ToString();
						o["methodName"] = cm.call.Method;
						// extraInfo is set only for remoting members, to their Url.
						if (cm.call is RemotingRuleMgrCall)
							o["extraInfo"] = ((RemotingRuleMgrCall)cm.call).Url;
					}
				}
			}
			catch (Exception)
			{
				throw;
			}	
			return retVal;
		}
	}
}
