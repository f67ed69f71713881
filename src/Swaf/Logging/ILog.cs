/*
 * An ISubject log with write and println overloads. They take plain text, text with change values,
 * or name-addressable info. println can also take a level, given as an int or as LoggingLevels.
 * Settable properties control caller logging, the notify threshold and the default level.
 */
using Swaf.Container;

namespace Swaf.Logging
{
	public interface ILog : ISubject
	{
		void write(string info, params object[] changes);
		void write(INameAddressSupport info);
		void println(string info);
		void println(INameAddressSupport info);
		void println(int level, string info);
		void println(LoggingLevels level, string info);
		void println(string info, params object[] changes);
		void println(int level, string info, params object[] changes);
		void println(int level, INameAddressSupport info);
		void println(LoggingLevels level, string info, params object[] changes);
		void println(LoggingLevels level, INameAddressSupport info);

		bool LogCaller{get;set;}
		int NotifyThreshold{get;set;}
		int DefaultLevel{get;set;}
		System.Collections.IList Observers{get;}

	}
}
