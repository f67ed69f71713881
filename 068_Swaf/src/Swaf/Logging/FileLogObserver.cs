/*
 * Writes log entries to a text file, optionally rotating through a fixed number of numbered files
 * once a size limit is set. The file name is resolved once in init through the resource manager,
 * and setCurrentFileNum picks the file to resume in. Each write reopens the current file and
 * checks its size. When the limit is reached, the write moves to the next index, wrapping to 0,
 * and truncates the file it moves to. File selection and writes lock on the instance, and write
 * failures go to the system event log rather than to the caller.
 */
using System;
using System.IO;
using System.Collections;
using Swaf;
using Swaf.Container;

namespace Swaf.Logging
{
	/// <summary>
	/// File based log implementation
	/// </summary>
	public class FileLogObserver : BaseLogObserver
	{
		private StreamWriter m_log;
		private IApplication m_app;
		private string m_logFileName;
		private int m_curFileNum;
		/// <summary>
		/// -1 means no size limit: rotation never happens and only the base file is used.
		/// </summary>
		private long m_maxFileSizeInBytes = -1;
		/// <summary>
		/// Number of files in the rotation, with index 0 being the base name; the index wraps back
		/// to 0 when it reaches this count.
		/// </summary>
		private int m_maxFileCount = 1;
		private string m_curFileName = "";

		/// <summary>
		/// Constructor 
		/// </summary>
		public FileLogObserver()
		{
			init();
		}

		public FileLogObserver(string fileName)
		{
			m_logFileName = fileName;
			init();
		}

		/// <summary>
		/// Constructor with parameter indicating whether we want to log the caller
		/// </summary>
		/// <param name="logCaller">logCaller</param>
		public FileLogObserver(bool logCaller) : base(logCaller)
		{
			init();
		}


		public FileLogObserver(string fileName, bool logCaller) : base(logCaller)
		{
			m_logFileName = fileName;
			init();
		}

		public FileLogObserver(bool logCaller, int maxFiles, long maxSize) : base(logCaller)
		{
			m_maxFileCount = maxFiles;
			m_maxFileSizeInBytes = maxSize;
			init();
		}

		public FileLogObserver(string fileName, bool logCaller, int maxFiles, long maxSize) 
			: base(logCaller)
		{
			m_logFileName = fileName;
			m_maxFileCount = maxFiles;
			m_maxFileSizeInBytes = maxSize;
			init();
		}

		public FileLogObserver(int maxFiles, long maxSize)
		{
			m_maxFileCount = maxFiles;
			m_maxFileSizeInBytes = maxSize;
			init();
		}

		public FileLogObserver(string fileName, int maxFiles, long maxSize)
		{
			m_logFileName = fileName;
			m_maxFileCount = maxFiles;
			m_maxFileSizeInBytes = maxSize;
			init();
		}

		private void setCurrentFileNum()
		{
			//lock
			lock (this)
			{
				string path = "";
				int last = 0;
				// bail holds the lowest missing index seen so far while scanning from the top
				// down. An existing file under the limit is chosen; an existing full file below a
				// missing slot sends logging to that slot. With 3 files: 0 and 1 full with 2
				// missing gives 2; 0 full with 1 under the limit gives 1; all three full gives 0,
				// which the next write finds full and rotates past.
				int bail = -1;
				FileInfo fInfo = null;

				// Without a size limit, or when the base file does not exist yet, logging starts
				// at the base file.
				if (m_maxFileSizeInBytes == -1 || !File.Exists(m_logFileName))
				{
					currentFileNumber = 0;
					return;
				}

				//find which file we are currently using...
				for (int i = m_maxFileCount-1; i >= 0; i--)
				{
					path = buildLogName(i);
					if (File.Exists(path))
					{
						fInfo = new FileInfo(path);
						if (fInfo.Length < m_maxFileSizeInBytes)
						{
							last = i;
							break;
						}
						else if (bail == -1)
							continue;
						else
						{
							last = bail;
							break;
						}
					}
					bail = i;
				}
			
				currentFileNumber = last;
			}
		}

		private int currentFileNumber
		{
			get
			{
				return m_curFileNum;
			}
			// Clearing m_curFileName makes buildLogName() recompute the path from the new index.
			set
			{
				m_curFileNum = value;
				m_curFileName = "";
			}
		}

