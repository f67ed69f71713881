using System;
using System.Collections;
using System.IO;
using System.Diagnostics;

namespace Swaf.Logging
{

/// <summary>
/// A file-based log that, by default, is only one log file in length and, by default,
/// poses no limit on its size.
///
/// If a maximum size in bytes and a maximum number of files are given, a full log file
/// is followed by the next one, named {BASENAME}_{index}{EXTENSION}, and after the last
/// file the first one is overwritten.
/// </summary>
    public class FileLogObserver : BaseLogObserver
    {
        private StreamWriter m_log;

        private IApplication m_app;

        /// <summary>
        /// This is the name of the file that this log was initially told to create.
        /// </summary>
        private string m_logFileName;

        /// <summary>
        /// This is the file name of the log file that is currently being written to.
        /// </summary>
        private string m_curFileName = "";

        /// <summary>
        /// This is the maximum size that any given log may consume before it is closed.
        /// A value of -1 means to accept any size log.
        /// </summary>
        private long m_maxFileSizeInBytes = -1;

        /// <summary>
        /// The number of log files used in turn.
        /// </summary>
        private int m_maxFileCount = 1;

        /// <summary>
        /// This indicates which log file is being used.  An index of zero is interpreted as the log
        /// in the name of m_logFileName.  An index of more than zero is computed as {m_logFileName}_{index}.
        /// </summary>
        private int m_curFileNum = 0;

        /// <summary>
        /// The default configuration of FileLogObserver does not permit log file recycling.
        /// </summary>
        public FileLogObserver()
            {init();}

        public FileLogObserver (string fileName)
			{m_logFileName = fileName;
            init();}

        public FileLogObserver (bool logCaller) : base (logCaller)
            {init();}

        public FileLogObserver (string fileName, bool logCaller) : base (logCaller)
			{m_logFileName = fileName;
            init();}

        public FileLogObserver (bool logCaller, int maxFiles, long maxSize) : base (logCaller)
            {m_maxFileCount = maxFiles;
            m_maxFileSizeInBytes = maxSize;
            init();}

        public FileLogObserver (string fileName, bool logCaller, int maxFiles, long maxSize) : base (logCaller)
			{m_logFileName = fileName;
            m_maxFileCount = maxFiles;
            m_maxFileSizeInBytes = maxSize;
            init();}

        public FileLogObserver (int maxFiles, long maxSize)
            {m_maxFileCount = maxFiles;
            m_maxFileSizeInBytes = maxSize;
            init();}

        public FileLogObserver (string fileName, int maxFiles, long maxSize)
            {m_logFileName = fileName;
            m_maxFileCount = maxFiles;
            m_maxFileSizeInBytes = maxSize;
            init();}

        /// <summary>
        /// This routine determines which log file to start actively logging into.
        ///
        /// Without a size limit or an existing log the first file is used.  Otherwise the
        /// highest numbered existing file that is not full is used, or a missing file
        /// found above a full one.
        /// </summary>
        private void setCurrentFileNum()
            {string fileName = ""; int fileNum = 0, lastNonexistentLog = -1;
            lock (this)
                {FileInfo fileInfo = null;
                // Without a size limit every write goes to the base file, so there is no need to
                // scan for the others.
                if (m_maxFileSizeInBytes == -1 || !File.Exists (m_logFileName)) currentFileNumber = 0;
                else
				    {for (int i = m_maxFileCount - 1; i >= 0; --i)
						{fileName = buildLogName (i);
                        if (File.Exists (fileName))
                            {fileInfo = new FileInfo (fileName);
                            if (fileInfo.Length < m_maxFileSizeInBytes) {fileNum = i; break;}
                            if (lastNonexistentLog != -1) {fileNum = lastNonexistentLog; break;}}
                        else {lastNonexistentLog = i;}} // end of for
                    currentFileNumber = fileNum;}
                }}

        /// <summary>
        /// Setting the number clears the cached name so that buildLogName() builds it again.
        /// </summary>
        private int currentFileNumber {get {return m_curFileNum;} set {m_curFileNum = value; m_curFileName = "";}}

