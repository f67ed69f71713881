namespace Swaf.Config
{
    /// <summary>Used to hook up configuration information to different objects.</summary>
    public interface IConfigPartner
    {
        /// <summary>
        /// Registers the handlers this object needs.
        /// </summary>
        void registerForConfig( IConfigManager config );
        /// <summary>
        /// Checks that the required configuration was supplied.
        /// </summary>
        void checkConfigStatus();
    }
}
