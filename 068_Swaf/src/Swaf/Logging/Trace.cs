using System;
using System.Collections;
using Swaf.Container;

namespace Swaf.Logging{///<summary>
/// Trace log that filters messages by level and passes them on to the observers of this log.
///</summary>
public class Trace : BaseLog, ITrace, ISubject
{
	protected int m_defaultLevel;
    /// <summary>
    /// The defaultLevel and notifyThreshold arguments set the default level and the notify threshold.
    /// </summary>
    public Trace(string groupName, int defaultLevel, int notifyThreshold) : base(groupName)
    {
        m_defaultLevel = defaultLevel;
        m_notifyThreshold = notifyThreshold;
    }
	
	public int NotifyThreshold 
	{ 
		get { return m_notifyThreshold; } 
		set { m_notifyThreshold = value; }
	}
	
	public int DefaultLevel
	{
		get { return m_defaultLevel; }
		set { m_defaultLevel = value; }
	}
	
	#region Trace Interface

	public void write(TraceLevels traceLevel, string msg, params object[] replacements)
	{
		write((int)traceLevel, msg, replacements);
	}
	
	public void write(int traceLevel, string msg, params object[] replacements)
	{
		// Formatting happens before the level check, so a malformed format string throws even when
		// the message would be filtered out.
		writeInfo(traceLevel, String.Format(msg, replacements));
	}	

	public void write(TraceLevels traceLevel, INameAddressSupport info)
	{
		writeInfo((int)traceLevel, info);
	}
	
	public void write(int traceLevel, INameAddressSupport info)
	{
		writeInfo(traceLevel, info);
	}

    #endregion

	private void writeInfo(int traceLevel, object msg)
	{
		// A negative threshold turns tracing off. Otherwise only levels at or above the threshold
		// reach the observers.
		if(m_notifyThreshold >= 0 && m_notifyThreshold <= traceLevel)
		{
			IDictionary info = new System.Collections.Hashtable();
			info["time"] = DateTime.Now;
			info["level"] = traceLevel;
			info["message"] = msg;
			info["newLine"] = true;
            info["isStartup"] =  false;
			
			notifyObservers(info);
		}
	}
}
}
