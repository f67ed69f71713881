/*
 * Holds a cached value that is dropped when any watched file is changed, created, deleted or
 * renamed, and optionally when a time limit passes. The constructors parse the file list and an
 * optional time spec, set up one FileSystemWatcher per file, and record a deadline in ticks. check
 * compares that deadline with the clock, while get and put push it forward in sliding mode. Both
 * the time path and the file events go through clear, which disposes the watchers once the base
 * has marked the node expired.
 */
namespace Swaf.Container {

using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;
using Swaf;
using Swaf.Logging;

/// <summary>
/// ChangeJournalExpireNode class to expire key based on a change journal 
/// and optionally based on time
/// </summary>
public class ChangeJournalExpireNode : ExpireNodeBase {
	protected bool	 m_isTimeExpireAlso;
	protected long m_timeoutTime;
	protected long m_timeToWait;
	protected bool	m_sliding;
	string m_fileName="";
	string m_filePath="";
	IList m_monitors = new ArrayList();

	/// <summary>
	/// Group 1 decides the form. "in" or "after" means groups 1 to 3 hold the time spec, and when
	/// there are six groups, group 5 lists the files. Otherwise group 1 is the file list. The
	/// cached value is extraInfo[0].
	/// </summary>
	public ChangeJournalExpireNode(Match mr, params object[] extraInfo) : this(extraInfo[0]) {
		if (mr.Groups.Count > 2) {
			if (mr.Groups[1].Value.Equals("in") || mr.Groups[1].Value.Equals("after")) {
				initTimeExpire(mr.Groups[1].Value, mr.Groups[2].Value, mr.Groups[3].Value);
				if (mr.Groups.Count == 6) {
					initFileMonitors(mr.Groups[5].Value);
				}
			} else {
				initFileMonitors(mr.Groups[1].Value);
			}
		} else {
			initFileMonitors(mr.Groups[1].Value);
		}
	}

	private ChangeJournalExpireNode(object value) {
		m_value = value;
	}

	public ChangeJournalExpireNode(string fileNames, object value ) : this(value) {
		initFileMonitors(fileNames);
	}

	/// <summary>
	/// With "after" the deadline slides on each access; with "in" it stays fixed at construction
	/// time plus the wait. A timeLen that is not a number makes double.Parse throw.
	/// </summary>
	private void initTimeExpire(string type, string timeLen, string timeType ) {
		m_isTimeExpireAlso = true;
		double tl = double.Parse(timeLen);
		this.m_sliding = String.Compare(type, "after") == 0;
		m_timeToWait = calcTime(tl, timeType );
		m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;
	}

	/// <summary>
	/// converts the given timelength and the type to the number of ticks
	/// </summary>
	/// <param name="timeLength"></param>
	/// <param name="timeType"></param>
	/// <returns></returns>
	protected long calcTime( double timeLength, string timeType) {
		// The first unit pattern that matches wins. An unknown unit leaves 0 ticks, so the
		// deadline becomes the current time. At 10,000,000 ticks per second, 5 minutes gives
		// 5*60*10,000,000 = 3,000,000,000 ticks.
		long ticks = 0;
		int TICKSINSEC = 10000000;

		IApplication app = Application.currentApp;

		if ( app.resMgr.matches("{sec}", timeType).Success ) {
			ticks = (long) (timeLength * TICKSINSEC);
		} else if ( app.resMgr.matches("{minute}", timeType).Success ) {
			ticks = (long) (timeLength * 60 * TICKSINSEC);
		} else if ( app.resMgr.matches("{hour}", timeType).Success ) {
			ticks = (long) (timeLength * 60 * 60 * TICKSINSEC);
		} else if ( app.resMgr.matches("{day}", timeType).Success ) {
			ticks = (long) (timeLength * 24 * 60 * 60 * TICKSINSEC);
		}
		return ticks;
	}
	
	private void initFileMonitors(string fileNames) {
		string[] fnarr;
		// Commas separate file names. Each name is watched in its own directory, with the file
		// name as the filter. A name that fails is logged and skipped, and the others are still
		// watched.
		if (fileNames.IndexOf(',') > -1) {
			fnarr = fileNames.Split(new char[] {','});
		} else {
			fnarr = new string[] {fileNames};
		}
		foreach (string fn in fnarr) {
			string name="", dir="";

			try {
				FileInfo fi = new FileInfo(fn);
				name = fi.Name;
				dir = fi.Directory.FullName;
				FileSystemWatcher fw = new FileSystemWatcher(dir, name);
				fw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
				fw.Changed += new FileSystemEventHandler(monitor_Changed);
				fw.Created += new FileSystemEventHandler(monitor_Changed);
				fw.Deleted += new FileSystemEventHandler(monitor_Changed);
				fw.Renamed += new RenamedEventHandler(monitor_Renamed);
				fw.EnableRaisingEvents = true;
				m_monitors.Add(fw);
			} catch (Exception ex) {
				Application.currentApp.Trace.write(TraceLevels.Error,"Error creating change journal monitor for folder {0}.\n{1}", dir, ex.ToString());
			}
		}
	}

	public override object get(string nameAddress, params object[] infoArgs) {
		if (m_sliding) {
			m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;
		}
		return base.get(nameAddress, infoArgs);
	}

	public override void put(string nameAddress, object val) {
		if (m_sliding) {
			m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;
		}
		base.put(nameAddress, val);
	}

	/// <summary>
	/// check to see if we timed out
	/// </summary>
	public override void check() {
		if ( m_isTimeExpireAlso ) {
			if ( DateTime.Now.Ticks > m_timeoutTime) {
				clear();
			}
		}
	}

	/// <summary>
	/// Once the value is dropped the node is done, so its watchers are disposed. When the
	/// container cancels the clear, the node keeps its value and its watchers.
	/// </summary>
	public override void clear() {
		base.clear();
		if (m_isExpired) {
			foreach (FileSystemWatcher monitor in m_monitors) {
				monitor.Dispose();
			}
		}
	}

	private void monitor_Changed(object sender, FileSystemEventArgs e) {
		Application.currentApp.Trace.write(TraceLevels.Error, "Expired file {0}", ((FileSystemWatcher) sender).Path);
		clear();
	}

	private void monitor_Renamed(object sender, RenamedEventArgs e) {
		Application.currentApp.Trace.write(TraceLevels.Error, "Expired file {0}", ((FileSystemWatcher) sender).Path);
		clear();
	}

} // end of class
} // end of namespace
