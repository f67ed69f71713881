using Swaf.Container;
namespace Swaf.Logging {
	/// <summary>
	/// This class delegates logging to the Cmn.oldWriteLog method.
	/// </summary>
	public class SimpleLogObserver : BaseLogObserver {
		/// <summary>
		/// Class constructor.
		/// </summary>
		public SimpleLogObserver():base() {
		}
		public SimpleLogObserver(bool logCaller):base(logCaller) {
		}
		public void writeEntry (System.Collections.IDictionary info) {
			// The unboxing cast throws if newLine is missing or is not a bool.
			bool newLine = (bool)info["newLine"];
			string txt = "";
			// Name-address messages are written as their Xml, others through ToString.
			if (info["message"] is INameAddressSupport)
				txt = ((INameAddressSupport)info["message"]).Xml;
			else
				txt = info["message"].ToString();

			Cmn.oldWriteLog (txt,newLine);
		}
	}
}
