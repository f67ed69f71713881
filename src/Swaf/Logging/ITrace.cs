/*
 * An ISubject trace writer. It takes a level, as an int or as TraceLevels, with either a message
 * plus replacements or name-addressable info.
 */
using Swaf.Container;

namespace Swaf.Logging
{
  public interface ITrace : ISubject
  {
	  void write(int traceLevel, string msg, params object[] replacements);
	  void write(TraceLevels traceLevel, string msg, params object[] replacements);
	  void write(TraceLevels traceLevel, INameAddressSupport info);
	  void write(int traceLevel, INameAddressSupport info);
  }
}
