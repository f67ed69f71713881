/*
 * Wraps a list of child calls so that subclasses can spread one logical call across them, and
 * sidelines any child that keeps failing. Children come from the XML child elements given to the
 * constructor, from a business rule run the first time the list is found empty, or from `addCall`.
 * Each child is held in an `internalCallMember`, whose `makeCall` counts consecutive
 * `CallException` failures and marks the member disabled until a re-enable time. The `enabled`
 * getter clears that flag on its own once the time has passed. `m_internalCallKeys` maps member
 * ids to positions in `m_internalCalls`, and `removeCall` keeps the two in step.
 */
using System;
using System.Collections;
using System.Xml;

using Swaf.BizObj;
using Swaf.BizObj.basic;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Guid = Swaf.BGuid.Guid;


namespace Swaf.Call
{
	/// <summary>
	///  Defines a base class that can take a collection of calls that it will perform.
	/// </summary>
	public abstract class BaseCompositeCall : BaseCall
	{
		/// <summary>
		/// Default number of consecutive `CallException` failures after which a member is disabled,
		/// used when neither the attribute nor the macro supplies a number.
		/// </summary>
		private static readonly int FAILED_CALLS_BEFORE_DISABLE = 3;
		/// <summary>
		/// Default number of minutes a disabled member stays out before `enabled` reports it usable
		/// again.
		/// </summary>
		private static readonly int MINUTES_BEFORE_RE_ENABLE = 5;


		/// <summary>
		/// The internal member class keeps track of an ICall instance
		/// and some of its attributes so that it can avoid repeatedly 
		/// attempting to call downed endpoints.
		/// </summary>
		protected class internalCallMember
		{
			private int m_failedCallsBeforeDisable;
			private int m_minutesBeforeReEnable;


			/// <summary>
			/// Every member starts enabled with zero attempts, and carries the parent id only for
			/// log messages.
			/// </summary>
			public internalCallMember(ICall callInstance, string parentId, int failedCallsBeforeDisable, int minutesBeforeReEnable)
			{
				call = callInstance;
				callAttempts = 0;
				m_enabled = true;
				m_parentId = parentId;
				m_failedCallsBeforeDisable = failedCallsBeforeDisable;
				m_minutesBeforeReEnable = minutesBeforeReEnable;
				
			}

			
			// attributes
			private ICall m_call = null;
			/// <summary>
			/// Each member gets a fresh id, and that id is the key used in `m_internalCallKeys`.
			/// </summary>
			private Guid m_id = new Guid();
			private int m_callAttempts = 0;
			private bool m_enabled = true;
			private string m_parentId = "";
			/// <summary>
			/// This value only matters after `makeCall` disables the member and moves it forward.
			/// </summary>
			private DateTime m_nextEnableTime = DateTime.Now;

			public Guid id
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
					// `Interlocked.Exchange` makes the store atomic when several threads share one
					// member.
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

			public bool enabled
			{
				get
				{
                    lock (this)
                    {
                        // Re-enabling happens lazily on read. With a limit of 5 minutes, a member
                        // disabled at 10:00 is reported enabled by the first read at or after
                        // 10:05.
                        if (!m_enabled && (DateTime.Now >= nextEnableTime))
                        {
                            m_enabled = true;
                        }
                    }
					return m_enabled;
				}

				set
				{
                    lock (this)
                    {
                        m_enabled = value;
                    }
				}
			}

			public DateTime nextEnableTime
			{
				get
                {
                    lock (this)
                    {
                        return m_nextEnableTime;
                    }
				}

				set
                {
                    lock (this)
                    {
                        m_nextEnableTime = value;
                    }
				}
			}

