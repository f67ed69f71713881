/*
 * Internal labels for the rule stages that IRuleMonitor's four callbacks report.
 */
namespace Swaf.BizRule.ThreadedQueue
{
    internal enum CallType
    {
        enqueued,
        started,
        completed,
        failed
    }
}
