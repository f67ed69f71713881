/*
 * Trace levels are powers of ten: Verbose 1, Normal 10, Low 100.
 */
namespace Swaf.Logging
{
	public enum TraceLevels
	{
		Verbose = 1, Normal = 10, Low = 100,
	}
}
