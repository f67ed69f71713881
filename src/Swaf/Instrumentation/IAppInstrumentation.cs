/*
 * Gets performance counters by name, or registers a counter handler by name and type.
 */
namespace Swaf.Instrumentation
{
    public interface IAppInstrumentation
    {
        IPerformanceCounter getCounter( string counterName );
        IPerformanceCounter registerCounterHandler( string name, string type );
    }
}
