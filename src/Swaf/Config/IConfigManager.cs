namespace Swaf.Config
{
    /// <summary>
    /// Reads the XML configuration file and sends its elements to registered handlers.
    /// </summary>
    public interface IConfigManager
    {
        /// <summary>
        /// The handler is called for elements that match path.
        /// </summary>
        void registerHandler( string path, IConfigHandler handler );
        /// <summary>
        /// Registers one handler for several paths.
        /// </summary>
        void registerHandler( string[] paths, IConfigHandler handler );

        ///<summary>Initiates the reading of the xml config file.</summary>
        void readConfigFile( string filename );
    }
}
