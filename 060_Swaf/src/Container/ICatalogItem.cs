/*
 * String metadata for a catalog entry plus a cacheable flag; IRefreshableCatalogItem adds a
 * refresh call.
 */
namespace Swaf.Container
{
	/// <summary>
	/// Summary description for ICatalogItem.
	/// </summary>
	public interface ICatalogItem
	{
		string catalogName {get;set;}
		string key {get;set;}
		string expiration	{get;set;}
		string searchPath {get;set;}
		bool isCacheable { get; }
	}

	public interface IRefreshableCatalogItem : ICatalogItem
	{
		void refresh();
	}
}
