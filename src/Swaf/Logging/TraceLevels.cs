namespace Swaf.Logging
{
	/// <summary>
	/// Verbose has the smallest value and Low the largest.
	/// </summary>
	public enum TraceLevels
	{
		Verbose = 1, Normal = 10, Low = 100,
		verbose = Verbose, Debug = Verbose, MemberVariables = Verbose,
		// The 080 copy of ChangeJournalExpireNode writes these same messages at Verbose.
		Error = Verbose,
		medium = Normal, Normal4 = Normal, General = Normal, step = Normal,
		Warnings = Low, resource = Low, HIGH = Low
	}
}
