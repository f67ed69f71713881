using Swaf;
using Swaf.BizRule;

using Swaf.Call;

namespace Swaf.Scheduler
{
    /// <summary>
    /// Business rules used by the scheduler to run its tasks.
    /// </summary>
    public class SchedulerRules
    {

            /// <summary>
            /// Rule run by the scheduler for each ready task; exceptions from the call go back to
            /// the rule manager.
            /// </summary>
            public void SchedulerCallTask(IApplication app, IRuleContext context, ICall task)
            {
                task.call();
            }


    }
}
