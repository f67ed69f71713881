/*
 * Logging levels are powers of ten, from Low 1 up to Critical 1000.
 */
namespace Swaf.Logging
{
	public enum LoggingLevels
	{
		Critical = 1000, High = 100, Medium = 10, Low = 1,
	}

}
