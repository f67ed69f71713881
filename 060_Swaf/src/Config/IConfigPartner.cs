namespace Swaf.Config
{
	/// <summary>
	/// Summary description for IconfigPartner.
	/// </summary>
	public interface IConfigPartner
	{
		/// <summary>
		/// Registers handlers, then checkConfigStatus checks the outcome after the config has been
		/// read.
		/// </summary>
		void registerForConfig(IConfigManager config);
		void checkConfigStatus();
	}
}
