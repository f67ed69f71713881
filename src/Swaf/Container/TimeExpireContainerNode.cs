/*
 * Holds one value that expires after a configured time, measured in DateTime ticks. The
 * constructor reads direction, length and unit from a regex match. With a sliding "after" rule,
 * each get or put pushes the deadline out again, and check clears the node once the deadline has
 * passed.
 */
using System;
using System.Text.RegularExpressions;

namespace Swaf.Container
{
	/// <summary>
	/// Summary description for TimeExpireContainerNode.
	/// </summary>
	/// 
	[Serializable]
	public class TimeExpireContainerNode : ExpireNodeBase
	{
		protected long	m_timeoutTime;
		protected long	m_timeToWait;
		protected bool	m_sliding;


		public TimeExpireContainerNode(Match mr, params object[] extraInfo)
		{
			// Four groups are the whole match plus direction, length and unit; any other shape
			// leaves the timing fields at zero.
			if (mr.Groups.Count == 4)
			{
				string	directionStr = mr.Groups[1].Value;
				double	timeLength = double.Parse(mr.Groups[2].Value);
				string	timeType = mr.Groups[3].Value;

				m_sliding = string.Compare(directionStr, "after") == 0 ? true : false;
				m_timeToWait = calcTime(timeLength, timeType);
				m_timeoutTime = DateTime.Now.Ticks + m_timeToWait; 
				m_value = extraInfo[0];
			}
		}

		public override object get(string nameAddress, params object[] infoArgs)
		{
			if (m_sliding)
				m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;
			return base.get (nameAddress, infoArgs);
		}
		public override void put(string nameAddress, object val)
		{
			if (m_sliding)
				m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;
			base.put (nameAddress, val);
		}
		protected long calcTime(double timeLength, string timeType)
		{
			long	retVal = 0;
			// One tick is 100 ns, so 1.5 minutes gives 1.5*60*10,000,000 = 900,000,000 ticks. An
			// unrecognized unit gives 0, so the node expires at the first check after creation.
			long	multVal = TimeSpan.TicksPerSecond;
			IApplication app = Application.currentApp;
			if (app.resMgr.matches("{sec}", timeType).Success)
				retVal = (long)(timeLength * multVal);
			else if (app.resMgr.matches("{minute}", timeType).Success)
				retVal = (long)(timeLength * 60.0 * multVal);
			else if (app.resMgr.matches("{hour}", timeType).Success)
				retVal = (long)(timeLength * 60.0 * 60.0 * multVal);
			else if (app.resMgr.matches("{day}", timeType).Success)
				retVal = (long)(timeLength * 24.0 * 60.0 * 60.0 *  multVal);
			return retVal;
		}
		public override void check ()
		{
			if (DateTime.Now.Ticks > m_timeoutTime)
				clear();
		}
	}
}
