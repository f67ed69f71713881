/*
 * Holds the logCaller flag for the log observers. It is false unless a constructor or the property
 * sets it.
 */
namespace Swaf.Logging
{
	public class BaseLogObserver
	{
		protected bool m_logCaller=false;
		public BaseLogObserver()
		{
		}

		public BaseLogObserver(bool logCaller)
		{
			m_logCaller=logCaller;
		}
		public bool logCaller
		{
			get
			{
				return m_logCaller;
			}
			set
			{
				m_logCaller=value;
			}
		}
	}

}
