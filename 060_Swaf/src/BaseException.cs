using System;
using System.Threading;
using Swaf.Logging;
using Swaf;

namespace Swaf
{
	/// <summary>
	/// The Base Exception class for all Applications.  Users of giving infrastructure services subclass this for exceptions they throw.
	/// </summary>
	[Serializable]
	public class BaseException : System.ApplicationException
	{
		#region Setup

		/// <summary>Sets the bridge to the Log</summary>
		public static void defineLog(ILog l)
		{
			// The bridge is static, so every BaseException in the process writes to the log set
			// last; null turns logging off.
			s_log = l;
		}

		/// <summary>Sets the bridge to the Trace</summary>
		public static void defineTrace(ITrace t)
		{
			// Static like the log bridge; null means no trace entry is written when exceptions are
			// created.
			s_trace = t;
		}

		/// <summary>Sets the bridge to the audit</summary>
		public static void defineAudit(IAudit a)
		{
			// Static; null makes writeAudit do nothing.
			s_audit = a;
		}

		/// <summary>Turns logging and tracing of new exceptions on or off for the current thread</summary>
		public static void suppressLogging(bool suppress)
		{
			// The named slot is per thread, so suppressing here leaves exceptions raised on other
			// threads still logging and tracing.
			LocalDataStoreSlot slot = Thread.GetNamedDataSlot("suppressLogging");
			Thread.SetData(slot, suppress);
		}

		/// <summary>True if logging and tracing of new exceptions is suppressed for the current thread</summary>
		public static bool isLoggingSuppressed()
		{
			LocalDataStoreSlot slot = Thread.GetNamedDataSlot("suppressLogging");
			object suppressed = Thread.GetData(slot);
			// A thread that never called suppressLogging has no data in the slot, which reads as
			// not suppressed.
			return suppressed != null && (bool)suppressed;
		}

		#endregion

		#region Constructors
		/// <summary>
		/// Create your exception instance with this
		/// </summary>
		public BaseException() : base()	 
		{ 
			// Tracing and logging happen at construction, not at throw, so an exception built but
			// never thrown is still recorded.
			writeTraceEntry();
			writeLogEntry();
		}

		/// <summary>
		/// A deserialized exception is traced and logged again on the receiving side, as if newly
		/// created.
		/// </summary>
		public BaseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) 
		{
			writeTraceEntry();
			writeLogEntry();
		}

		public BaseException(string msg) : base(msg)  
		{
			writeTraceEntry();
			writeLogEntry();
		}

		public BaseException(string msg, System.Exception innerException) : base(msg, innerException)  
		{
			writeTraceEntry();
			writeLogEntry();
		}

		#endregion

		#region Properties

		/// <summary>Gets or Sets the debug level that every thrown <see cref="BaseException"/> gets created with</summary>
		public static int ExceptionTraceLevel { get { return s_exceptionTraceLevel; }  set { s_exceptionTraceLevel = value; }  }


		/// <summary>
		/// Gets or Sets the logging level that <see cref="BaseException"/> instances write themselves to the Log [if logging is setup]
		/// </summary>
		public static int DefaultLogLevel { get { return s_defaultLogLevel; }  set { s_defaultLogLevel = value; }  }

		/// <summary>
		/// Turn Logging of <see cref="BaseException"/> instances on or off 
		/// </summary>
		public static bool LogExceptions { get { return s_logExceptions; }  set { s_logExceptions = value; }  }

		/// <summary>
		/// Walks the whole inner exception chain each time it is read.
		/// </summary>
		public string FullExceptionString { get{return getFullExceptionString(this); } }

		#endregion
		
		#region Methods
		/// <summary>Writes the exception to the Log with level <see cref="DefaultLogLevel"/> if <see cref="LogExceptions"/> is Enabled, else does nothing</summary>
		protected void writeLogEntry()
		{
			// Both the global switch and the per-thread suppression must allow it; LogExceptions
			// starts false.
			if (LogExceptions && !isLoggingSuppressed())
				writeLog();
		}

		/// <summary>Writes the exception information to the log with level <see cref="DefaultLogLevel"/></summary>
		virtual public void writeLog() 
		{
			writeLog(s_defaultLogLevel, getFullExceptionString(this)); 
		}

		/// <summary>Writes the exception information to the log with the specified log level</summary>
		virtual public void writeLog(int logLevel) 
		{
			writeLog(logLevel, getFullExceptionString(this)); 
		}

		/// <summary>
		/// Writes the exception information to the log with level <see cref="DefaultLogLevel"/>
		/// </summary>
		virtual public void writeLog(string additionalInfo, params object[] changes) 
		{
			// additionalInfo and changes are not passed on; the full exception string is logged
			// instead.
			writeLog(s_defaultLogLevel, getFullExceptionString(this)); 
		}

		/// <summary>Writes the given information to the log with the specified log level
		/// </summary>
		/// <param name="logLevel"></param>
		/// <param name="additionalInfo"></param>
		/// <param name="changes"></param>
		virtual public void writeLog(int logLevel, string additionalInfo, params object[] changes)
		{
			// The message is passed as a format string with changes as its arguments, so braces in
			// additionalInfo are read as placeholders.
			if (s_log != null)
				s_log.println(logLevel, additionalInfo, changes);
		}

		/// <summary>
		/// Write this Exception to the audit
		/// </summary>
		/// <param name="eventId"></param>
		/// <param name="additionalData"></param>
		virtual public void writeAudit(string eventId, string additionalData)
		{
			if (s_audit != null)
				s_audit.write(eventId, getFullExceptionString(this), additionalData);
		}


		/// <summary>Writes the exception to the Trace with level <see cref="ExceptionTraceLevel"/> if a Trace is defined and logging is not suppressed</summary>
		private void writeTraceEntry()
		{
			if (s_trace != null && !isLoggingSuppressed())
			{
				// Runs from the constructor, so a subclass's fields are not yet set when its
				// Message is read here.
				s_trace.write(ExceptionTraceLevel, "Exception created: {0}", getFullExceptionString(this));
			}
		}

		
		/// <summary>
		/// returns the full string representation of the given exception, including its innerException chain.  
		/// </summary>
		/// <param name="e"><see cref="System.Exception"/> instance the return string is the full representation of</param>
		/// <returns>System.String - The fullExceptionString</returns>
		private string getFullExceptionString(Exception e)
		{
			if (e == null)
				return String.Empty;

			// Recursion ends at the first null InnerException, which adds an empty string; for one
			// inner exception the result is "Outer:msg\n\t\tInner:msg2\n\t\t".
			return String.Format("{0}:{1}\n\t\t{2}", e.GetType().FullName, e.Message, getFullExceptionString(e.InnerException));
		}

		#endregion

		#region Data Members

		/// <summary>Default Exception Trace Level</summary>
		protected static int s_exceptionTraceLevel = 0;

		/// <summary>Default Exception Log Level</summary>
		protected static int s_defaultLogLevel = 0;

		/// <summary>The bridge to the Log</summary>
		protected static ILog s_log = null;

		/// <summary>The bridge to the Trace</summary>
		protected static ITrace s_trace = null;

		/// <summary>The bridge to the audit</summary>
		protected static IAudit s_audit = null;

		/// <summary>Indicates whether new instances of exception should log themselves or not</summary>
		protected static bool s_logExceptions = false;
		#endregion
	}
}
