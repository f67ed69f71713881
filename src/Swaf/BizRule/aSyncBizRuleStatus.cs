/*
 * Tracks an asynchronous rule run, exposing only its running state. The setter is protected
 * internal so assembly code such as UserAsyncRuleCall moves it from notStarted through running to
 * completed.
 */
using System;

namespace Swaf.BizRule
{
	public class AsyncBizRuleStatus
	{

        public enum State { notStarted, running, completed }

        
        protected decimal m_percentcomplete = 0.0m;
        protected String m_simpleStatus = null;
        protected string m_statusUniqueId = null;
        protected State m_state = State.notStarted;

        public AsyncBizRuleStatus()
        {
        }

        public AsyncBizRuleStatus(string statusUniqueId)
        {
            m_statusUniqueId = statusUniqueId;
        }

        public State RunningState
        {
            get { return m_state; }
            protected internal set { m_state = value; }
        }

 	}


}
