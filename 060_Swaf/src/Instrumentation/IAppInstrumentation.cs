/*
 * Looks up performance counters by name and registers counter handlers by name and type.
 */
using System;

namespace Swaf.Instrumentation
{

	public interface IAppInstrumentation
	{
		IPerformanceCounter getCounter(String counterName);
		IPerformanceCounter registerCounterHandler(String name, String type);
	}

}
