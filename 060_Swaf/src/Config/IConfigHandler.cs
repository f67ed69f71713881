namespace Swaf.Config
{
	/// <summary>
	/// This is the basic interface for all the ConfigHandlers. ConfigHandlers
	/// get notified when their section of the xml is found.
	/// </summary>
	public interface IConfigHandler
	{
		/// <summary>
		/// Called before the element's children are processed; executeAfter runs after them.
		/// </summary>
		void executeBefore(IConfigElement n);
		void executeAfter(IConfigElement n);
	}
}
