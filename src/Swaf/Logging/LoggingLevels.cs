namespace Swaf.Logging
{
	/// <summary>
	/// Higher values are more severe; each step is ten times the one below.
	/// </summary>
	public enum LoggingLevels
	{
		Critical = 1000, High = 100, Medium = 10, Low = 1,
		CriticalInformation = Critical,
		Error = High, SystemError = High, ExceptionReport = High, Warning = High, SystemWarnMsg = High,
		AppLevel = Medium, Info3 = Medium, MethodTrace = Medium,
		Debug = Low, DEBUG = Low, DebugLevel = Low, debug100 = Low, DebugRelease = Low, DevelopmentLow = Low, LOW_LEVEL = Low,
		FINEST = Low, TRACE = Low, Flow = Low, VerySpecificInformation = Low
	}

}
