namespace Swaf
{
	/// <summary>
    /// A grouping of IClassFactory's - so that configuration files can setup the container and what objects are instantiable.
    /// </summary>
    public interface IFactoryManager
	{
		/// <summary>
		/// Looks up a registered factory by its name.
		/// </summary>
		IClassFactory this[string factoryName]
		{
			get;
		}
	}
}
