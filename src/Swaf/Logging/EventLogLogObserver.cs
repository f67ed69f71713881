/*
 * Writes log entries to the Windows event log, using the entry type chosen when the observer is
 * built. The source name comes from the application's ApplicationId macro.
 */
using System;
using Swaf.Container;

namespace Swaf.Logging
{
	using Swaf.Logging;
	
	/// <summary>
	/// Summary description for EventLogLogObserver.
	/// </summary>
	public class EventLogLogObserver :BaseLogObserver
	{
		/// <summary>
		/// The type of this event
		/// </summary>
		private System.Diagnostics.EventLogEntryType m_eventType=System.Diagnostics.EventLogEntryType.Information;

		/// <summary>
		/// default constructor.
		/// </summary>
		public EventLogLogObserver() : base()
		{
		}
		public EventLogLogObserver(bool logCaller) : base(logCaller)
		{
		}
		public EventLogLogObserver(bool logCaller,string entryType) : base(logCaller)
		{
			this.init(entryType);
		}
		/// <summary>
		/// Calls base() implicitly, so logCaller stays false.
		/// </summary>
		public EventLogLogObserver(string entryType)
		{
			this.init(entryType);
		}
		/// <summary>
		/// The entry type is parsed without regard to case. For example, "warning" gives Warning,
		/// while "bogus" or null makes the parse throw, and the type falls back to Information.
		/// </summary>
		private void init(string entryType)
		{
			System.Diagnostics.EventLogEntryType exType;
			try
			{
				exType = (System.Diagnostics.EventLogEntryType)System.Enum.Parse( typeof(System.Diagnostics.EventLogEntryType), entryType, true);
			}
			catch (System.Exception)
			{
				exType = System.Diagnostics.EventLogEntryType.Information;
			}
			m_eventType=exType;
		}
		public void writeEntry(System.Collections.IDictionary info)
		{
			string msg = "";
			// A message that supports name addressing is written as its Xml. Any other message is
			// written as its ToString() result.
			if (info["message"] is INameAddressSupport)
				msg = ((INameAddressSupport)info["message"]).Xml;
			else
				msg = info["message"].ToString();

			System.Diagnostics.EventLog.WriteEntry(Swaf.Application.currentApp.resMgr.getMacro("ApplicationId"),msg , m_eventType);
			
		}
	
	}
}