		/// <summary>
		/// Index 0 is the configured name itself; other indexes insert _N before the extension, so
		/// app.log with index 2 becomes app_2.log, and a name without an extension just gets _2
		/// appended.
		/// </summary>
		private string buildLogName(int fileIndex)
		{
			string fileName = "";
			string ext = Path.GetExtension(m_logFileName);
			string fileBaseName = Path.GetFileNameWithoutExtension(m_logFileName);
		
			if (fileIndex > 0)
			{
				fileName = 
					m_logFileName.Substring(
					0, m_logFileName.Length - ext.Length) +
					"_" + fileIndex.ToString() + ext;
			}
			else 
			{
				fileName = m_logFileName;
			}

			return fileName;
		}


		private string buildLogName()
		{
			if (m_curFileName.Length == 0)
				return buildLogName(m_curFileNum);
			return m_curFileName;
		}

		public void init() 
		{
			m_app = Swaf.Application.currentApp;
			if (m_logFileName == null || m_logFileName == "") 
				m_logFileName = "$LogFile$";

			// The name, including the $LogFile$ default, goes through the resource manager's
			// resolve before any file is examined.
			m_logFileName = m_app.resMgr.resolve(m_logFileName);

			//remove file:// from the filename if it's there..
			if (m_logFileName.ToLower().StartsWith("file://")) 
			{
				m_logFileName = m_logFileName.Substring(7);
			}

			// File selection needs the final resolved name, so it runs after resolution and before
			// the session banner is written.
			setCurrentFileNum();
			((Swaf.Application)m_app).OnAppShutdown +=new AppShutdownRequest(shutDown);
			writeToFile(string.Format("************* Begin Logging Session ***************"), true);
		}

		public void shutDown(IApplication app)
		{
			writeToFile(string.Format("************* End Logging Session ***************"), true);
		}

		public void writeEntry(IDictionary info)
		{
			string mess = "";
			if (info["message"] is INameAddressSupport) 
			{
				mess = ((INameAddressSupport)info["message"]).Xml;
			}
			else 
			{
				mess = info["message"].ToString();
			}

			// info must hold a boolean under newLine, or the unboxing cast throws.
			writeToFile(mess, (bool)info["newLine"]);
		}

		private void writeToFile(string message, bool newLine)
		{
			lock (this)
			try 
			{
				string path = "";
				path = buildLogName();

				FileInfo fInfo = null;
				bool maxSizeReached = false;

				//determine if we need a new log file...
				if (File.Exists(path))
				{
					fInfo = new FileInfo(path);
					maxSizeReached = m_maxFileSizeInBytes != -1 && fInfo.Length >= m_maxFileSizeInBytes;
				}

				bool appendFile = !maxSizeReached;

				// When the file is full, the index advances and wraps at m_maxFileCount; with 3
				// files, index 2 moves to 0. The next file is then overwritten rather than
				// appended, so its old content is lost.
				if (maxSizeReached) 
				{
					if (++m_curFileNum == m_maxFileCount)
						m_curFileNum = 0;
					
					appendFile = false;

					path = buildLogName();
				}

				// Forced so that the first line of a fresh file carries a timestamp.
				if (!appendFile)
					newLine = true;

				// The file is opened and closed on every write, so no handle is held between
				// entries; writes are serialized by the lock.
				m_log = new StreamWriter(path, appendFile );
				
				if (newLine)
					m_log.WriteLine(currentDateTime() + "    " + message);
				else 
					m_log.Write(message);
				
				m_log.Close();
			}
			catch (Exception e) 
			{
				//we had some problems with trace.log failures so we wanted to log
				//the error; this has some performance impact but should be minor
				System.Diagnostics.EventLog.WriteEntry(
					"Swaf.Logging.FileLogObserver", 
					String.Format("Error opening log file '{0}'.  Error was: {1}", 
					m_logFileName, 
					e.ToString()), 
					System.Diagnostics.EventLogEntryType.Error);
			}
		}

		private string currentDateTime() 
		{
			// hh with tt gives a 12-hour clock with an AM/PM designator, and fffffff gives
			// ten-millionths of a second.
			return DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss:fffffff tt");
		}
	}
}
