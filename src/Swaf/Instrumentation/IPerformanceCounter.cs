using System;
using System.Diagnostics;

namespace Swaf.Instrumentation
{

	/// <summary>
	/// Provides an interface to objects that allow the recording of performance
	/// metrics.
	/// </summary>
	public interface IPerformanceCounter 
	{
		/// <summary>
		/// The category name for the counter
		/// </summary>
		String categoryName{ get; set;}

		/// <summary>
		/// The counter name
		/// </summary>
		String counterName{ get;}

		/// <summary>
		/// Increments the counter by 1
		/// </summary>
		void increment();

		/// <summary>
		/// Increments the counter by a specified value
		/// </summary>
		/// <param name="incValue">value to increment the counter by</param>
		void incrementBy(long incValue);

		/// <summary>
		/// Decrements the counter by 1
		/// </summary>
		void decrement();

		/// <summary>
		/// Decrements the counter by a specified value
		/// </summary>
		/// <param name="decValue">value to decrement the counter by</param>
		void decrementBy(long decValue);

		/// <summary>
		/// Gets or sets the current value of the counter
		/// </summary>
		long currentValue{ get; set;}

		/// <summary>
		/// Gets the Performance Counter Name
		/// </summary>
		String name { get; }

		/// <summary>
		/// Initialize the Windows Performance Counters
		/// </summary>
		void initCounters();

		/// <summary>
		/// Create the Windows performance counters
		/// </summary>
		/// <param name="ccdc">the collection of counter creation data</param>
		/// <returns>boolean to indicate success or failure</returns>
		bool createCounters(CounterCreationDataCollection ccdc);
	}

}
