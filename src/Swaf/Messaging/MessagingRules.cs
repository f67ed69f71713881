using System;
using System.Web;
using System.Xml;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Swaf;
using Swaf.BizRule;

namespace Swaf.Messaging
{
	public class MessagingRules
	{
		public void CsfMessagingMonitorQueue(IApplication app, IRuleContext context, QueueConnectionInfo info, Call.ICall observer)
		{
			CsfMessagingMonitorQueue(app, context, info, observer, null);
		}

		public void CsfMessagingMonitorQueue(IApplication app, IRuleContext context, QueueConnectionInfo info, Call.ICall observer, string delayTime)
		{
			// The queue name with dots turned into dashes is the appData key for this queue's
			// state; the stop rule and the reader rule build the same key, so all three must stay
			// in step.
			string uniqueKeyForThisInstance = info.QueueName.Replace('.','-');

			try
			{
				// don't restart if we have been asked to stop
				bool beenAskedToStop = this.beenAskedToStop(app,uniqueKeyForThisInstance);

				if(beenAskedToStop == false)
				{
					// An empty delay means monitor now; any other value only schedules a later run
					// with an empty delay, so the scheduled run does the real work.
					if (delayTime == null || delayTime.Length == 0)
					{
						app.appData[uniqueKeyForThisInstance] = "running";
						// store this info away so the following rule has access to it
						context.put("queueInfo", info);
						context.put("observers",observer);
						context.put("msgSys", app.factories["MessagingSystems"].createFromNickName(info.MessagingSystemId));
						// When not reading to the end, the message count at start caps the reads,
						// so each pass reads at most the messages present when it began.
						if(info.ReadToEnd == false)
						{
							long nCount = info.createConnection().MessageCount;
							context.put("MaxMessagesToRead",nCount);
							// Starts at one because the first reader rule started below counts as
							// the first read.
							context.put("NumReadsInitiated",(long)1);
						}
						IInitialRequest mainTask = context.RuleGroup.MainRequest;
						mainTask.MinWorkers = info.MinThreads;
						mainTask.MaxWorkers = info.MaxThreads;
						// Starts a single reader; every reader that gets a message starts more
						// readers itself.
						IRuleGroup ruleGrp= app.ruleMgr.executeAsync(context, "CsfMessagingProcessSingleMessage", null, "", new object[] { info, observer });
						// wait for completion so we know if we should reschedule
						ruleGrp.waitForCompletion(true);
					}
					else
					{
						// schedule this task to happens again in delay time
						this.scheduleMonitoring(app,delayTime,info,observer);
						return;
					}
				}
				else
				{
					app.Log.println("Queue {0} has been requested to shutdown.", info.QueueName);
				}
			}
			catch (Exception x)
			{
				app.Log.println("Exception while trying to process message on Queue {0}: {1}", info.QueueName, x.Message);
			}


			// This runs even when the first block threw, so a failed pass still reschedules unless
			// a stop was asked for or there is no interval.
			try
			{
				// only reschedule if not supposed to stop and we have a schedule interval
				// don't restart if we have been asked to stop
				bool beenAskedToStop = this.beenAskedToStop(app,uniqueKeyForThisInstance);

				if(beenAskedToStop == false && info.ScheduleInterval != null && info.ScheduleInterval.Length > 0 )
				{
					// figure out the name of the monitoring function we want to call again
					this.scheduleMonitoring(app,info.ScheduleInterval,info,observer);
				}
				else
				{
					app.Log.println("Queue {0} has been shutdown.", info.QueueName);
					// Marking the queue stopped here also makes beenAskedToStop true for later
					// runs, so only a new "running" value lets monitoring start again.
					app.appData[uniqueKeyForThisInstance] = "stopped";
					app.Log.println("Not rescheduling Monitor Queue {0}", info.QueueName);
				}
			}
			catch (Exception x)
			{
				app.Log.println("Exception while trying to reschedule Monitor Queue {0}: {1}", info.QueueName, x.Message);
			}
		}

		private void scheduleMonitoring(IApplication app, string baseTime, QueueConnectionInfo info, Call.ICall observer)
		{
			Swaf.Scheduler.IScheduleManager sm = 
				(Swaf.Scheduler.IScheduleManager)app.appData["sysObjs-Scheduler"];
			string schedInterval = "in "+baseTime;
			sm.createScheduledTask(
				info.QueueName,
				schedInterval,
				new Swaf.Call.RuleMgrCall(info.UniqueId,
				"CsfMessagingMonitorQueue",
				new object[]{info,observer,string.Empty}));
			string uniqueKeyForThisInstance = info.QueueName.Replace('.','-');
			// The state becomes "scheduled" only after the task is created; if creation throws,
			// the earlier state stays.
			app.appData[uniqueKeyForThisInstance] = "scheduled";
		}

		/// <summary>
		/// Returns true only for "stop" or "stopped", ignoring case; a missing key, any other
		/// value, or a value that is not a string all count as not stopped.
		/// </summary>
		private bool beenAskedToStop(IApplication app,string id)
		{
			try
			{
				string s = (string)app.appData[id];
				return (s != null && (string.Compare(s,"stop",true) == 0 || string.Compare(s,"stopped",true) == 0));
			}
			catch
			{
				return false;
			}
		}

