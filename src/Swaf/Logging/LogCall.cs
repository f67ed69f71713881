/*
 * Filters log calls by level before passing them to a wrapped call. Each call receives a
 * dictionary as its first argument. Startup entries are dropped when startup logging is off. Other
 * entries reach the inner call only when their level is at least the threshold.
 * startupLoggingLevel can swap in a temporary threshold, which startupComplete restores, through
 * m_tmpNotifyThreshold and m_notifyOverridden.
 */
using System;
using System.Collections;

using Swaf;
using Swaf.Call;
using Swaf.Logging;



namespace Swaf.Logging
{
	public class LogCall : ICall
	{
		protected ICall m_internalCall;
		protected bool  m_notifyOverridden = false;
		protected bool   m_defaultOverride = true;
		protected int m_notifyThreshold = 1;
		protected int m_tmpNotifyThreshold = -1;
		protected bool m_allowStartupLogging = true;
		
		public LogCall(ICall internalCall, int logThresholdLevel, bool allowStartupLogging)
		{
			m_internalCall = internalCall;
			m_allowStartupLogging = allowStartupLogging;
			m_defaultOverride = true;
			// The setter marks the startup override, but only when startup logging is allowed; the
			// configured threshold set below is the one used, and the one startupComplete puts back.
			startupLoggingLevel = Application.currentApp.Log.NotifyThreshold;
			if (logThresholdLevel != -1)
			{
				m_notifyThreshold = logThresholdLevel;
			}
			else
			{
				m_notifyThreshold = Application.currentApp.Log.DefaultLevel;
			}
			m_tmpNotifyThreshold = m_notifyThreshold;
		}
		
		public int startupLoggingLevel
		{
			set
			{
				// When startup logging is off the setter does nothing, so startupComplete has
				// nothing to undo.
				if (this.m_allowStartupLogging)
				{
					this.m_tmpNotifyThreshold = m_notifyThreshold;
					this.m_notifyOverridden = true;
					this.m_notifyThreshold = value;
				}
			}
		}
		public void startupComplete()
		{
			if (m_notifyOverridden)
			{
				m_notifyThreshold = m_tmpNotifyThreshold;
				m_notifyOverridden = false;
			}
		}
		
		public CallParamOption ParamHandling {set{} get{return CallParamOption.passedOnly;}}
		public string Id  {get{return null;}}
		public string Method {get{return "";}}
		public bool WorksWithMultiCall { get {return false; }}
		
		public object call (params object[] p)
		{
			IDictionary map = (IDictionary) p[0];
			int level = -1;
			// The map must hold a bool under "isStartup", since the cast unboxes it directly.
			if ((bool) map["isStartup"] == true && m_allowStartupLogging == false)
			{
				return null;
			}
			if (map.Contains ("level"))
			{
				level = (int) map["level"];
			}
			// With threshold 2, level 3 is passed on and level 1 returns null. A negative
			// threshold blocks everything. A map without "level" keeps -1, which never passes.
			if (m_notifyThreshold >= 0 && m_notifyThreshold <= level)
			{
				return m_internalCall.call (p);
			}
			else
			{
				return null;
			}
			
		}
		public object[] CallParams {get{return null;} set{}}
		public CallDistanceType CallDistance { get {return CallDistanceType.inDomain;}}
	}
}