        /// <summary>
        /// Builds a log file name from the indicated fileIndex.
        /// </summary>
        /// <param name="fileIndex"></param>
        /// <returns></returns>
        private string buildLogName (int fileIndex)
            {string buildName = "";
            string fileExtension = Path.GetExtension (m_logFileName);
            string fileBaseName = Path.GetFileNameWithoutExtension (m_logFileName);
            // For example "app.log" with index 2 becomes "app_2.log"; index 0 keeps the base name.
            if (fileIndex > 0) buildName = m_logFileName.Substring (0, m_logFileName.Length - fileExtension.Length) + "_" + fileIndex.ToString () + fileExtension;
            else buildName = m_logFileName;
            return buildName;}

        private string buildLogName() {if (m_curFileName.Length == 0) {return buildLogName (m_curFileNum);} return m_curFileName;}

        /// <summary>
        /// Create a log object.
        /// </summary>
        public void init()
            {
            // Get the application.
            m_app = Application.currentApp;

            // Default to the configured log file.
            if (m_logFileName == null || m_logFileName == "") m_logFileName = "$LogFile$";
            m_logFileName = m_app.resMgr.resolve (m_logFileName);
            if (m_logFileName.ToLower().StartsWith ("file://")) m_logFileName = m_logFileName.Substring (7);
            setCurrentFileNum();

            ((Application) m_app).OnAppShutdown += new AppShutdownRequest (shutDown);

            // Every new observer writes a session header at once, which can roll over to the next
            // file.
            writeToFile (String.Format ("************* Begin Logging Session ***************"), true);}

        /// <summary>
        /// Writes the end of session line.
        /// </summary>
        /// <param name="app"></param>
        public void shutDown (IApplication app)
            {writeToFile (String.Format ("************* End Logging Session ***************"), true);}

        public void writeEntry (IDictionary info)
            {string thisMsg = "";
            if (info[ "message" ] is Swaf.Container.INameAddressSupport)
                thisMsg = ((Container.INameAddressSupport)info[ "message" ]).Xml;
            else thisMsg = info[ "message" ].ToString();
            writeToFile (thisMsg, (bool) info[ "newLine" ]);}

        /// <summary>
        /// Writes the message to the current log file, moving on to the next file when it is full.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="newLine"></param>
        private void writeToFile (string message, bool newLine)
		    {lock (this) {try
				{string curFileName = "";
                curFileName = buildLogName();

                // Figure this first.  It is used if we are moving over to another log.
                FileInfo fileInfo = null; bool logIsPastLimit = false;
                if (File.Exists (curFileName))
                    {fileInfo = new FileInfo (curFileName);
                    // With a limit, a file at exactly the limit counts as full. A missing file
                    // never counts as full.
                    logIsPastLimit = m_maxFileSizeInBytes == -1 ? false : ! (fileInfo.Length < m_maxFileSizeInBytes);}

                // Decide if we are appending to this log or having to move on to another log file.
                bool appendToLogFile = ! logIsPastLimit;
                if (logIsPastLimit)
                    {if (++m_curFileNum == m_maxFileCount) m_curFileNum = 0;} // end of if

                // Build name of the new log or the old log to be appended to.
                curFileName = buildLogName();

                // A new log always starts with a time stamped line.
                if (! appendToLogFile) newLine = true;

                // The file is opened and closed on every message, so no handle is held between
                // writes.
                m_log = new StreamWriter (curFileName, appendToLogFile);
			    if (newLine) m_log.WriteLine(currentDateTime() + "    " + message);
			    else m_log.Write(message);

                m_log.Close();}
			catch (Exception e)
				{EventLog.WriteEntry ("Swaf.Logging.FileLogObserver", String.Format( "Error opening log file '{0}'.  Error was: {1}", m_logFileName, e.ToString()), EventLogEntryType.Error);}}} // End of writeToFile().

        /// <summary>
        /// Formats the current time for a log line.
        /// </summary>
        /// <returns></returns>
        private string currentDateTime() {return System.DateTime.Now.ToString ("MM/dd/yyyy hh:mm:ss:fffffff tt");}
        } // End of class FileLogObserver.
} // End of namespace Swaf.Logging.
