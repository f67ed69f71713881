/*
 * Extends IRuleMonitor with methods to attach and detach further IRuleMonitor instances.
 */
namespace Swaf.BizRule
{
    public interface ICompositeMonitor : IRuleMonitor
    {
        void addMonitor( IRuleMonitor monitor );
        void removeMonitor( IRuleMonitor monitor );
    }
}
