/*
 * Rule executor that also accepts monitors, has a settable worker count, and stops per
 * application.
 */
namespace Swaf.BizRule
{
    public interface IRuleManager : IRuleExecutor, ISimpleRuleExecutor
    {
        void addMonitor(IRuleMonitor monitor);
        void removeMonitor(IRuleMonitor monitor);

        void stop( IApplication app );

        uint WorkerCount { get; set; }
    }
}
