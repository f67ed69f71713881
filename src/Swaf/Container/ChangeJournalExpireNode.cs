using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO;

namespace Swaf.Container
{
    /// <summary>
    /// Clears the value from cache when one of the monitored files changes,
    /// and optionally when a certain amount of time has expired.
    /// </summary>
    public class ChangeJournalExpireNode : ExpireNodeBase
    {
        /// <summary>
        /// The time (in ticks) which the object expires.
        /// </summary>
        protected long m_timeoutTime;

        /// <summary>
        /// The amount of time (in ticks) until the object expires.
        /// </summary>
        protected long m_timeToWait;

        /// <summary>
        /// True if the time until expiration reset with every access.
        /// </summary>
        protected bool m_sliding;

        /// <summary>
        /// Constructor for the Expire Node that takes the matched expiration expression.
        /// </summary>
        /// <param name="mr">Match holding the expiration time and the files to be monitored.</param>
        /// <param name="extraInfo">The first element is the value set for the cache node.</param>
        public ChangeJournalExpireNode(Match mr, params object[] extraInfo)
            : this(extraInfo[0])
        {
            // More than two groups means the expression carries a time part: group 1 is "in" or
            // "after", group 2 the length and group 3 the unit. Otherwise group 1 holds the file
            // list.
            if (mr.Groups.Count > 2)
            {
                if (mr.Groups[1].Value.Equals("in") ||
                    mr.Groups[1].Value.Equals("after"))
                {
                    // "in" gives a fixed expiry and "after" a sliding one that each get or put
                    // renews.
                    initTimeExpire(mr.Groups[1].Value,
                                    mr.Groups[2].Value,
                                    mr.Groups[3].Value);

                    // With six groups the file list is in group 5; with fewer, this node expires
                    // on time alone.
                    if (mr.Groups.Count == 6)
                    {
                        initFileMonitors(mr.Groups[5].Value);
                    }
                }
                else
                {
                    initFileMonitors(mr.Groups[1].Value);
                }
            }
            else
            {
                initFileMonitors(mr.Groups[1].Value);
            }
        }

        /// <summary>
        /// Constructor for the Expire Node that takes the filenames on which to monitor.
        /// </summary>
        /// <param name="fileNames">Comma separated list of files to be monitored.</param>
        /// <param name="value">Value set for the cache node.</param>
        public ChangeJournalExpireNode(string fileNames, object value) : this(value)
        {
            initFileMonitors(fileNames);
        }

        /// <summary>
        /// Constructor for the Expire Node that sets the value of the node.
        /// </summary>
        /// <param name="value">Value set for the cache node.</param>
        private ChangeJournalExpireNode(object value)
        {
            this.m_value = value;
        }

        // State variables for checking change journal
        private string m_fileName = "";
        private string m_filePath = "";
        private IList m_monitors = new ArrayList();

        /// <summary>
        /// True of the object should expire after a certain amount of time.
        /// </summary>
        protected bool m_isTimeExpireAlso = false;

        /// <summary>
        /// initialize the object's expiration time.
        /// </summary>
        private void initTimeExpire(string type, string timeLen, string timeType)
        {
            m_isTimeExpireAlso = true;
            // Throws if the length is not a number, and the exception leaves the constructor.
            double temp = double.Parse(timeLen);
            m_sliding = (string.Compare(type, "after") == 0);

            // calculate the amount of time the object should be valid.
            m_timeToWait = calcTime(temp, timeType);

            // stamp the final expiration time.
            m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;
        }

        /// <summary>
        /// return expire time in ticks.
        /// </summary>
        protected long calcTime(double timeLength, string timeType)
        {
            long temp = 0;
            // One tick is 100 ns, so 1.5 minutes becomes 1.5 * 60 * 10,000,000 = 900,000,000
            // ticks.
            long ticksPerSecond = TimeSpan.TicksPerSecond;
            IApplication app = Application.currentApp;

            if (app.resMgr.matches("{sec}", timeType).Success)
                temp = (long)(timeLength * ticksPerSecond);
            else if (app.resMgr.matches("{minute}", timeType).Success)
                temp = (long)(timeLength * 60 * ticksPerSecond);
            else if (app.resMgr.matches("{hour}", timeType).Success)
                temp = (long)(timeLength * 60 * 60 * ticksPerSecond);
            else if (app.resMgr.matches("{day}", timeType).Success)
                temp = (long)(timeLength * 24 * 60 * 60 * ticksPerSecond);

            // A unit matching none of the resources yields 0, so the value expires at the first
            // check after construction.
            return temp;
        }