            /// <summary>
            /// `success` and `failException` are out-style results for the caller. A
            /// `CallException` counts toward disabling, while any other exception is only handed
            /// back in `failException`, with `success` and the counter left as they were.
            /// </summary>
            public object makeCall(ref Boolean success, ref Exception failException, params object[] p)
            {
                object ret = null;
                try
                {
                    ret = call.call(p);
                    success = true;
                    // A success resets the count, so only consecutive failures lead to disabling.
                    callAttempts = 0;
                    failException = null;

                }
                catch (CallException ce)
                {
                    Application.currentApp.Log.println(
                        "Error calling Composite call instance for Call {0} instance {1}.  \nError was {2}",
                        new object[] { m_parentId, id, ce.ToString() });
                    
                    success = false;
                    callAttempts++;
                    failException = ce;
                }
                catch (Exception e)
                {
                    failException = e;
                }

                // With the default of 3, the third consecutive `CallException` disables the
                // member, and the next enable time is set 5 minutes ahead.
                if (callAttempts >= m_failedCallsBeforeDisable)
                {
                    // too many calls are failing, so we take this one out for a while.
                    this.enabled = false;
                    nextEnableTime = DateTime.Now.AddMinutes(m_minutesBeforeReEnable);
                }
                return ret;

            }        

		};
		
		/// <summary>
		/// Calls are positional, and the integer values in `m_internalCallKeys` are indexes into
		/// this list.
		/// </summary>
		protected IList m_internalCalls = new ArrayList(); // of internalCallMember objects.
		protected IDictionary m_internalCallKeys = new Hashtable(); // for id lookup on internalCalls list

		/// <summary>
		/// Name of a rule that returns child call definitions. It is null when the attribute is
		/// absent or empty, which turns off dynamic loading.
		/// </summary>
		protected string m_dynamicLoadRule = null;


		/// <summary>
		/// Constructor which sets up sub calls under it.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="initInfo"></param>
        public BaseCompositeCall(string id, XmlElement initInfo)
            : base(id, initInfo)
		{
			string dynamicLoadRule = initInfo.GetAttribute("dynamicLoadRule");
			if (!dynamicLoadRule.Equals(String.Empty))
				m_dynamicLoadRule = dynamicLoadRule;
			
			// The configured thresholds apply only to children built here from XML. `addCall` uses
			// the class defaults.
			int numFailedBeforeDisable = GetAttrValue(initInfo, "numFailBeforeDisable", "$NumFailCallsBeforeDisable$", 
								  FAILED_CALLS_BEFORE_DISABLE);
			int minBeforeReEnable = GetAttrValue(initInfo, "numMinBeforeReEnable", "$NumMinBeforeReEnable$", 
							     MINUTES_BEFORE_RE_ENABLE);

            // load internals from xml
            IClassFactory factory = Application.currentApp.factories["CallTypes"];
            // Only element children become calls, so text and comment nodes are skipped. Each
            // child element's name is the factory nickname, and the composite's id plus the
            // element are passed to that child's constructor.
            foreach (XmlNode childNode in initInfo.ChildNodes)
            {
                if (childNode is XmlElement)
                {
                    // create new object to keep track of this call's attributes			
                    m_internalCalls.Add(new internalCallMember((ICall) factory.createFromNickName(childNode.Name, new object[] { id, childNode }),
											Id, numFailedBeforeDisable,  minBeforeReEnable));
                }
            }
		}



		/// <summary>
		/// A very simple macro resolution function
		/// </summary>
		/// <param name="initInfo"></param>
		/// <param name="attrName">attribute to value to look in</param>
		/// <param name="macroName">the macro to replace with</param>
		/// <param name="defaultValue">default to return</param>
		/// <returns></returns>
		protected int GetAttrValue(XmlElement initInfo, string attrName, string macroName, int defaultValue)
		{
			// The attribute takes precedence over the macro, and the macro over `defaultValue`.
			// For example, `numFailBeforeDisable="7"` gives 7. A value of "abc" throws during
			// conversion, the exception is swallowed, and the macro is tried next.
			int ret = defaultValue;

			// first check in the attribute
			string strValue = initInfo.GetAttribute(attrName);
			if (strValue != null && strValue != String.Empty)
			{
				try 
				{
					ret = System.Convert.ToInt32(strValue);
					return ret;
				}
				catch {};
			}

			// do the macro value
			strValue = Application.currentApp.resMgr.resolve(macroName);
			// A resolved value that is empty or still starts with '$' is skipped, so the default
			// is used.
			if (strValue != null  && strValue != String.Empty && strValue[0] != '$')
			{
				try 
				{
					ret = System.Convert.ToInt32(strValue);
					return ret;
				}
				catch {};
			}
			return ret;
		}
		

