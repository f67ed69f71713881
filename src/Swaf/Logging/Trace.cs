using System;
using System.Collections;
using Swaf.Container;

namespace Swaf.Logging
{
    /// <summary>
    /// A simple class that provides a useful interface to a given log.
    /// This class provides most convenient trace calls.
    /// </summary>
	public class Trace : BaseLog, ITrace, ISubject
	{
		protected int m_defaultLevel;
		
        /// <summary>
        /// Constructs a log with a name.
        /// </summary>
		public Trace(string groupName, int defaultLevel, int notifyThreshold ) : base(groupName)
		{
			m_defaultLevel = defaultLevel;
			m_notifyThreshold = notifyThreshold;
		}
		
        /// <summary>
        /// This threshold indicates that any message in the trace log with a level lower than the
        /// given number will not be reported to the log.  This is a cheap and very early filter of
        /// messages!
        /// </summary>
		public int NotifyThreshold {
			get {return m_notifyThreshold;}
			set {m_notifyThreshold = value;}
			}
			
        /// <summary>
        /// This is the level at which any message is logged when it is logged without the benefit
        /// of a log level assignment.
        /// </summary>
		public int DefaultLevel {
			get {return m_defaultLevel;}
			set {m_defaultLevel = value;}
			}
		
		public void write( TraceLevels traceLevel, string msg, params object[] replacements ) {write ( (int) traceLevel, msg, replacements );}
		
		public void write( int traceLevel, string msg, params object[] replacements )
		{
		    writeInfo( traceLevel, string.Format( msg, replacements ) );
		}
		
		public void write( TraceLevels traceLevel, INameAddressSupport info ) {writeInfo ((int)traceLevel, info);}
		
		public void write( int traceLevel, INameAddressSupport info )
		{
		    writeInfo( traceLevel, info );
		}
		
		private void writeInfo ( int traceLevel, object msg )
            {
			// A negative threshold turns notification off entirely; otherwise only levels at or
			// above the threshold reach the observers.
			if ( m_notifyThreshold >= 0 && m_notifyThreshold <= traceLevel ) {
				Hashtable info = new Hashtable();
				// Observers read these keys; FileLogObserver casts "newLine" to bool and reads
				// "message".
				info[ "newLine" ] = true;
				info[ "isStartup" ] = false;
				info[ "level" ] = traceLevel;
				info[ "message" ] = msg;
				info[ "time" ] = DateTime.Now;

				notifyObservers( info );
			    }
		    }
		} // end of class
} // end of namespace