        /// <summary>
        /// Initialize file monitors to watch the given files.
        /// </summary>
        /// <param name="fileNames">String containing a comma separated list of files to watch</param>
        private void initFileMonitors(string fileNames)
        {
            string[] files;
            // Entries are split on commas only; each one is resolved on its own against the
            // current directory if relative.
            if(fileNames.IndexOf(',') > -1)
                files = fileNames.Split(',');
            else
            {
                files = new string[1];
                files[0] = fileNames;
            }

            string file;
            string fileName;
            string filePath;
            FileInfo fi;
            FileSystemWatcher monitor;
            foreach (string fName in files)
            {
                file = fName;
                fileName = "";
                filePath = "";

                // Create the file system watcher
                try
                {
                    // Get the filename which should be monitored
                    fi = new FileInfo(file);
                    fileName = fi.Name;
                    // An empty or invalid entry throws here and is only traced, so the remaining
                    // files are still watched.
                    filePath = fi.Directory.FullName;

                    // Create a new FileSystemWatcher and set up the filters
                    monitor = new FileSystemWatcher(filePath, fileName);
                    // LastAccess is included, so an access-time update alone also clears the
                    // value.
                    monitor.NotifyFilter =
                        NotifyFilters.FileName |
                        NotifyFilters.DirectoryName |
                        NotifyFilters.LastWrite |
                        NotifyFilters.LastAccess;

                    monitor.Changed += new FileSystemEventHandler(monitor_Changed);
                    monitor.Created += new FileSystemEventHandler(monitor_Changed);
                    monitor.Deleted += new FileSystemEventHandler(monitor_Changed);
                    // Renamed has its own delegate type, so it needs its own handler.
                    monitor.Renamed += new RenamedEventHandler(monitor_Renamed);

                    // Raising is switched on only after all handlers are attached, so no early
                    // event goes unhandled.
                    monitor.EnableRaisingEvents = true;
                    // Keeping the watcher in the list holds a reference to it for the life of this
                    // node.
                    m_monitors.Add(monitor);
                }
                catch (Exception ex) 
                {
                    //class is not Application aware, use the global SwafApp variable
                    Application.currentApp.Trace.write(Logging.TraceLevels.Verbose, "Error creating change journal monitor for folder {0}.\n{1}", filePath, ex.ToString());
                }
            }
        }

        /// <summary>
        /// If the expiration time has passed we throw out the cache item.
        /// </summary>
        public override void check()
        {
            // Only time expiry is handled here; file changes clear the value straight from the
            // watcher events. A strict comparison keeps the value through the exact timeout tick.
            if (m_isTimeExpireAlso && 
                DateTime.Now.Ticks > m_timeoutTime)
            {
                clear();
            }
        }

        /// <summary>
        /// Once the value is dropped the node is done, so its watchers are disposed and hold no
        /// watch handles or event threads. When the container cancels the clear, the node keeps
        /// its value and its watchers.
        /// </summary>
        public override void clear()
        {
            base.clear();
            if (m_isExpired)
                foreach (FileSystemWatcher monitor in m_monitors)
                    monitor.Dispose();
        }

        #region file monitor event handlers
        /// <summary>
        /// When any file is changed this is called.
        /// </summary>
        private void monitor_Changed(object sender, FileSystemEventArgs e)
        {
            //class is not Application aware, use the global SwafApp variable
            Application.currentApp.Trace.write(Logging.TraceLevels.Verbose, "Expired file {0}", ((FileSystemWatcher)sender).Path);
            // Watcher events arrive on thread-pool threads, so this clear can run alongside get or
            // put.
            clear();
        }

        private void monitor_Renamed(object sender, RenamedEventArgs e)
        {
            //class is not Application aware, use the global SwafApp variable
            Application.currentApp.Trace.write(Logging.TraceLevels.Verbose, "Expired file {0}", ((FileSystemWatcher)sender).Path);
            clear();
        }
        #endregion

        #region object overrides
        /// <summary>
        /// If parameters are sent to get then we need to check if we should restart the time 
        /// value to determine the duration of our hold on to the underlying value.
        /// </summary>
        public override object get(string nameAddress, params object[] infoArgs)
        {
            // Renewing before the base call means every read pushes expiry to now plus the wait; a
            // fixed expiry is never moved.
            if (m_sliding)
                m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;

            return base.get(nameAddress, infoArgs);
        }

        /// <summary>
        /// If the object is set or "put", we check to see if we should restart the time 
        /// value to determine the duration of our hold on to the underlying value.
        /// </summary>
        public override void put(string nameAddress, object val)
        {
            // Writes renew a sliding expiry the same way reads do.
            if (m_sliding)
                m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;

            base.put(nameAddress, val);
        }
        #endregion
    }
}