		/// <summary>
		///  Check to see if any calls are registered.  If not then we check the dynamic load rule.
		/// </summary>
		protected void loadInternalListIfEmpty()
		{
			// The unlocked check keeps the common non-empty case from locking, and the count is
			// checked again inside the lock so two threads cannot both load the list.
			if (m_internalCalls.Count == 0 && m_dynamicLoadRule != null)
			{
                lock (this)
                {
                    if (m_internalCalls.Count == 0)
                    {
                        IClassFactory factory = Application.currentApp.factories["CallTypes"];

                        // The rule runs with no argument and must return an `IBizObjList`. Each
                        // business object's "callType" field selects the factory nickname, and the
                        // object itself is the only constructor argument.
                        IBizObjList list = (IBizObjList)(((ISimpleRuleExecutor)Application.currentApp.ruleMgr).execute(m_dynamicLoadRule, null));
                        foreach (IBizObj bizObj in list)
                        {
                            string type = (string)((INameAddressSupport)bizObj).get("callType");
                            ICall call = (ICall)factory.createFromNickName(type, new object[] { bizObj });
                            addCall(call);
                        }
                    }
                }
			}

		}


        /// <summary>
        ///  Adds a new call to the list of calls to call.
        /// </summary>
        /// <param name="newCall"></param>
        public void addCall(ICall newCall)
        {
            try
            {
                lock (m_internalCalls)
                {
                    internalCallMember icm = new internalCallMember(newCall, Id, FAILED_CALLS_BEFORE_DISABLE, MINUTES_BEFORE_RE_ENABLE);
                    m_internalCalls.Add(icm);
                    // The value stored is the member's position just after adding it, which is the
                    // last index in the list.
                    m_internalCallKeys.Add(icm.id, m_internalCalls.IndexOf(icm));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void removeCall(Guid id)
        {
            try
            {
                lock (m_internalCalls)
                {
                    // An id that is not in the map makes the unboxing cast throw.
                    int index = (int)m_internalCallKeys[id];
                    m_internalCalls.RemoveAt(index);
                    m_internalCallKeys.Remove(id);
                    // Removing an item shifts later positions down by one, so stored indexes above
                    // the removed one are decremented. For example, with A→0, B→1 and C→2,
                    // removing B leaves A→0 and C→1. The keys are copied first so the map can be
                    // changed inside the loop.
                    foreach (object key in new ArrayList(m_internalCallKeys.Keys))
                    {
                        int keyIndex = (int)m_internalCallKeys[key];
                        if (keyIndex > index)
                            m_internalCallKeys[key] = keyIndex - 1;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public IBizObjList getWorkerList()
        {
            try
            {
                IBizObjList ret = null;
                lock (m_internalCalls)
                {
                    // Builds a snapshot under the list lock, with one "CompositeCallWorker"
                    // business object for each member, in list order.
                    ret = new FullBizObjList("Workers", Application.currentApp.bizObjMgr.getDefinition("CompositeCallWorker"));
                    foreach (internalCallMember icm in m_internalCalls)
                    {
                        IBizObj bizobj = ret.insertNew();
                        ((INameAddressSupport)bizobj).put("id", icm.id);
                        ((INameAddressSupport)bizobj).put("callType", icm.call.Id);
                        ((INameAddressSupport)bizobj).put("callDistance", icm.call.CallDistance.ToString());
                        ((INameAddressSupport)bizobj).put("methodName", icm.call.Method);
                        // Only remoting rule calls have a URL to report in "extraInfo".
                        if (icm.call is RemotingRuleMgrCall)
                            ((INameAddressSupport)bizobj).put("extraInfo", ((RemotingRuleMgrCall)icm.call).Url);
                    }
                }
                return ret;
            }
            catch (Exception)
            {
                throw;
            }
        }
	}
}
