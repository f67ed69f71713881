using System;
using System.Text.RegularExpressions;
using System.Xml;
using Swaf.Call;

namespace Swaf.Scheduler
{
    /// <summary>
    /// The task the "TaskTypes" factory makes from a schedule such as "in 5 min" (fires once) or "every 2 hours"
    /// (fires every 2 hours), units sec, min, hour or day; the match groups are the mode, the number and the unit.
    /// Its call is the one given to ScheduleManager.createScheduledTask, or the call the first child element of its
    /// &lt;Scheduler&gt; &lt;Task&gt; names (a "CallTypes" nickname, such as RuleMgrCall).
    /// </summary>
    public class ScheduledTask : IScheduledTask
    {
        protected string m_id;
        protected ICall m_call;
        protected bool m_repeats;
        protected TimeSpan m_interval;
        protected DateTime m_nextRun;

        public ScheduledTask(Match schedule, object[] idAndCall)
        {
            m_id = (string)idAndCall[0];
            m_call = idAndCall[1] as ICall;
            if (m_call == null)
                foreach (XmlNode node in ((XmlElement)idAndCall[1]).ChildNodes)
                    if (node is XmlElement)
                    {
                        m_call = (ICall)Application.currentApp.factories["CallTypes"].createFromNickName(node.Name, m_id, node);
                        break;
                    }
            m_repeats = schedule.Groups[1].Value == "every";
            int n = int.Parse(schedule.Groups[2].Value);
            string unit = schedule.Groups[3].Value;
            m_interval = unit.StartsWith("sec") ? TimeSpan.FromSeconds(n) : unit.StartsWith("min") ? TimeSpan.FromMinutes(n)
                : unit.StartsWith("hour") ? TimeSpan.FromHours(n) : TimeSpan.FromDays(n);
            moveToNextRepeatTime();
        }

        public bool IsSelfScheduling { get { return false; } }
        public string Id { get { return m_id; } }
        public bool IsRepeatable { get { return m_repeats; } }
        public bool IsReady { get { return DateTime.Now >= m_nextRun; } }

        public void fireNow()
        {
            m_call.call();
        }

        public void moveToNextRepeatTime()
        {
            m_nextRun = DateTime.Now + m_interval;
        }
    }
}
