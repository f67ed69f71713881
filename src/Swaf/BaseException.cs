using System;
using System.Threading;
using Swaf.Logging;

namespace Swaf
{
	/// <summary>
	/// BaseException is the base from which all custom exceptions should be inherited.  It will handle logging 
	/// of exceptions and tracing.
	/// </summary>
	/// <remarks>
	/// BaseException will also append the trace string from an inner exception.
	/// </remarks>
	[Serializable]
	public class BaseException : System.ApplicationException
	{
        /// <summary>
        /// Use this method to define the logger you wish to use for BaseException.
        /// </summary>
        /// <param name="l"></param>
        public static void defineLog(ILog l)
        {
            // Replaces the logger for every BaseException in the process; null turns logging off,
            // because writeLog checks for null before calling println.
            s_log = l;
        }

        /// <summary>
        /// Use this method to define the tracer to use for BaseException.
        /// </summary>
        /// <param name="t"></param>
        public static void defineTrace(ITrace t)
        {
            s_trace = t;
        }

        /// <summary>
        /// Use this method to define the auditor you wish to use for BaseException.
        /// </summary>
        /// <param name="a"></param>
        public static void defineAudit(IAudit a)
        {
            // Replaces the process-wide auditor; writeAudit does nothing while this is null.
            s_audit = a;
        }

        /// <summary>
        /// Use this static method to suppress the logging of BaseExceptions on a per thread basis.  This can be
        /// useful if you are logging the exception somewhere else.
        /// </summary>
        /// <param name="suppress"></param>
        public static void suppressLogging(bool suppress)
        {
            // A named data slot is per thread, so suppression set here only affects exceptions
            // constructed on the calling thread.
            LocalDataStoreSlot slot = System.Threading.Thread.GetNamedDataSlot("suppressLogging");
            System.Threading.Thread.SetData(slot, suppress);
        }

        /// <summary>
        /// Use this method to verify logging state.
        /// </summary>
        /// <returns></returns>
        public static bool isLoggingSuppressed()
        {
            LocalDataStoreSlot slot = System.Threading.Thread.GetNamedDataSlot("suppressLogging");
            object o = System.Threading.Thread.GetData(slot);
            // A thread that never called suppressLogging has no value in the slot, so it reads as
            // not suppressed.
            return o != null && (bool) o;
        }

        /// <summary>
        /// Property used to access the trace level of exceptions. Default is 0.
        /// </summary>
        public static int ExceptionTraceLevel { get { return s_exceptionTraceLevel; } set { s_exceptionTraceLevel = value; } }
        /// <summary>
        /// Static property used to get and set the default log level of BaseExceptions.  Default is 0.
        /// </summary>
        /// <remarks>
        /// Warning: The level of the logging must no exceed what is defined in the configuration file that is
        /// used by Application.  Application is used to create an instance of an ILog object.
        /// </remarks>
        public static int DefaultLogLevel { get { return s_defaultLogLevel; } set { s_defaultLogLevel = value; } }
        /// <summary>
        /// Static property used to get and set the logging or exceptions. 
        /// </summary>
        public static bool LogExceptions { get { return s_logExceptions; } set { s_logExceptions = value; } }

        #region Static data members
        protected static int s_exceptionTraceLevel = 0;
		protected static int s_defaultLogLevel = 0;
		protected static ILog s_log = null;
		protected static ITrace s_trace = null;
		protected static IAudit s_audit = null;
        /// <summary>
        /// Logging is off by default; tracing has no such switch and runs whenever a tracer is
        /// defined.
        /// </summary>
        protected static bool s_logExceptions = false;
        #endregion Static data members

		public BaseException()
		{
			writeTraceEntry();
			writeLogEntry();
		}

		/// <summary>
		/// Deserializing also traces and logs, so an exception passed across a boundary is recorded
		/// again on the receiving side.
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
		
		public BaseException(string msg, Exception innerException) : base(msg, innerException) 
		{
			writeTraceEntry();
			writeLogEntry();
		}

		/// <summary>
		/// Called from every constructor, so an exception is logged at creation, whether or not it
		/// is ever thrown.
		/// </summary>
		protected void writeLogEntry()
		{
			if (LogExceptions && !isLoggingSuppressed())
                writeLog();
		}
		/// <summary>
		/// Use this method to write a log message, using the information from the exception and the 
		/// default log level.
		/// </summary>
		public virtual void writeLog()
		{
			writeLog(s_defaultLogLevel, getFullExceptionString(this));
		}
		/// <summary>
		/// Use this method to write a log message, using the information from the exception and the 
		/// supplied log level.
		/// </summary>
		public virtual void writeLog(int logLevel)
		{
			writeLog(logLevel, getFullExceptionString(this));
		}
		/// <summary>
		/// Use this method to write a log message, using the information from the exception and 
		/// additional information.  This method uses the current default log level.
		/// </summary>
		/// <param name="additionalInfo"></param>
		public virtual void writeLog(string additionalInfo, params object[] changes)
		{
			// The additionalInfo and changes arguments are not passed on; this writes the same
			// text as writeLog().
			writeLog(s_defaultLogLevel, getFullExceptionString(this));
		}
		/// <summary>
		/// Use this method to write a log message, using the information from the exception, the supplied
		/// log level, and additional information.
		/// </summary>
		public virtual void writeLog(int logLevel, string additionalInfo, params object[] changes)
		{
			// The message is passed as a format string to println, so braces inside exception
			// messages reach the logger as format text.
			if (s_log != null)
				s_log.println(logLevel, additionalInfo, changes);
		}
		/// <summary>
		/// Use this method to write an audit entry, using the information from the exception and the 
		/// supplied event, and additional information.
		/// </summary>
		/// <param name="eventId"></param>
		/// <param name="additionalData"></param>
		public virtual void writeAudit(string eventId, string additionalData)
		{
			if (s_audit != null)
				s_audit.write(eventId, getFullExceptionString(this), additionalData);
		}
		/// <summary>
		/// Internal method that is used write a tracing message.
		/// </summary>
		private void writeTraceEntry()
		{
			// The same per-thread suppression switch applies to tracing, but LogExceptions does
			// not.
			if (s_trace != null && !isLoggingSuppressed())
				s_trace.write(ExceptionTraceLevel, "Exception created: {0}", getFullExceptionString(this));
		}
		/// <summary>
		/// Property takes the strings from all inner exceptions of class Exception, and returns the 
		/// strings concatenated with \n between each exception
		/// </summary>
		public string FullExceptionString { get { return getFullExceptionString(this); } }
	
		/// <summary>
		/// Return the Message.ToString() of all the Inner Exceptions of the exception
		/// separated by \n
		/// </summary>
		/// <param name="e"> 
		/// The exception to get the message string of the inner exception.
		/// </param>
		private string getFullExceptionString(Exception e)
		{
			// Recursion ends at the innermost exception; an exception with two inner levels yields
			// three "Type:Message" entries, each followed by a newline and two tabs.
			if (e == null)
				return string.Empty;
			else
				return string.Format("{0}:{1}\n\t\t{2}", e.GetType().FullName, e.Message, getFullExceptionString(e.InnerException));
		}

	}
}
