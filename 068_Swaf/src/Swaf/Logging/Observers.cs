/*
 * Turns a log entry dictionary into message text and hands it to Cmn.oldWriteLog; the base class
 * only carries the logCaller flag.
 */
using Swaf;
using Swaf.Container;
using System.Collections;

namespace Swaf.Logging
{
	public class BaseLogObserver
	{
		public BaseLogObserver()
		{
		}

		public BaseLogObserver(bool logCaller)
		{
			m_logCaller = logCaller;
		}

		public bool logCaller
		{
			set
			{
				m_logCaller = value;
			}
			get
			{
				return m_logCaller;
			}
		}

		protected bool m_logCaller;
	}

	public class SimpleLogObserver: BaseLogObserver
	{
		public SimpleLogObserver()
		{
		}

		public SimpleLogObserver(bool logCaller) : base(logCaller)
		{
		}
		
		public void writeEntry(IDictionary info)
		{
			// Expects "newLine" to hold a boxed bool and "message" to be non-null; a message that
			// supports INameAddressSupport is written as its Xml, anything else as its ToString
			// text.
			bool newLine = (bool) info["newLine"];
			string msgText = "";

			if (info["message"] is Swaf.Container.INameAddressSupport)
			{
				msgText = ((Swaf.Container.INameAddressSupport) info["message"]).Xml;
			}
			else
			{
				msgText = info["message"].ToString();
			}

			Cmn.oldWriteLog(msgText, newLine);
		}
	}
}
