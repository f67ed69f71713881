namespace Swaf.Config
{
	/// <summary>
	/// Summary description for IConfigManager.
	/// </summary>
	public interface IConfigManager
	{
		/// <summary>
		/// Handlers must be registered before readConfigFile so their sections are seen.
		/// </summary>
		void registerHandler(string path, IConfigHandler handler);
		void registerHandler(string [] paths, IConfigHandler handler);

		void readConfigFile(string filename);
	}
}