		private static long s_uniqueInteger = 0;

		public bool CsfMessagingProcessSingleMessage(IApplication app, IRuleContext context, QueueConnectionInfo info, Call.ICall observer)
		{
			bool bSuccess = false;

			// get a messaging system from the connection info.
			IMessagingSystem msgSys = MessagingSystemBase.getThreadSafeMessagingSystem(info.MessagingSystemId);

			IMessage msg = null;
			try
			{
				// The transaction begins before the receive so that a handler failure can roll the
				// message back onto the queue.
				msgSys.beginTrans(info);
				msg = msgSys.receive(info,info.MaxReadMilliseconds);
			}
			catch (Exception x)
			{
				app.Log.println("Exception while trying to receive message from queue {0}: {1}", info.QueueName, x.ToString());
				msg = null;
			}

			// A null message covers both a receive timeout and a receive failure; both roll back
			// and return false, and no more readers are started.
			if (null != msg)
			{
				// True means a message was received, even if the observer then threw and the
				// message was rolled back.
				bSuccess = true;
				try
				{
					observer.call(msg);
					msgSys.commit(info);
				}
				catch (Exception x)
				{
					app.Log.println(x.ToString());
					msgSys.rollback(info);
				}
				finally
				{
					if (msg is IDisposable)
					{
						((IDisposable)msg).Dispose();
					}
				}

				// don't create more reader tasks if we have been asked to stop on this queue
				bool beenAskedToStop = this.beenAskedToStop(app,info.QueueName.Replace('.','-'));
				if(beenAskedToStop == false)
				{				
					// Locking on the main request keeps the read counter and the enqueue count
					// consistent across parallel readers.
					lock (context.RuleGroup.MainRequest)
					{
						uint nNumRulesNeeded = this.calcNumRulesNeeded(app, context);
						long lNumReadsInitiated = 0;
						long lMaxMessagesToRead = 0;
						// default to check this value exists when not ReadToEnd
						// reads are always single threaded since only one thread is initiating them
						if (info.ReadToEnd == false)
						{
							// These casts need the values the monitor rule stored; without them an
							// exception is thrown out of this rule.
							lNumReadsInitiated = (long)context.get("NumReadsInitiated");
							lMaxMessagesToRead = (long)context.get("MaxMessagesToRead");
						}
						// The loop always runs at least once, so a reader that got a message
						// always tries to start one more reader.
						for (uint i = 0; i < nNumRulesNeeded; ++i)
						{
							// only create multiple message monitor tasks when we are reading to the end
							// otherwise they just hang around waiting for messages which could take
							// a long time, and tie up too many pool threads
							if (info.ReadToEnd == false)
							{
								// check to see if we have passed through our original set
								// when not reading-to-end
								if (lNumReadsInitiated >= lMaxMessagesToRead) 
								{
									app.Log.println("Processed through once, do not request more rule executions for Queue: {0}", info.QueueName);
									break;
								}
								else
								{
									lNumReadsInitiated++;
									context.put("NumReadsInitiated",lNumReadsInitiated);
								}
							}
							// read to end is the same as just kicking off another rule every time we finish a rule
							context.RuleGroup.execute(
								context,"CsfMessagingProcessSingleMessage", null, "",
								info, observer);
						}
					}
				}
				else
				{
					app.Log.println("Queue {0} has been requested to shutdown, no more readers will be launched.", info.QueueName);
				}
			}
			else
			{
				msgSys.rollback(info);
			}
			return bSuccess;
		}

		/// <summary>
		/// Only sets the flag; readers already running finish their current message and then start
		/// no new readers.
		/// </summary>
		public void CsfMessagingStopMonitoringQueue(IApplication app, IRuleContext context, IMessagingConnectionInfo queueInfo)
		{
			string id = queueInfo.QueueName.Replace('.','-');
			app.appData[id] = "stop";
		}
		/// <summary>
		/// Calculates how many new worker tasks should be enqueued based on the current workload and 
		/// resources of the server given by the IRuleResourceManager, this method should not block.
		/// </summary>
		private uint calcNumRulesNeeded(IApplication app, IRuleContext context)
		{
			uint nNumRulesNeeded = 1;
			IInitialRequest mainTask = context.RuleGroup.MainRequest;
			int nMaxRules = mainTask.MaxWorkers;
			// if unspecified, we are allowed to have up to 20 enqueued rules
			if (nMaxRules == -1)
			{
				nMaxRules = 20;
			}
			uint nRulesInEffect = mainTask.EnqueuedRuleCount + mainTask.ActiveRuleCount;

			if (nRulesInEffect < nMaxRules)
			{
				// Adds one for the rule that is running now. Example: max 5, two in effect gives 5
				// - 2 + 1 = 4 new rules.
				nNumRulesNeeded = (((uint)nMaxRules) - nRulesInEffect) + 1;
			}
			else // the rule we are in has picked up and not finished, but another needs to be enqueued.
			{
				nNumRulesNeeded = 1;
			}

			return nNumRulesNeeded;
		}
	}
}
